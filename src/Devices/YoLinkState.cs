/*
 * Keeps one record per cloud device and a thermostat built on it. A YoLinkState is made by parse
 * from the platform's device description. take and takeFrom then lay each report's properties over
 * the stored ones under a lock, and the typed getters read them back as null rather than throwing
 * when a key is missing or of the wrong kind. YoLinkThermostat holds such a record, copies it into
 * the base climate fields in update, and turns mode, fan and set-point requests into SetState
 * commands sent through its owner.
 */
namespace SOLNOTEC.Devices
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using Crestron.DeviceDrivers.EntityModel;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using SOLNOTEC.BaseClass;

	// A YoLink device as it was reported: what it is, its name, whether it is
	// reachable, and the properties it reports. Later reports are laid over
	// earlier ones rather than replacing them.
	public partial class YoLinkState
	{
		/// <summary>
		/// Guards _properties, Online and hasState so that an overlay and a read never interleave.
		/// </summary>
		private readonly object _guard = new();

		// Every property the device has reported, under its raw key. The
		// getters below read from it.
		private JObject _properties = new JObject();

		// Id - identity given by the platform
		public string Id { get; private set; } = string.Empty;

		// Name - display label
		public string Name { get; set; } = string.Empty;

		// Type - kind of device
		public string Type { get; private set; } = string.Empty;

		// Model - model of the device
		public string Model { get; private set; } = string.Empty;

		// Token - the token used when sending commands to the device
		public string Token { get; private set; } = string.Empty;

		// Parent - the device this one sits behind, if any
		public string ParentId { get; private set; } = string.Empty;

		// Online - whether the device is reachable
		public bool Online { get; private set; } = true;

		// HasState - a state has arrived, so the stored state is known. It stays false until the
		//   first report passes through take, or until takeFrom copies a record that has one.
		public bool hasState { get; private set; }

		// YoLinkState - start empty; the record is filled in as items arrive
		public YoLinkState()
		{
		}

		// ToString - readable form for tracing
		public override string ToString()
		{
			return Id + " - " + Name + " (" + Type + ", " + Model + ")";
		}

		// parse - build a record from the keys the platform sends.
		//   o - the description of the device
		public static YoLinkState? parse(JObject? o)
		{
			// Absence: no description at all
			if (o == null) { return null; }

			// Validation: a description without an id or a type is ignored
			string id = text(o[ RawKey.DeviceId ] );
			// text turns a missing or JSON-null key into an empty text, so the test below also
			// catches absent keys.
			string type = text( o[ RawKey.Type ] );

			// A description with an id but no type gives null; a numeric id such as 7 becomes "7"
			// and passes.
			if (id == String.Empty || type == String.Empty) { return null; }

			// Dispatch: build and fill the record
			YoLinkState state = new YoLinkState();

			// The setters are private, so parse is the only way to give a record its identity;
			// properties and hasState stay empty until take runs.
			state.Id = id;
			state.Name = text(o[ RawKey.Name ]);
			state.Type = type;

			state.Model = text(o[ RawKey.Model ]);
			state.Token = text(o[ RawKey.Token ]);
			state.ParentId = text(o[ RawKey.ParentId ]);

			return state;
		}

		// text - a value as text.
		//   t - the value
		// Strings are returned without their JSON quotes, values of any other
		// kind in their compact JSON form. No value gives an empty text.
		public static string text(JToken? t)
		{
			// Absence: no value gives no text
			if (t == null || t.Type == JTokenType.Null) { return String.Empty; }

			// Output: strings have their quotes taken off, nothing else does
			if (t.Type != JTokenType.String) { return t.ToString(Formatting.None); }

			// The JSON string "abc" gives abc, while the number 21.5 gives 21.5 and an object
			// gives its compact JSON.
			return (string) t;
		}

		// take - record what a state report said about the device.
		//   data - the body of the report
		public void take(JToken? data)
		{
			// Inbound check
			if( !(data is JObject body) ){ return; }

			// The whole overlay runs under the lock, so a reader through find never sees a report
			// half applied.
			lock( _guard )
			{
				// Reachability - only taken when reported as yes or no
				if( body[ RawKey.Online ] is JToken online && online.Type == JTokenType.Boolean ) { Online = (bool) online; }

				// Status - the nested state object, used in place of the body
				//   when the body's properties all qualify
				JObject? status = body[ RawKey.Status ] as JObject;

				// Only when every top-level key of the body starts with a digit is the nested
				// status object stored on its own. Otherwise the whole body is stored, and
				// overlayProperties unpacks any status object inside it, so one key beginning with a
				// letter is enough to fail the test.
				JObject source = status != null && body.Properties().All( p => Char.IsDigit( p.Name[ 0 ] ) ) ? status : body;

				overlayProperties( source );

				// Set even when the report held no properties, so hasState means a report arrived,
				// not that any value is known.
				hasState = true;
			}
		}

		// takeFrom - overlay another record's view of this device
		//   other - another record for the same device
		// The other record's name and reachability are taken; its token only
		// when it has one. Its properties are laid over the stored ones.
		public void takeFrom(YoLinkState? other)
		{
			// Overlaying a record with itself would change nothing, so it returns early.
			if (other == null || ReferenceEquals(other, this)) { return; }

			JObject properties;

			// The other's properties are cloned under its own lock, which is released before this
			// record's lock is taken, so the two guards are never held together and two records
			// overlaying each other cannot wait on each other.
			lock (other._guard) { properties = (JObject) other._properties.DeepClone(); }

			lock (_guard)
			{
				Name = other.Name;
				// An empty token in the other record keeps the one stored here, while Name and
				// Online are always taken, even when empty or false.
				Token = ( other.Token != String.Empty ? other.Token : Token );

				Online = other.Online;

				// Keys present only here are kept, and keys in both take the other's value; the
				// values come from the clone, so the other record's own tokens are not shared.
				foreach (JProperty one in properties.Properties()) { _properties[ one.Name ] = one.Value; }

				// hasState is only ever raised here, never cleared.
				if (other.hasState) { hasState = true; }
			}
		}

		// overlayProperties - overlay the reported properties onto the stored
		//   ones, key by key - whatever arrives now wins
		// Reachability is not stored as a property, and a nested status
		// object is taken apart into its own properties.
		private void overlayProperties(JObject properties)
		{
			foreach (JProperty one in properties.Properties())
			{
				// Reachability reaches the record only through take's boolean check, so it never
				// appears in _properties, and a non-boolean value for it is dropped.
				if (one.Name == RawKey.Online ) { continue; }

				// Nesting - properties found under the status object
				JObject? inner = one.Value as JObject;
				// The recursion flattens a status object so its keys sit beside the top-level
				// ones; a key found in both places ends up with whichever comes later in the
				// report.
				if (one.Name == RawKey.Status && inner != null) { overlayProperties(inner); continue; }

				// Cloned so the stored tokens are not tied to the incoming document.
				_properties[one.Name] = one.Value.DeepClone();
			}
		}

		// seen - a message about this device arrived
		public void seen()
		{
			lock (_guard)
			{
				Online = true;
			}
		}

		// find - the named property as the device reported it.
		//   key - the raw key, the way the platform sends it
		// Null where the device never reported it or reported it as null.
		public JToken? find(string key)
		{
			lock (_guard)
			{
				JToken? value = _properties[key];
				// A key reported as JSON null reads the same as one never reported.
				return value == null || value.Type == JTokenType.Null ? null : value;
			}
		}

		// getString - the named property, as text
		//   key - the raw key, the way the platform sends it
		// Null when missing or not a single value.
		public string? getString(string key)
		{
			JToken? value = find(key);

			// Objects and arrays give null; other values come back through text, so the number
			// 21.5 gives "21.5" and true gives "true".
			return value == null || value is JContainer ? null : text(value);
		}

		// getDouble - the named property, as a number
		//   key - the raw key, the way the platform sends it
		// A number sent as text is parsed; anything else that is not a
		// number gives null.
		public double? getDouble(string key)
		{
			JToken? value = find(key);

			if (value == null || value is JContainer) { return null; }

			// The number 22 gives 22.0. Text falls through and is parsed in the invariant culture,
			// so "21.5" gives 21.5, while "21,5" or "abc" gives null.
			if (value.Type == JTokenType.Integer || value.Type == JTokenType.Float) { return (double) value; }

			return double.TryParse(text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : (double?) null;
		}

		// getBool - the named property, as yes or no
		//   key - the raw key, the way the platform sends it
		// Besides true and false, 1 and 0 are accepted; anything else gives
		// null.
		public bool? getBool(string key)
		{
			JToken? value = find(key);

			if (value == null || value is JContainer) { return null; }

			if (value.Type == JTokenType.Boolean) { return (bool) value; }

			// Any other single value goes through its text: "TRUE" lowercases to true, the number
			// 0 reads "0" and gives false, and 2 or "yes" gives null.
			string word = text(value).ToLowerInvariant();

			if (word is "1" or "true") { return true; }
			if (word is "0" or "false") { return false; }

			return null;
		}

		// getList - the named property, as a list of text
		//   key - the raw key, the way the platform sends it
		// Missing or not a list, the answer is an empty list
		public List<string> getList(string key)
		{
			// Each item goes through text, so string items lose their quotes and nested objects
			// become compact JSON.
			if (find(key) is JArray items) { return items.Select(text).ToList(); }

			return new List<string>();
		}
	}

	// YoLinkThermostat - a thermostat device: mode, fan, temperature,
	//   humidity and heat and cool set points.
	public class YoLinkThermostat : CPLLCHVACDevice, IYoLinkDevice
	{
		// YoLinkThermostat - start a device the platform named a thermostat
		//   owner - service the device belongs to
		//   state - what the platform reported for it
		public YoLinkThermostat(SOLNOTECYoLink owner, YoLinkState state)
		{
			// Owner and State are set before establish and update, which read them.
			Owner = owner;
			State = state;

			YoLinkDevice.establish(this, owner, state);

			// Temperature - in Celsius
			isCentigrade = true;

			// Set points - separate heat and cool points, in half degrees
			useSingleSetPoint = false;

			hasThermostat = true;
			hasSync = false;

			// Each range runs from 5 to 35 in half steps; the set commands below clamp to these
			// bounds, while values read in update are not clamped.
			heat = new SOLNOTECRange() { min = 5, max = 35, step = 0.5 };
			cool = new SOLNOTECRange() { min = 5, max = 35, step = 0.5 };
			auto = new SOLNOTECRange() { min = 5, max = 35, step = 0.5 };

			// Modes - system word, word the device uses
			modes = new Dictionary<string, string>()
			{
				{ ClimateMode.off, RawValue.off },

				{ ClimateMode.heat, RawValue.heat },
				{ ClimateMode.cool, RawValue.cool },
				{ ClimateMode.auto, RawValue.auto },
			};

			// Fan - system word, word the device uses
			fanModes = new Dictionary<string, string>()
			{
				{ FanMode.auto, RawValue.auto },
				{ FanMode.on, RawValue.on },
			};

			// The first read of the reported state happens before isInitialized is raised.
			update();

			isInitialized = true;
		}

		// DeviceId - the platform identity of this device
		public string DeviceId
		{
			get => State.Id;
		}

		// Owner - the service the device communicates through
		public SOLNOTECYoLink Owner { get; private set; }

		// State - what the platform last reported for this device
		public YoLinkState State { get; private set; }

		// Device - the device itself, for the common interface
		public SOLNOTECBaseDevice Device
		{
			get => this;
		}

		// ToString - readable form for tracing
		public override string ToString()
		{
			return $"[{ID}] {Name} {currentMode} {currentTemp:F1}"
				+ $" heat {heat.value:F1} cool {cool.value:F1}"
				+ $" fan {currentFanMode} isAvailable {isAvailable}";
		}

		// isThermostat - whether a reported device is one of these
		//   s - what the platform reported
		public static bool isThermostat(YoLinkState s)
		{
			// Decided by the reported type alone, through isValue.
			return YoLinkDevice.isValue( s.Type, RawValue.thermostat );
		}

		// toValue - the system word for a word the device reported
		//   table - system word, word the device uses
		//   word  - word the device reported
		// An unknown word is passed through as it is; no word gives an empty
		// text.
		private string toValue(Dictionary<string, string> table, string word)
		{
			// Inbound check
			onConsole?.Invoke( "[SOLNOTECYoLink] -- toValue - word: " + word );

			// A null or empty word gives empty text before the table is searched.
			if( String.IsNullOrEmpty( word ) ) { return String.Empty; }

			// The table is searched by its values, so a word equal to RawValue.heat gives
			// ClimateMode.heat. An unknown word matches nothing, FirstOrDefault yields a pair with
			// a null Key, and ?? returns the word itself.
			return table.FirstOrDefault(e => e.Value == word).Key ?? word;
		}

		// update - read the device's reported state into the system
		public void update()
		{
			onConsole?.Invoke($"[SOLNOTECYoLink] -- update - ID: {ID}");

			try
			{
				// Reachability
				YoLinkDevice.available(this, Owner, State);

				// Mode - on unless the device reports off
				string? mode = State.getString(RawKey.LastMode);

				// A missing mode leaves isOn and currentMode as they were.
				if (mode != null)
				{
					// Off only when the word matches RawValue.off through isValue; any other
					// word, known or not, counts as on.
					isOn = !YoLinkDevice.isValue(mode, RawValue.off);

					currentMode = toValue(modes, mode);
				}

				// Fan
				string? fan = State.getString(RawKey.FanState);

				if (fan != null) { currentFanMode = toValue(fanModes, fan); }

				// Temperature and humidity
				double? temp = State.getDouble(RawKey.CurrentTemp);

				// The flag follows each read, but currentTemp keeps its last value when none is
				// reported; humidity works the same way.
				hasCurrentTemp = temp.HasValue;

				if (temp.HasValue) { currentTemp = temp.Value; }

				double? humidity = State.getDouble(RawKey.CurrentHumidity);

				hasHumidity = humidity.HasValue;

				if (humidity.HasValue) { this.humidity = humidity.Value; }

				// Set points - each taken when reported
				double? heatPoint = State.getDouble(RawKey.LastHeat);
				double? coolPoint = State.getDouble(RawKey.LastCool);

				// An unreported set point keeps its previous value.
				if (heatPoint.HasValue) { heat.value = heatPoint.Value; }
				if (coolPoint.HasValue) { cool.value = coolPoint.Value; }

				// Auto - the middle of the two set points
				if (heatPoint.HasValue && coolPoint.HasValue)
				{
					// Only when both points are known, rounded to one decimal: 20 and 24 give
					// 22.0.
					auto.value = Math.Round((heatPoint.Value + coolPoint.Value) / 2.0, 1);
				}
			}
			catch (Exception e)
			{
				// A failure part way through leaves the fields already set in place.
				onException?.Invoke($"[SOLNOTECYoLink] -- update - ID: {ID}", e);
			}
		}


		//
		// SIMPL+ Commands
		//

		// sendModeCommand - set-up mode command from SIMPL+ service
		//   mode - mode requested
		public override void sendModeCommand( string mode )
		{
			// Inbound check
			onConsole?.Invoke($"[SOLNOTECYoLink] -- sendModeCommand - ID: {ID} mode: {mode}" );

			// Mode by API
			if (modes.TryGetValue(mode ?? String.Empty, out string? apiMode))
			{
				// Command - perform mode command
				Owner.command( this, Method.SetState, new JObject() { { RawKey.LastMode, apiMode } } );
			}
		}

		// sendFanCommand - perform the fan command
		//   command - the command to change the fan mode
		public override void sendFanCommand(string command)
		{
			// Inbound check
			onConsole?.Invoke($"[SOLNOTECYoLink] -- sendFanCommand - ID: {ID} command: {command}");

			// Fan mode by API
			if (fanModes.TryGetValue(command ?? String.Empty, out string? apiMode))
			{
				// Command - perform fan mode command
				Owner.command( this, Method.SetState, new JObject() { { RawKey.FanState, apiMode } } );
			}
		}

		// setHeatTemp - set the heat temp value as double
		//   temp - the temp value to set
		public override void setHeatTemp(double temp)
		{
			// Inbound check
			onConsole?.Invoke( $"[SOLNOTECYoLink] -- setHeatTemp - ID: {ID} ## Temp {temp}" );

			// Value - keep it within what this device serves
			heat.value = Math.Min(heat.max, Math.Max(heat.min, temp));

			// Command - only the heat point
			Owner.command( this, Method.SetState, new JObject() { { RawKey.LastHeat, heat.value } } );
		}

		// setCoolTemp - set the cool temp value as double
		//   temp - the temp value to set
		public override void setCoolTemp(double temp)
		{
			// Inbound check
			onConsole?.Invoke($"[SOLNOTECYoLink] -- setCoolTemp - ID: {ID} ## Temp {temp}");

			// Value - keep it within what this device serves
			cool.value = Math.Min(cool.max, Math.Max(cool.min, temp));

			// Command - only the cool point
			Owner.command( this, Method.SetState, new JObject() { { RawKey.LastCool, cool.value } } );
		}

		// setAutoTemp - set the auto temp value as double
		//   temp - the temp value to set
		// The device has no auto point, so the heat and cool points are set
		// around it, at least one step on each side.
		public override void setAutoTemp(double temp)
		{
			// Inbound check
			onConsole?.Invoke($"[SOLNOTECYoLink] -- setAutoTemp - ID: {ID} ## Temp {temp}");

			// Value - what was asked for
			auto.value = temp;

			// Set points - keep the current band, at least two steps wide
			double room = Math.Max(cool.value - heat.value, auto.step * 2) / 2;

			// room is half the current band, but never less than one step. With heat 20, cool 24
			// and temp 23, room is 2, giving heat 21 and cool 25. With both at 22, room is 0.5,
			// giving 22.5 and 23.5.
			heat.value = Math.Min(heat.max, Math.Max(heat.min, temp - room));

			// Each side is clamped on its own, so near a bound the band narrows: temp 35 with room
			// 2 gives heat 33 and cool 35.
			cool.value = Math.Min(cool.max, Math.Max(cool.min, temp + room));

			// Command - both points in one command
			Owner.command( this, Method.SetState, new JObject() { { RawKey.LastHeat, heat.value }, { RawKey.LastCool, cool.value } } );
		}
	}
}
