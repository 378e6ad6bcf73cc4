/*
 * The driver's device model: a base device with its identity and reachability, and one kind per
 * sort of device the driver pairs (light, lock, relay, sensor, button list, HVAC). Each kind holds
 * the state the platform shows and the commands it takes; the command methods do nothing here and
 * are overridden by the classes that talk to real devices.
 */
namespace SOLNOTEC.BaseClass
{
	using System;
	using System.Collections.Generic;

	#region enums

	// SOLNOTECMoveState - which way an output last moved: on or open is Extending
	public enum SOLNOTECMoveState { Extending, Retracting }

	// SOLNOTECSwitchCat - how a relay is offered to the user
	public enum SOLNOTECSwitchCat { Toggle, Switch, outlet }

	// SOLNOTECSensorKind - what a sensor's on state means
	public enum SOLNOTECSensorKind { contactClosure, occupancy, water, none }

	#endregion

	// SOLNOTECRange - a set point with its bounds and step
	public class SOLNOTECRange
	{
		public double min;
		public double max;
		public double step;
		public double value;
	}

	// SOLNOTECBaseDevice - what every device has: identity, reachability and tracing
	public class SOLNOTECBaseDevice
	{
		public string ID = string.Empty;
		public string Name = string.Empty;
		public string Address = string.Empty;
		public string Manufacturer = string.Empty;
		public string Model = string.Empty;
		public string URL = string.Empty;

		// hasPolling - the device must be asked for its state
		public bool hasPolling;

		// isAvailable - the device can be reached now
		public bool isAvailable;

		// isInitialized - the device's first state has been read
		public bool isInitialized;

		// onConsole - traces of the device
		public Action<string> onConsole;

		// onException - a failure inside the device
		public Action<string, Exception> onException;
	}

	#region device kinds

	// SOLNOTECLightDevice - a light: on or off, level I from 0 to 1
	public class SOLNOTECLightDevice : SOLNOTECBaseDevice
	{
		public bool isDimmable;
		public bool isCCT;
		public bool isColor;
		public bool hasIntRamp;
		public bool hasCCTRamp;
		public bool isOn;
		public double I;

		public virtual void setOn() { }
		public virtual void setOff() { }

		// setI - go to the level in I
		public virtual void setI() { }

		// setTV - go to the colour temperature
		public virtual void setTV() { }
	}

	// SOLNOTECLockDevice - a lock: isOn means unlocked
	public class SOLNOTECLockDevice : SOLNOTECBaseDevice
	{
		public bool hasTransition;
		public bool isOn;
		public SOLNOTECMoveState state = SOLNOTECMoveState.Retracting;

		public virtual void setLock() { }
		public virtual void setUnlock() { }
		public virtual void setClose() { }
		public virtual void setOpen() { }
	}

	// SOLNOTECRelayDevice - an output, or a read-only contact: isOn means closed, that is on
	public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
	{
		public bool hasTransition;
		public bool isReadOnly;
		public bool isOn;
		public SOLNOTECMoveState state = SOLNOTECMoveState.Retracting;
		public bool hasBatteryLevel;
		public long batteryLevel;

		// setClose - turn the output on
		public virtual void setClose() { }

		// setOpen - turn the output off
		public virtual void setOpen() { }
	}

	// SOLNOTECSensorDevice - a read-only sensor with its readings
	public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
	{
		public bool isReadOnly;
		public bool hasTransition;
		public bool hasTemperature;
		public bool hasHumidity;
		public bool hasBatteryLevel;
		public DateTime lastSeen;
		public long batteryLevel;
		public bool isOn;
		public double temperature;
		public bool isCelsius;
		public long humidity;
	}

	// SOLNOTECListButtonsDevice - a device offered as a list of buttons
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		// friendlyName - what the host calls such a list
		public static string friendlyName = "Buttons";

		// usePress - the buttons are pressed, not held
		public bool usePress;

		// coverType - the label of a list that holds one active choice
		public string coverType = "Mode";

		// setPress - a button of the list was pressed
		//   index - its place in the list
		//   values - its texts
		public virtual void setPress(int index, string[] values) { }
	}

	// CPLLCHVACDevice - a thermostat: modes, fan modes, readings and set points
	public class CPLLCHVACDevice : SOLNOTECBaseDevice
	{
		public bool isCentigrade;
		public bool useSingleSetPoint;
		public bool hasThermostat;
		public bool hasSync;
		public SOLNOTECRange heat = new SOLNOTECRange();
		public SOLNOTECRange cool = new SOLNOTECRange();
		public SOLNOTECRange auto = new SOLNOTECRange();

		// modes, fanModes - the host's word and the device's word for each mode
		public Dictionary<string, string> modes = new Dictionary<string, string>();
		public Dictionary<string, string> fanModes = new Dictionary<string, string>();

		public bool isOn;
		public string currentMode = string.Empty;
		public string currentFanMode = string.Empty;
		public double currentTemp;
		public bool hasCurrentTemp;
		public double humidity;
		public bool hasHumidity;

		public virtual void sendModeCommand(string mode) { }
		public virtual void sendFanCommand(string command) { }
		public virtual void setHeatTemp(double temp) { }
		public virtual void setCoolTemp(double temp) { }
		public virtual void setAutoTemp(double temp) { }
	}

	#endregion
}
