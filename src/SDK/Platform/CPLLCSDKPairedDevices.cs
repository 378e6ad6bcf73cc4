/*
 * The extensions a platform pairs for its devices, one class per kind of device, on a shared base
 * (CPLLCSDKPaired). Each shows its device's state to the host as properties (SetProperty, then
 * Commit, in updateDevice) and passes the host's commands (ExecuteCommand(command, argument)) to
 * its device's own methods. A command is refused (false) when the extension is not enabled, the
 * word is not one it takes, or the argument does not parse (printed as an exception).
 *
 *   kind          properties                                       commands
 *   every one     name (the title), category, available
 *   Light         on, level (0..100)                               on, off, level <0..100>
 *   Lock          locked                                           lock, unlock
 *   HVAC          on, mode, fan, modes, fanModes (the words that   mode <word>, fan <word>,
 *                 mode and fan take, joined by |), heat, cool,     heat <t>, cool <t>, auto <t>
 *                 auto (set points), temperature and humidity
 *                 (while the device reports them)
 *   ButtonList    buttons (their names, joined by |), active       press <index, from 0>
 *                 (the last pressed, by a user or at the device)
 *   Sensor        kind, on (not for kind none), temperature,
 *                 humidity, battery (those the device has)
 *   BinarySensor  on, text (its text for on or off, if any),
 *                 battery (if it has one)
 *   Switch        on, battery (if it has one)                      on (setClose), off (setOpen)
 *   valve         open, battery (if it has one)                    open (setClose), close (setOpen)
 *   Outlet        as Switch
 */
namespace SOLNOTEC.SDK.Platform
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.SDK.Device;
	using SOLNOTEC.SDK.Extension;

	#region base

	// CPLLCSDKPaired - an extension paired for one device of kind T
	public abstract class CPLLCSDKPaired<T> : CPLLCSDKPlatformExtension where T : SOLNOTECBaseDevice
	{
		protected CPLLCSDKPaired(CPLLCSDKPlatform owner, T device, bool testing, DeviceUxCategory category) : base( owner, device.ID )
		{
			this.device = device;
			UxCategory = category;
			Settings.uiTitle = device.Name;
			onDebuggingStateChange( testing );
		}

		protected readonly T device;

		// commands - each command word with what it does with the argument
		protected readonly Dictionary<string, Action<string>> commands = new Dictionary<string, Action<string>>();

		public override void onUpdate() => updateDevice( device );

		// updateDevice - show the device's state (the extension's own device, whichever changed)
		public override void updateDevice(SOLNOTECBaseDevice changed)
		{
			onConsole?.Invoke( "[CPLLCSDKPaired] -- updateDevice " + ControllerId );

			SetProperty( "name", Settings.uiTitle );
			SetProperty( "category", UxCategory.ToString() );
			SetProperty( "available", device.isAvailable );
			show();
			Commit();
		}

		// show - set the properties of this kind
		protected abstract void show();

		// show - set property name to value when the device has it
		protected void show(string name, bool has, object value)
		{
			if (has) { SetProperty( name, value ); }
		}

		public override bool ExecuteCommand(string command, string argument)
		{
			onConsole?.Invoke( "[CPLLCSDKPaired] -- ExecuteCommand " + ControllerId + " " + command + " " + argument );

			if (!isEnabled || !commands.TryGetValue( command ?? string.Empty, out Action<string> act )) { return false; }

			try
			{
				act( argument );
				return true;
			}
			catch (Exception ex)
			{
				onException( "ExecuteCommand " + command, ex );
				return false;
			}
		}

		// number - an argument as a number
		protected static double number(string text) => double.Parse( text, CultureInfo.InvariantCulture );
	}

	#endregion

	#region kinds

	public class CPLLCSDKPairedLight : CPLLCSDKPaired<SOLNOTECLightDevice>
	{
		public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool testing)
			: base( owner, device, testing, DeviceUxCategory.Light )
		{
			commands["on"] = a => device.setOn();
			commands["off"] = a => device.setOff();
			commands["level"] = a => { device.I = Math.Max( 0, Math.Min( 100, number( a ) ) ) / 100; device.setI(); };
		}

		protected override void show()
		{
			SetProperty( "on", device.isOn );
			SetProperty( "level", (int)Math.Round( device.I * 100 ) );
		}
	}

	public class CPLLCSDKPairedLock : CPLLCSDKPaired<SOLNOTECLockDevice>
	{
		public CPLLCSDKPairedLock(CPLLCSDKPlatform owner, SOLNOTECLockDevice device, bool testing)
			: base( owner, device, testing, DeviceUxCategory.Lock )
		{
			commands["lock"] = a => device.setLock();
			commands["unlock"] = a => device.setUnlock();
		}

		// locked - isOn means unlocked
		protected override void show() => SetProperty( "locked", !device.isOn );
	}

	public class CPLLCSDKPairedHVAC : CPLLCSDKPaired<CPLLCHVACDevice>
	{
		public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, CPLLCHVACDevice device, bool testing)
			: base( owner, device, testing, DeviceUxCategory.Thermostat )
		{
			commands["mode"] = a => device.sendModeCommand( a );
			commands["fan"] = a => device.sendFanCommand( a );
			commands["heat"] = a => device.setHeatTemp( number( a ) );
			commands["cool"] = a => device.setCoolTemp( number( a ) );
			commands["auto"] = a => device.setAutoTemp( number( a ) );
		}

		protected override void show()
		{
			SetProperty( "on", device.isOn );
			SetProperty( "mode", device.currentMode );
			SetProperty( "fan", device.currentFanMode );
			SetProperty( "modes", string.Join( "|", device.modes.Keys ) );
			SetProperty( "fanModes", string.Join( "|", device.fanModes.Keys ) );
			SetProperty( "heat", device.heat.value );
			SetProperty( "cool", device.cool.value );
			SetProperty( "auto", device.auto.value );
			show( "temperature", device.hasCurrentTemp, device.currentTemp );
			show( "humidity", device.hasHumidity, device.humidity );
		}
	}

	public class CPLLCSDKPairedButtonList : CPLLCSDKPaired<SOLNOTECListButtonsDevice>
	{
		// CPLLCSDKPairedButtonList - the buttons of device in a list named item of at most number
		//   entries; title replaces the device's name as the title, and list (null: a plain one)
		//   holds the buttons
		public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, string item, string title,
		                                CPLLCSDKDeviceButtonList list, int number, bool testing, List<string[]> buttons)
			: base( owner, device, testing, DeviceUxCategory.ButtonList )
		{
			if (title != null) { Settings.uiTitle = title; }

			_buttons = list ?? new CPLLCSDKDeviceButtonList( this, device, item, number );
			_buttons.onConsole = onConsole;
			_buttons.buttons = buttons;
			commands["press"] = a =>
			{
				int index = int.Parse( a, CultureInfo.InvariantCulture );
				_buttons.press( index );
				pressed( index );
			};
		}

		private readonly CPLLCSDKDeviceButtonList _buttons;

		// _active - the name of the button last pressed
		private string _active = string.Empty;

		// pressedAtDevice - button which was pressed at the device
		public void pressedAtDevice(int which)
		{
			onConsole?.Invoke( "[CPLLCSDKPairedButtonList] -- pressedAtDevice " + ControllerId + " " + which );
			pressed( which );
		}

		private void pressed(int index)
		{
			_active = _buttons.nameOf( index );
			(_buttons as CPLLCSDKDeviceListInterlock)?.setMode( _active );
			updateDevice( device );
		}

		protected override void show()
		{
			SetProperty( "buttons", string.Join( "|", _buttons.buttons.Select( b => b[0] ) ) );
			SetProperty( "active", _active );
		}
	}

	public class CPLLCSDKPairedSensor : CPLLCSDKPaired<SOLNOTECSensorDevice>
	{
		public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, bool testing, SOLNOTECSensorKind kind)
			: base( owner, device, testing, DeviceUxCategory.Sensor )
		{
			_kind = kind;
		}

		private readonly SOLNOTECSensorKind _kind;

		protected override void show()
		{
			SetProperty( "kind", _kind.ToString() );
			show( "on", _kind != SOLNOTECSensorKind.none, device.isOn );
			show( "temperature", device.hasTemperature, device.temperature );
			show( "humidity", device.hasHumidity, device.humidity );
			show( "battery", device.hasBatteryLevel, device.batteryLevel );
		}
	}

	public class CPLLCSDKPairedBinarySensor : CPLLCSDKPaired<SOLNOTECRelayDevice>
	{
		public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, string textOn, string textOff)
			: base( owner, device, testing, DeviceUxCategory.BinarySensor )
		{
			_textOn = textOn;
			_textOff = textOff;
		}

		private readonly string _textOn;
		private readonly string _textOff;

		protected override void show()
		{
			string text = device.isOn ? _textOn : _textOff;

			SetProperty( "on", device.isOn );
			show( "text", text != null, text );
			show( "battery", device.hasBatteryLevel, device.batteryLevel );
		}
	}

	public class CPLLCSDKPairedSwitch : CPLLCSDKPaired<SOLNOTECRelayDevice>
	{
		// CPLLCSDKPairedSwitch - words are the on and off words, joined by |; they name the
		//   commands, and the on word names the state property
		public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, string words = "on|off", bool valve = false)
			: base( owner, device, testing, valve ? DeviceUxCategory.Valve : DeviceUxCategory.Switch )
		{
			string[] word = words.Split( '|' );

			_onWord = word[0];
			commands[word[0]] = a => device.setClose();
			commands[word[1]] = a => device.setOpen();
		}

		private readonly string _onWord;

		protected override void show()
		{
			SetProperty( _onWord, device.isOn );
			show( "battery", device.hasBatteryLevel, device.batteryLevel );
		}
	}

	// CPLLCSDKPairedOutlet - a switch that the host shows as an outlet
	public class CPLLCSDKPairedOutlet : CPLLCSDKPairedSwitch
	{
		public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing)
			: base( owner, device, testing )
		{
			UxCategory = DeviceUxCategory.Outlet;
		}
	}

	#endregion
}
