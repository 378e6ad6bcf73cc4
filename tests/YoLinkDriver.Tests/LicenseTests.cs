/*
 * Tests of the license-side classes: SOLNOTECHomeVersion through the console stand-in's answer to
 * "Ver", and SOLNOTECDebugSwitch through its flag files in a fresh debug folder.
 */
namespace YoLinkDriver.Tests
{
	using System;
	using System.Collections.Concurrent;
	using System.IO;
	using Crestron.SimplSharp;
	using SOLNOTEC.License;
	using Xunit;

	/// <summary>
	/// This class shares process environment variables with other tests, so its values are set and
	/// cleared inside the test.
	/// </summary>
	public class HomeVersionTests
	{
		// SOLNOTECHomeVersion is static and keeps a good version forever, with three tries before
		// a pause: this is its only test.
		[Fact]
		public void Version_UnknownThenRead()
		{
			try
			{
				Environment.SetEnvironmentVariable( CrestronConsole.VersionSetting, "no version here" );
				// Text with no version gives an empty string.
				Assert.Equal( "", SOLNOTECHomeVersion.version() );
				// While the version is unknown, the third argument decides the result; here it is
				// true.
				Assert.True( SOLNOTECHomeVersion.atLeast( 2, 8, true ) );

				// The second title form, VERSION followed by = or a comma.
				Environment.SetEnvironmentVariable( CrestronConsole.VersionSetting, "VERSION= 2.8.1" );
				// The title's number is taken from after "VERSION=" and the space that follows.
				Assert.Equal( "2.8.1", SOLNOTECHomeVersion.version() );
				Assert.True( SOLNOTECHomeVersion.atLeast( 2, 8 ) );
				Assert.False( SOLNOTECHomeVersion.atLeast( 2, 9 ) );
			}
			finally { Environment.SetEnvironmentVariable( CrestronConsole.VersionSetting, null ); }
		}
	}

	/// <summary>
	/// Each test gets its own temporary debug folder and switch, and Dispose removes both.
	/// </summary>
	public class DebugSwitchTests : IDisposable
	{
		/// <summary>
		/// A fresh temporary folder means no flag file from another run can be there at the start.
		/// </summary>
		private readonly string _folder = Directory.CreateTempSubdirectory( "debug" ).FullName;
		private readonly BlockingCollection<bool> _changes = new BlockingCollection<bool>();
		private readonly SOLNOTECDebugSwitch _switch;

		public DebugSwitchTests()
		{
			// Sets the folder before the switch is constructed, so the switch looks for its flag
			// files here.
			Environment.SetEnvironmentVariable( SOLNOTECLicenseFiles.FolderSetting, _folder );
			// The switch logs under the name YoLinkTest, and its third argument starts it off.
			_switch = new SOLNOTECDebugSwitch( typeof( SOLNOTECDebugSwitch ).Assembly, "YoLinkTest", false );
			// Every change the switch reports is queued, so tests can wait for it on their own
			// thread.
			_switch.onChanged = _changes.Add;
		}

		public void Dispose()
		{
			_switch.Dispose();
			Environment.SetEnvironmentVariable( SOLNOTECLicenseFiles.FolderSetting, null );
			Directory.Delete( _folder, true );
		}

		/// <summary>
		/// Waits up to five seconds for the next reported change and fails if none comes.
		/// </summary>
		private bool next()
		{
			Assert.True( _changes.TryTake( out bool on, 5000 ), "no change reported" );
			return on;
		}

		[Fact]
		public void ModuleFile_TurnsOnAndOff_LogsToConsole_NothingAfterDispose()
		{
			// The module flag file is named after the driver, YoLinkDriver, inside the debug
			// folder.
			string flag = Path.Combine( _folder, "YoLinkDriver" );
			_switch.Start();
			Assert.False( _switch.isOn );

			// Creating the empty file is expected to report on; deleting it below is expected to
			// report off.
			File.WriteAllText( flag, "" );
			Assert.True( next() );

			TextWriter before = Console.Out;
			StringWriter console = new StringWriter();
			Console.SetOut( console );
			try { _switch.Log( "hello" ); }
			finally { Console.SetOut( before ); }
			// While on, Log writes to the console, with the switch's name before the message.
			Assert.Contains( "YoLinkTest - hello", console.ToString() );

			File.Delete( flag );
			Assert.False( next() );
			Assert.False( _switch.isOn );

			// After Dispose, a new flag file must report no change within 1.2 seconds and leave
			// the switch off.
			_switch.Dispose();
			File.WriteAllText( flag, "" );
			Assert.False( _changes.TryTake( out _, 1200 ) );
			Assert.False( _switch.isOn );
		}

		[Fact]
		public void PluginFile_TurnsOn()
		{
			_switch.Start();
			File.WriteAllText( Path.Combine( _folder, SOLNOTECLicenseFiles.debugPlugin ), "" );

			Assert.True( next() );
			Assert.True( _switch.isOn );
		}

		[Fact]
		public void AlsoOn_TurnsOnAtStart()
		{
			// alsoOn returning true turns the switch on at Start, with no flag file at all.
			_switch.alsoOn = () => true;
			_switch.Start();

			Assert.True( _switch.isOn );
		}
	}
}
