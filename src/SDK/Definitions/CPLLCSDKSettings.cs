/*
 * The settings of one extension: whether it is an extension of its own or one paired by a
 * platform, whether it runs with debugging, whether its state is kept across restarts, and the
 * title the host shows for it.
 */
namespace SOLNOTEC.SDK.Definitions
{
	#region settings

	// CPLLCSDKSettings - how an extension is set up
	public class CPLLCSDKSettings
	{
		// isExtension - an extension of its own, not paired by a platform
		public bool isExtension;

		// isTesting - debugging is on
		public bool isTesting;

		// useSaveState - the host keeps the extension's state across restarts
		public bool useSaveState = true;

		// uiTitle - the title the host shows; the paired device's name unless set
		public string uiTitle = string.Empty;
	}

	#endregion
}
