/*
 * The interlocked button list (one active choice, pressed from the host through its paired
 * extension), PlatformPair building a paired object by type name from the loaded
 * assemblies, and a platform extension's life cycle (license, debugging, Dispose, apply).
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.YoLink.Platform;
using Xunit;

// PlatformPairTestKind - what PlatformPair.CreatePairedObject("TestKind", ...) builds
public class PlatformPairTestKind
{
	/// <summary>
	/// Holds the three constructor arguments in order, so a test can check what CreatePairedObject
	/// passed in.
	/// </summary>
	public readonly object[] made;

	/// <summary>
	/// CreatePairedObject is expected to find this constructor by the PlatformPair prefix plus the
	/// name it is given.
	/// </summary>
	public PlatformPairTestKind(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing) => made = new object[] { owner, device, testing };
}

public class ExtensionTests : IDisposable
{
	/// <summary>
	/// Records each press index it receives, in place of acting on a real device.
	/// </summary>
	class Buttons : SOLNOTECListButtonsDevice
	{
		public readonly List<int> presses = new List<int>();

		/// <summary>
		/// The values array is ignored; only the index is kept.
		/// </summary>
		public override void setPress(int index, string[] values) => presses.Add( index );
	}

	/// <summary>
	/// Exposes the protected configuration apply and counts how many times the dispose wrapper
	/// runs.
	/// </summary>
	class Extension : CPLLCSDKPlatformExtension
	{
		public int wrapped;

		/// <summary>
		/// Every run of disposeWrapper adds one to wrapped, so a test can check that Dispose runs
		/// its steps once.
		/// </summary>
		public Extension(CPLLCSDKPlatform owner) : base( owner, "x1" ) { disposeWrapper = () => wrapped++; }

		/// <summary>
		/// The apply runs the discovery step with no values.
		/// </summary>
		public ConfigurationItemErrors apply() =>
			ApplyConfigurationItems( DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "discovery",
			                         new Dictionary<string, DriverEntityValue?>() );
	}

	/// <summary>
	/// Every test gets a new platform, device, list and paired object, because xUnit creates a
	/// fresh instance of the class for each test.
	/// </summary>
	readonly Platform platform = new Platform( new DriverControllerCreationArgs(), new DriverImplementationResources() );
	readonly Buttons device = new Buttons { ID = "b1", Name = "Scenes" };
	readonly CPLLCSDKDeviceListInterlock list;
	readonly CPLLCSDKPairedButtonList paired;

	public ExtensionTests()
	{
		// The interlocked list holds the device's Buttons choices, sized for eight entries.
		list = new CPLLCSDKDeviceListInterlock( platform, device, "Buttons", 8 );
		// The paired button list shares the interlock and holds the three names A, B and C.
		paired = new CPLLCSDKPairedButtonList( platform, device, "Buttons", null, list, 8, false,
		                                       new List<string[]> { new[] { "A" }, new[] { "B" }, new[] { "C" } } );
	}

	/// <summary>
	/// The paired list is disposed before the platform it was built on.
	/// </summary>
	public void Dispose()
	{
		// Runs after every test through IDisposable.
		paired.Dispose();
		platform.Dispose();
	}

	[Fact]
	public void HostPressMakesTheEntryActiveAndReachesTheDevice()
	{
		// The host's "press" with argument "1" must reach the device as index 1, make B current,
		// and set the active property.
		Assert.True( paired.ExecuteCommand( "press", "1" ) );

		Assert.Equal( "B", list.Current );
		Assert.Equal( new[] { 1 }, device.presses );
		Assert.Equal( "B", paired.Properties["active"] );
	}

	[Fact]
	public void SetModeTakesOnlyANameOfTheList()
	{
		// Before any press or setMode, Current is empty.
		Assert.Equal( "", list.Current );
		list.setMode( "C" );
		Assert.Equal( "C", list.Current );
		// Z is not a name in the list, so C stays current, and setMode presses nothing on the
		// device.
		list.setMode( "Z" );
		Assert.Equal( "C", list.Current );
		Assert.Empty( device.presses );
	}

	[Fact]
	public void CreatePairedObjectBuildsTheNamedTypeOrGivesNull()
	{
		var made = Assert.IsType<PlatformPairTestKind>( PlatformPair.CreatePairedObject( "TestKind", platform, device, true ) );

		Assert.Equal( new object[] { platform, device, true }, made.made );
		// A kind name with no matching type gives null rather than an exception.
		Assert.Null( PlatformPair.CreatePairedObject( "NoSuchKind", platform, device ) );
	}

	[Fact]
	public void LicenseExpiryRefusesCommandsUntilLicensedAgain()
	{
		// While unlicensed, the paired list is disabled and ExecuteCommand returns false without
		// pressing.
		paired.onLicenseStateChanged( false );
		Assert.False( paired.isEnabled );
		Assert.False( paired.ExecuteCommand( "press", "0" ) );
		Assert.Empty( device.presses );

		paired.onLicenseStateChanged( true );
		Assert.True( paired.isEnabled );
		Assert.True( paired.ExecuteCommand( "press", "0" ) );
		Assert.Equal( new[] { 0 }, device.presses );
	}

	[Fact]
	public void DebuggingStateSetsBothTestingFlags()
	{
		using var ext = new Extension( platform );

		// A single call sets both the extension's isTesting flag and its Settings.isTesting flag.
		ext.onDebuggingStateChange( true );
		Assert.True( ext.isTesting && ext.Settings.isTesting );
		ext.onDebuggingStateChange( false );
		Assert.False( ext.isTesting || ext.Settings.isTesting );
	}

	[Fact]
	public void DisposeRunsItsStepsOnce()
	{
		var ext = new Extension( platform );

		// The second Dispose must not run the wrapper again.
		ext.Dispose();
		ext.Dispose();

		// A disposed extension is also disabled.
		Assert.Equal( 1, ext.wrapped );
		Assert.False( ext.isEnabled );
	}

	[Fact]
	public void ApplyMarksTheExtensionApplied()
	{
		using var ext = new Extension( platform );

		Assert.False( ext.hasApplied );
		// A null result means the apply raised no errors, and after it hasApplied is true.
		Assert.Null( ext.apply() );
		Assert.True( ext.hasApplied );
	}
}
