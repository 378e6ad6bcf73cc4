/*
 * The base of every extension device: the host's view of a device (ExtensionDevice) with the
 * driver's name and kind, its settings, its license and enabled state, and its tracing. A disabled
 * extension (license expired, or disposed) takes no command. No extension of this driver polls, so
 * stopPolling only traces. ICPLLCOwner is what a button list knows of whoever owns it.
 */
namespace SOLNOTEC.SDK.Extension
{
	using System;
	using System.Collections.Generic;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using SOLNOTEC.SDK.Definitions;

	#region owner

	// ICPLLCOwner - the driver part that owns lists and extensions: its name and its kind
	public interface ICPLLCOwner
	{
		string Name { get; }

		string type { get; }
	}

	#endregion

	// CPLLCSDKExtensionBase - one extension device as the host sees it
	public class CPLLCSDKExtensionBase : ExtensionDevice, ICPLLCOwner
	{
		#region constructors

		// CPLLCSDKExtensionBase - an extension of the driver name, of the kind type, for device id
		public CPLLCSDKExtensionBase(string name, string type, string id) : base( id )
		{
			Name = name;
			this.type = type;
		}

		#endregion

		#region accessors

		// Name, type - the driver that owns the extension, and its kind
		public string Name { get; }

		public string type { get; }

		// ControllerId - the extension's identity within the driver
		public string ControllerId => Name + "/" + Id;

		public Action<string> onConsole;

		// Settings - how the extension is set up
		public CPLLCSDKSettings Settings { get; } = new CPLLCSDKSettings();

		// isLicensed - the driver's license covers the extension
		public bool isLicensed;

		// isEnabled - the extension takes commands
		public bool isEnabled;

		// isTesting - debugging is on
		public bool isTesting;

		// pollingScope - what the extension's polling belongs to
		public virtual object pollingScope => this;

		#endregion

		#region methods

		// onException - a failure inside the extension
		public virtual void onException(string area, Exception ex)
		{
			onConsole?.Invoke( "[CPLLCSDKExtensionBase] -- onException - " + area + ": " + ex.Message );
		}

		// onUpdate - show the device's state to the host again
		public virtual void onUpdate()
		{
			onConsole?.Invoke( "[CPLLCSDKExtensionBase] -- onUpdate " + ControllerId );
		}

		// stopPolling - stop asking the device for its state; no extension here polls
		public void stopPolling()
		{
			onConsole?.Invoke( "[CPLLCSDKExtensionBase] -- stopPolling " + ControllerId );
		}

		// ApplyConfigurationItems - the extension's own setup form; it has none, so no error
		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action,
		                                                                  string stepId,
		                                                                  IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke( "[CPLLCSDKExtensionBase] -- ApplyConfigurationItems " + action + " " + stepId );

			return null;
		}

		// onLicenseExpired, onIsLicensed - the license went or came: the extension stops or
		//   starts taking commands
		protected virtual void onLicenseExpired()
		{
			onConsole?.Invoke( "[CPLLCSDKExtensionBase] -- onLicenseExpired " + ControllerId );
			isEnabled = false;
		}

		protected virtual void onIsLicensed()
		{
			onConsole?.Invoke( "[CPLLCSDKExtensionBase] -- onIsLicensed " + ControllerId );
			isEnabled = true;
		}

		// Dispose - the extension takes no more commands
		public override void Dispose()
		{
			onConsole?.Invoke( "[CPLLCSDKExtensionBase] -- Dispose " + ControllerId );
			isEnabled = false;
			base.Dispose();
		}

		#endregion
	}
}
