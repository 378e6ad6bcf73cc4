/*
 * The base of a platform driver: it holds the setup form (discoveryOptions) and the host's
 * configuration controller, gathers the form errors of each apply, pairs the extensions that
 * its devices become with the host, and routes console text and exceptions. A SOLNOTECDebugSwitch
 * turns debugging on and off: while it is on, onConsole prints through the control system's
 * console and every extension is told. Exceptions and errors for the installer are always
 * printed. Also the names the platform's form and settings use.
 */
namespace SOLNOTEC.SDK.Platform
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Crestron.DeviceDrivers.EntityModel;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using Crestron.SimplSharp;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.License;
	using SOLNOTEC.SDK.Extension;
	using SOLNOTEC.SDK.Platform.Interfaces;

	// CPLLCSDKPlatform - a platform driver that pairs extension devices with the host
	public class CPLLCSDKPlatform : IDisposable, ICPLLCOwner
	{
		#region names

		// platformNameCB - the platform's name on the console and for its debug switch
		protected const string platformNameCB = "YoLinkPlatform";

		// controlsNameCB - the name of the settings (FillIns) kept with the driver
		protected const string controlsNameCB = "YoLinkControls";

		// discoveryCB, optAreaCB - the steps of the setup form
		protected const string discoveryCB = "discovery";
		protected const string optAreaCB = "optArea";

		// The settings (FillIns) that point the driver at another YoLink service
		protected const string AccessAPIURI = "AccessAPIURI";
		protected const string mqttHost = "mqttHost";
		protected const string mqttPort = "mqttPort";

		// extOpenClose - the command words of a valve: open and close
		protected const string extOpenClose = "open|close";

		// dis and error are lower case, as Platform names them
#pragma warning disable CS8981
		// dis - the cloud fields of the form: the UAID (client id) and its secret key
		protected static class dis
		{
			public const string Name = "uaid";
			public const string URL = "secretKey";
		}

		// The ids of the local hub's fields (inputLocalCB, inputIPCB, inputTokenCB), and each field's
		//   label (input...Label) and help text (input...Help)
		protected const string inputNameLabel = "UAID";
		protected const string inputNameHelp = "The UAID of the YoLink account (YoLink app: Account, Advanced Settings, User Access Credentials).";
		protected const string inputURLLabel = "Secret Key";
		protected const string inputURLHelp = "The Secret Key that goes with the UAID.";
		protected const string inputLocalCB = "localHub";
		protected const string inputLocalLabel = "Use a local hub";
		protected const string inputLocalHelp = "Talk to a YoLink local hub on this network instead of the YoLink cloud.";
		protected const string inputIPCB = "hubAddress";
		protected const string inputIPLabel = "Hub address";
		protected const string inputIPHelp = "The local hub's IP address or host name.";
		protected const string inputTokenCB = "netId";
		protected const string inputTokenLabel = "Net ID";
		protected const string inputTokenHelp = "The local hub's Net ID.";

		// error - messages for the installer
		protected static class error
		{
			public const string MethodIO = "The UAID and the Secret Key go together.";
			public const string UINameURL = "Enter both the UAID and the Secret Key.";
			public const string UIHubAddr = "Enter the local hub's address.";
			public const string UITokenEmpty = "Enter the local hub's Net ID.";
			public const string UITokenInvalid = "The YoLink service does not accept the UAID and the Secret Key.";
			public const string linkKo = "The local hub does not answer at this address.";
			public const string Hub = "The YoLink service cannot be reached.";
		}
#pragma warning restore CS8981

		#endregion

		#region constructors

		// CPLLCSDKPlatform - a platform named info.Name, created by the host
		public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice info,
		                        string platformNameCB, string controlsNameCB)
		{
			platformName = platformNameCB;
			Name = info.Name;
			_resources = resources;

			_debug = new SOLNOTECDebugSwitch( GetType().Assembly, platformName, false );
			_debug.onChanged = on => handleDebug();
			_debug.onException = onException;
			_debug.Start();
		}

		#endregion

		#region accessors

		// platformName - the name of the platform last created
		public static string platformName { get; private set; } = platformNameCB;

		// Name - the platform's name; type - the kind of driver
		public string Name { get; }

		public string type => "Platform";

		// theOwner - the platform as the owner of its extensions
		protected ICPLLCOwner theOwner => this;

		// theCircuitIO - the platform's circuit
		protected CPLLCIO theCircuitIO;

		public Action<string> onConsole;

		// discoveryOptions - the setup form
		protected readonly CPLLCSDKDiscoveryOptions discoveryOptions = new CPLLCSDKDiscoveryOptions();

		// ConfigurationController - the controller the host applies the form through
		public DataDrivenConfigurationController ConfigurationController { get; protected set; }

		// fillInsAreEmpty - the apply is an installer's ordinary one: it carries values (an apply
		//   with none only asks again for the errors)
		protected bool fillInsAreEmpty { get; private set; }

		private readonly DriverImplementationResources _resources;
		private readonly SOLNOTECDebugSwitch _debug;

		// _errors - the form errors of the apply under way, null while there are none
		private ConfigurationItemErrors _errors;

		// _pairs - the paired extension of each device, by device ID
		private readonly Dictionary<string, IPlatformExtension> _pairs = new Dictionary<string, IPlatformExtension>();

		private volatile bool _disposed = false;

		#endregion

		#region console

		// toConsole - print a line on the control system's console
		protected void toConsole(string text) => CrestronConsole.PrintLine( platformName + " - " + text );

		// onException - print a failure, whether debugging or not
		protected void onException(string area, Exception ex)
		{
			toConsole( "exception in " + area + ": " + ex.GetType().Name + ": " + ex.Message );
		}

		// getDebugging - the debug switch is on
		protected bool getDebugging() => _debug.isOn;

		// handleDebug - debugging went on or off
		protected virtual void handleDebug()
		{
			bool on = getDebugging();

			onConsole = on ? toConsole : null;
			discoveryOptions.onConsole = onConsole;
			onConsole?.Invoke( "[CPLLCSDKPlatform] -- handleDebug " + on );

			foreach (IPlatformExtension one in extensions()) { one.onDebuggingStateChange( on ); }
		}

		#endregion

		#region configuration

		// ApplyConfigurationItems - the host applies the form: the values are kept and the errors
		//   of this apply start empty
		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action,
		                                                                  string stepId,
		                                                                  IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke( "[CPLLCSDKPlatform] -- ApplyConfigurationItems " + action + " " + stepId );

			_errors = null;
			fillInsAreEmpty = values != null && values.Count > 0;
			discoveryOptions.take( values );

			return handleApplyConfigurationItemsReturn();
		}

		// handleApplyConfigurationItemsReturn - the form errors of this apply, null when none
		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() => _errors;

		// invalidOption - mark field with message
		protected void invalidOption(string field, string message)
		{
			onConsole?.Invoke( "[CPLLCSDKPlatform] -- invalidOption " + field + ": " + message );

			if (_errors == null) { _errors = new ConfigurationItemErrors(); }
			_errors[field] = message;
		}

		// invalidToken - the credentials were refused: mark the fields tied to error.MethodIO
		protected void invalidToken()
		{
			onConsole?.Invoke( "[CPLLCSDKPlatform] -- invalidToken" );

			foreach (string field in discoveryOptions.errorFields( error.MethodIO )) { invalidOption( field, error.UITokenInvalid ); }
		}

		// onError - an error for the installer that no apply is waiting for
		protected void onError(string text)
		{
			toConsole( "error: " + text );
		}

		#endregion

		#region pairing

		// filterPairedDevice - true to leave device unpaired: every device, once disposing
		protected virtual bool filterPairedDevice(SOLNOTECBaseDevice device) => _disposed;

		// establishPairedDevice - hand extension to the host as device's, shown as category. A
		//   device paired before is paired again with what pairAgain gives (null: extension); the
		//   extension that is not kept is disposed.
		protected void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category)
		{
			onConsole?.Invoke( "[CPLLCSDKPlatform] -- establishPairedDevice " + device.ID + " " + category );

			IPlatformExtension old = pairedDevice( device );

			if (old != null && old != extension)
			{
				IPlatformExtension again = pairAgain( old, device );

				if (again != null && again != extension) { extension.Dispose(); extension = again; }
				if (old != extension) { old.Dispose(); }
			}

			extension.UxCategory = category;
			if (extension is IPlatformDevice heard)
			{
				heard.onExtensionConsole += text => onConsole?.Invoke( text );
				heard.onExtensionException += onException;
			}

			lock (_pairs) { _pairs[device.ID] = extension; }

			_resources.AddPairedDevice( (ExtensionDevice)extension );
			extension.Link();
			extension.Update();
		}

		// pairAgain - the extension for a device paired before; null keeps the one just made
		protected virtual IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) => null;

		// pairedDevice - the extension paired for device, null when none is
		protected IPlatformExtension pairedDevice(SOLNOTECBaseDevice device)
		{
			lock (_pairs) { return _pairs.TryGetValue( device.ID, out IPlatformExtension one ) ? one : null; }
		}

		private List<IPlatformExtension> extensions()
		{
			lock (_pairs) { return _pairs.Values.ToList(); }
		}

		// onUpdate - device changed: its extension shows it to the host
		protected void onUpdate(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke( "[CPLLCSDKPlatform] -- onUpdate " + device.ID );
			pairedDevice( device )?.updateDevice( device );
		}

		// onEnd - the device list ended
		protected void onEnd()
		{
			onConsole?.Invoke( "[CPLLCSDKPlatform] -- onEnd - " + extensions().Count + " paired" );
		}

		#endregion

		#region IDisposable

		// Dispose - stop the debug switch, then tell and dispose every extension
		public virtual void Dispose()
		{
			onConsole?.Invoke( "[CPLLCSDKPlatform] -- Dispose" );

			_disposed = true;
			_debug.Dispose();

			foreach (IPlatformExtension one in extensions())
			{
				one.onPlatformDisconnect();
				one.Dispose();
			}

			lock (_pairs) { _pairs.Clear(); }
		}

		#endregion
	}
}
