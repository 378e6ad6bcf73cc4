/*
 * Where the driver's license-side files live and what the driver is: the version text of the
 * driver assembly, the folder that holds the debug flag files (the SOLNOTEC_DEBUG_FOLDER setting of
 * the run, else a folder "debug" beside the driver assembly) and the name of the shared flag file
 * that turns every module's debug on.
 */
namespace SOLNOTEC.License
{
	using System;
	using System.IO;
	using System.Reflection;

	// SOLNOTECLicenseFiles - the driver's version and its debug flag files
	public static class SOLNOTECLicenseFiles
	{
		#region Debug Files

		// FolderSetting - the environment variable that names the debug folder
		public const string FolderSetting = "SOLNOTEC_DEBUG_FOLDER";

		// debugPlugin - the shared flag file: every module's debug is on while it exists
		public const string debugPlugin = "plugin";

		// debugFolder - the folder of the debug flag files, read anew on every call
		public static string debugFolder
		{
			get
			{
				string folder = Environment.GetEnvironmentVariable( FolderSetting );

				if (!string.IsNullOrEmpty( folder )) { return folder; }

				return Path.Combine( Path.GetDirectoryName( typeof( SOLNOTECLicenseFiles ).Assembly.Location ), "debug" );
			}
		}

		#endregion

		#region Version

		// driverVersion - the assembly's version text, empty when it has none
		public static string driverVersion(Assembly assembly)
		{
			return assembly.GetName().Version?.ToString() ?? string.Empty;
		}

		#endregion
	}
}
