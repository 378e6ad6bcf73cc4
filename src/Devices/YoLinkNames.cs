/*
 * The YoLink Open API's names as the device classes use them: device types and state values
 * (YoLinkState's Val... constants), state keys (k...), the raw keys of a device description and
 * of a report, the methods, and the host's words for climate and fan modes. Also the common
 * interface of every device object and the kinds of reading sensor.
 */
namespace SOLNOTEC.Devices
{
	using SOLNOTEC.BaseClass;

	// IYoLinkDevice - one device object built from a YoLink device
	public interface IYoLinkDevice
	{
		// DeviceId - the YoLink device id; several objects may share one
		string DeviceId { get; }

		// Owner - the link the device talks through
		SOLNOTECYoLink Owner { get; }

		// State - what YoLink last reported
		YoLinkState State { get; }

		// Device - the object itself, as the device model sees it
		SOLNOTECBaseDevice Device { get; }

		// update - read State into the object
		void update();
	}

	// YoLinkSensorKind - what a reading sensor's state means
	public enum YoLinkSensorKind { contact, motion, water, none }

	public partial class YoLinkState
	{
		#region device types

		public const string ValDIMMER = "Dimmer";
		public const string ValDOOR = "DoorSensor";
		public const string ValGARAGEDOORSENSOR = "GarageDoorSensor";
		public const string ValMOTION = "MotionSensor";
		public const string ValLEAK = "LeakSensor";
		public const string ValLEAKV2 = "LeakSensorV2";
		public const string ValTHSENSOR = "THSensor";
		public const string ValTHSENSORV2 = "THSensorV2";
		public const string ValCOSMOKESENSOR = "COSmokeSensor";
		public const string ValVIBRATIONSENSOR = "VibrationSensor";
		public const string ValPOWERFAILUREALARM = "PowerFailureAlarm";
		public const string ValSWITCH = "Switch";
		public const string ValGARAGEDOOR = "GarageDoor";
		public const string ValMULTIOUTLET = "MultiOutlet";
		public const string ValSMARTREMOTER = "SmartRemoter";
		public const string ValMANIPULATOR = "Manipulator";
		public const string ValWATERMETERCTR = "WaterMeterController";
		public const string ValSIREN = "Siren";
		public const string ValLOCK = "Lock";
		public const string ValLOCKER = "LockV2";
		public const string ValREMOTE = "Remote";
		public const string ValKEYPAD = "Keypad";
		public const string ValFINGER = "Finger";

		#endregion

		#region state values

		public const string ValVALUE_ON = "open";
		public const string ValVALUE_OFF = "closed";
		public const string ValOPENED = "open";
		public const string ValALARM = "alert";
		public const string ValUNLOCKED = "unlocked";
		public const string ValSETLOCK = "lock";
		public const string ValUNLOCK = "unlock";
		public const string ValLONGPRESS = "LongPress";

		#endregion

		#region state keys

		public const string kStateValue = "state";
		public const string kValve = "valve";
		public const string kBatteryLevel = "battery";
		public const string kBrightness = "brightness";
		public const string kTemperature = "temperature";
		public const string kHumidity = "humidity";
		public const string kLock = "lock";
		public const string kAlarm = "alarm";
		public const string kChannels = "chs";
		public const string kSosAlarm = "sosAlarm";
		public const string kSmokeAlarm = "smokeAlarm";
		public const string kGasAlarm = "gasAlarm";
		public const string kEvent = "event";
		public const string kKeyMask = "keyMask";
		public const string kEventType = "type";

		#endregion
	}

	// RawKey - keys of a device description and of a report
	public static class RawKey
	{
		public const string DeviceId = "deviceId";
		public const string Name = "name";
		public const string Type = "type";
		public const string Model = "modelName";
		public const string Token = "token";
		public const string ParentId = "parentDeviceId";
		public const string Online = "isOnline";
		public const string Status = "state";
		public const string LastMode = "mode";
		public const string FanState = "fan";
		public const string CurrentTemp = "temperature";
		public const string CurrentHumidity = "humidity";
		public const string LastHeat = "lowTemp";
		public const string LastCool = "highTemp";
	}

	// RawValue - words a thermostat reports and takes
	public static class RawValue
	{
		public const string thermostat = "Thermostat";
		public const string off = "off";
		public const string heat = "heat";
		public const string cool = "cool";
		public const string auto = "auto";
		public const string on = "on";
	}

	// Method - the methods a device is called with
	public static class Method
	{
		public const string SetState = "setState";
	}

	// ClimateMode - the host's words for a thermostat's modes
	public static class ClimateMode
	{
		public const string off = "Off";
		public const string heat = "Heat";
		public const string cool = "Cool";
		public const string auto = "Auto";
	}

	// FanMode - the host's words for a thermostat's fan modes
	public static class FanMode
	{
		public const string auto = "Auto";
		public const string on = "On";
	}
}
