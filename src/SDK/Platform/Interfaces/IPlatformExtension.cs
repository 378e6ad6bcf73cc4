/*
 * What a platform uses of the extensions it pairs: IPlatformExtension is the extension as the
 * platform drives it (category, refresh, link, debugging, disconnection, disposal);
 * IPlatformDevice is such an extension whose console text and exceptions the platform hears.
 */
namespace SOLNOTEC.SDK.Platform.Interfaces
{
	using System;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using SOLNOTEC.BaseClass;

	#region interfaces

	// IPlatformExtension - one extension paired by a platform
	public interface IPlatformExtension : IDisposable
	{
		// UxCategory - how the host shows the extension
		DeviceUxCategory UxCategory { get; set; }

		// Update - show the device's state to the host again
		void Update();

		// Link - the extension was handed to the host
		void Link();

		// Trigger - a user's action on the extension
		void Trigger(string user);

		// updateDevice - the device changed: show its state to the host
		void updateDevice(SOLNOTECBaseDevice device);

		// onDebuggingStateChange - debugging went on or off
		void onDebuggingStateChange(bool state);

		// onPlatformDisconnect - the platform is going away
		void onPlatformDisconnect();
	}

	// IPlatformDevice - a paired extension with its console text and exceptions
	public interface IPlatformDevice : IPlatformExtension
	{
		event sendString onExtensionConsole;

		event sendException onExtensionException;
	}

	#endregion
}
