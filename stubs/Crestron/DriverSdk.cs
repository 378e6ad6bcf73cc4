/*
 * Stand-in for the host's driver SDK (Crestron.DeviceDrivers.SDK): the resources the host lends a
 * platform driver, through which the driver pairs its extension devices; the host's view of one
 * extension device (its properties, the commands it takes and its changes); the setup form's
 * definition and the controller through which the host applies the installer's values to it.
 */
namespace Crestron.DeviceDrivers.SDK
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Crestron.DeviceDrivers.SDK.EntityModel;

	// DriverImplementationResources - what the host lends a driver: here, the list of paired devices
	public class DriverImplementationResources
	{
		private readonly object _guard = new object();
		private readonly List<ExtensionDevice> _paired = new List<ExtensionDevice>();

		// DevicePaired, DeviceUnpaired - the host is told of each change of the list
		public event Action<ExtensionDevice> DevicePaired;
		public event Action<ExtensionDevice> DeviceUnpaired;

		// PairedDevices - the devices the host shows, in pairing order
		public List<ExtensionDevice> PairedDevices { get { lock (_guard) { return _paired.ToList(); } } }

		// AddPairedDevice - the driver pairs a device; one that is paired under the same id is replaced
		public void AddPairedDevice(ExtensionDevice device)
		{
			ExtensionDevice old;
			lock (_guard)
			{
				old = _paired.FirstOrDefault( d => d.Id == device.Id );
				if (old != null) { _paired.Remove( old ); }
				_paired.Add( device );
			}
			if (old != null) { DeviceUnpaired?.Invoke( old ); }
			DevicePaired?.Invoke( device );
		}
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using Crestron.DeviceDrivers.EntityModel.Data;

	// DeviceUxCategory - how the host shows a paired device
	public enum DeviceUxCategory { Light, Lock, Thermostat, ButtonList, Sensor, BinarySensor, Switch, Valve, Outlet }

	// ExtensionDevice - the host's view of one paired device: named properties that the driver sets
	//   and commits, and commands that the host's users send to it
	public abstract class ExtensionDevice : IDisposable
	{
		private readonly ConcurrentDictionary<string, object> _properties = new ConcurrentDictionary<string, object>();

		protected ExtensionDevice(string id) { Id = id; }

		// Id - the device's identity with the host
		public string Id { get; }

		// Properties - what the host shows of the device
		public IReadOnlyDictionary<string, object> Properties => _properties;

		// PropertiesChanged - raised by Commit
		public event Action<ExtensionDevice> PropertiesChanged;

		// SetProperty - change one property; the host sees it at the next Commit
		protected void SetProperty(string name, object value) => _properties[name] = value;

		// Commit - hand the changed properties to the host
		protected void Commit() => PropertiesChanged?.Invoke( this );

		// ExecuteCommand - a user's command; false when the device does not take it
		public virtual bool ExecuteCommand(string command, string argument) => false;

		public virtual void Dispose() { }
	}

	// ConfigurationItem - one field of the setup form
	public class ConfigurationItem
	{
		public string Id { get; set; }
		public string StepId { get; set; }
		public string Type { get; set; }
		public string Label { get; set; }
		public string Description { get; set; }
		public object DefaultValue { get; set; }
		public bool Required { get; set; }
		public bool Masked { get; set; }
	}

	// ConfigurationDefinition - the fields of the setup form, in order
	public class ConfigurationDefinition
	{
		public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
	}

	// ConfigurationArgs - what a configuration controller is built from
	public class ConfigurationArgs
	{
		public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
	}

	// ConfigurationItemErrors - messages for fields of the form, by field id
	public class ConfigurationItemErrors : Dictionary<string, string>
	{
	}

	// DataDrivenConfigurationController - the host applies the form's values through it and shows
	//   the errors that come back; null means none
	public abstract class DataDrivenConfigurationController
	{
		public enum ApplyConfigurationAction { Apply, Revalidate }

		protected DataDrivenConfigurationController(ConfigurationArgs args) { Args = args; }

		public ConfigurationArgs Args { get; }

		public abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
	}

	// DelegateDataDrivenConfigurationController - hands each apply to a handler
	public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
	{
		private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _handler;

		public DelegateDataDrivenConfigurationController(ConfigurationArgs args, Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> handler)
			: base(args)
		{
			_handler = handler;
		}

		public override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
			=> _handler( action, stepId, values );
	}
}
