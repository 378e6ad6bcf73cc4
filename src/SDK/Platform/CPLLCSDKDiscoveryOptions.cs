/*
 * The platform's setup form: its steps and items (Args.Definition.Items, in order), which fields
 * a general error marks (errorsOn), and the values the host applied to it, which getString and
 * getBool read back (an item never applied reads as its default value).
 */
namespace SOLNOTEC.SDK.Platform
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK.EntityModel;

	// CPLLCSDKDiscoveryOptions - the setup form of a platform
	public class CPLLCSDKDiscoveryOptions
	{
		#region accessors

		// Ids of the framework's own items
		public const string serviceId = "service";
		public const string asLightsId = "asLights";
		public const string nativeSensorsId = "nativeSensors";
		public const string tempScaleId = "tempScale";

		public Action<string> onConsole;
		public Action<string, Exception> onException;

		// Args - the form's definition
		public ConfigurationArgs Args { get; } = new ConfigurationArgs();

		// ConfigurationController - the controller the host applies the form through
		public DataDrivenConfigurationController ConfigurationController { get; set; }

		// _step - the step that items added now belong to
		private string _step = string.Empty;

		private readonly ConcurrentDictionary<string, string[]> _errorFields = new ConcurrentDictionary<string, string[]>();
		private readonly ConcurrentDictionary<string, DriverEntityValue?> _values = new ConcurrentDictionary<string, DriverEntityValue?>();

		#endregion

		#region building

		// addStep - items added from now on belong to step id
		public void addStep(string id)
		{
			onConsole?.Invoke( "[CPLLCSDKDiscoveryOptions] -- addStep " + id );
			_step = id;
		}

		// addLM - a line that shows a link, here the service's address
		public void addLM(string link) => add( serviceId, "text", null, null, link, false, false );

		// addString - a text field
		public void addString(string id, string label, string help, string value, bool required = false, bool masked = false)
			=> add( id, "string", label, help, value, required, masked );

		// addBoolean - a yes or no field
		public void addBoolean(string id, string label, string help, bool value) => add( id, "boolean", label, help, value, false, false );

		public void addAsLights() => addBoolean( asLightsId, null, null, false );

		public void addNativeSensors() => addBoolean( nativeSensorsId, null, null, true );

		// addTempScale - yes for Celsius
		public void addTempScale(bool celsius, string label) => addBoolean( tempScaleId, label, null, celsius );

		// errorsOn - the fields that the error message marks
		public void errorsOn(string message, string[] fields)
		{
			onConsole?.Invoke( "[CPLLCSDKDiscoveryOptions] -- errorsOn " + message );
			_errorFields[message] = fields;
		}

		// errorFields - the fields that the error message marks; none when not told
		public string[] errorFields(string message) => _errorFields.TryGetValue( message, out string[] fields ) ? fields : new string[0];

		private void add(string id, string type, string label, string help, object value, bool required, bool masked)
		{
			onConsole?.Invoke( "[CPLLCSDKDiscoveryOptions] -- add " + id + " " + type );
			Args.Definition.Items.Add( new ConfigurationItem()
			{
				Id = id, StepId = _step, Type = type, Label = label, Description = help,
				DefaultValue = value, Required = required, Masked = masked,
			} );
		}

		#endregion

		#region values

		// take - the values the host applied; each replaces the one before it
		public void take(IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke( "[CPLLCSDKDiscoveryOptions] -- take " + (values?.Count ?? 0) );

			if (values == null) { return; }

			foreach (KeyValuePair<string, DriverEntityValue?> one in values) { _values[one.Key] = one.Value; }
		}

		// getString - the text of field id, null when it has none
		public string getString(string id) => value( id )?.ToString();

		// getBool - the field id is yes
		public bool getBool(string id) => value( id ) is bool yes && yes;

		private object value(string id)
		{
			if (_values.TryGetValue( id, out DriverEntityValue? applied ) && applied.HasValue) { return applied.Value.Value; }

			return Args.Definition.Items.Find( item => item.Id == id )?.DefaultValue;
		}

		#endregion
	}
}
