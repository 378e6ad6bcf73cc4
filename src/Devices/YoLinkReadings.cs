/*
 * Presents YoLink contact, motion, leak and temperature-humidity devices as read-only sensors.
 * kindOf classifies a state into a YoLinkSensorKind, or returns null when the type is not handled
 * here. The constructor keeps that kind and enables temperature and humidity only for the none
 * kind. update then maps battery level, the on state for the contact, motion and leak kinds, and
 * the temperature and humidity readings. Any value the state does not report is left unchanged.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class YoLinkReadings : SOLNOTECSensorDevice, IYoLinkDevice
	{
		#region IYoLinkDevice implementation	-=*=-
		// -- used to implement IYoLinkDevice interface

		/// <summary>
		/// YoLink Device Id
		/// </summary>
		public string DeviceId => State.Id;

		/// <summary>
		/// Back reference of YoLink client owning this device
		/// </summary>
		public SOLNOTECYoLink Owner { get; private set; }

		/// <summary>
		/// Last device state from YoLink cloud
		/// </summary>
		public YoLinkState State { get; private set; }

		public SOLNOTECBaseDevice Device => this;
		#endregion

		/// <summary>
		/// Which YoLink device kind this instance supports
		/// </summary>
		public YoLinkSensorKind Kind { get; private set; }

		#region constructors	-=*=-
		/// <summary>
		/// Kind and the temperature and humidity flags are set before update runs, because update
		/// branches on all of them.
		/// </summary>
		public YoLinkReadings(SOLNOTECYoLink owner, YoLinkState state, YoLinkSensorKind kind)
		{
			// -- initialization of back reference to YoLink way early
			// Owner properties is used by update so we need this way early.
			Owner		= owner;
			State		= state;
			Kind		= kind;

			isReadOnly	= true;
			hasTransition = false;
			// -- common call
			YoLinkDevice.establish(this, owner, state);
			// -- properties enforcing
			hasTemperature	= kind == YoLinkSensorKind.none;
			hasHumidity		= kind == YoLinkSensorKind.none;
			hasBatteryLevel	= true;

			// -- update YoLink device properties in device (based on YoLink state)
			update();
			// -- all properties are initialized as this stage
			isInitialized	= true; 
		}
		#endregion	-=*=-

		#region instance properties	-=*=-

		/// <summary>
		/// The type checks run in a fixed order and the first match wins. The temperature-humidity
		/// types map to none, which means no on/off state but both readings.
		/// </summary>
		public static YoLinkSensorKind? kindOf(YoLinkState s)
		{
			// -- let check the specialty sensors first
			if (YoLinkDevice.isValue(s.Type, YoLinkState.ValDOOR))
				return YoLinkSensorKind.contact;
			if (YoLinkDevice.isValue(s.Type, YoLinkState.ValMOTION))
				return YoLinkSensorKind.motion;
			if (YoLinkDevice.isValue(s.Type, YoLinkState.ValLEAK, YoLinkState.ValLEAKV2))
				return YoLinkSensorKind.water;
			// -- humidity, temperature, battery
			if (YoLinkDevice.isValue(s.Type, YoLinkState.ValTHSENSOR, YoLinkState.ValTHSENSORV2))
				return YoLinkSensorKind.none;
			return default(YoLinkSensorKind?);
		}

		public override string ToString()
		{
			return $"YoLinkReadings(id={ID},name={Name},kind={Kind},"
				+ $"ison={isOn},temperature={(hasTemperature ? $"{temperature:F2}" : "disabled")},"
				+ $"humidity={(hasHumidity ? $"{humidity:F2}" : "disabled")},battery={batteryLevel},"
				+ $"available={isAvailable})";
		}
		#endregion


		#region instance methods	-=*=-
		public void update()
		{
			onConsole?.Invoke($"YoLinkReadings.update: {ID}");
			try
			{
				YoLinkDevice.available(this, Owner, State);
				// -- this indicate last update was very recent
				lastSeen = DateTime.Now;

				var bv = YoLinkDevice.battery(State);			// battery level
				if (bv != null)
					batteryLevel = bv.Value;

				var sv = State.getString(YoLinkState.kStateValue);
				// The none kind has no on/off meaning, so isOn is left untouched for
				// temperature-humidity devices.
				switch (Kind)
				{
				case YoLinkSensorKind.contact:
					// -- contact sensor reports opened or closed
					if (sv != null)
						isOn = YoLinkDevice.isValue(sv, YoLinkState.ValOPENED);
					break;
				case YoLinkSensorKind.motion:
				case YoLinkSensorKind.water:
					// -- motion and leak sensors report an alarm state
					if (sv != null)
						isOn = YoLinkDevice.isValue(sv, YoLinkState.ValALARM);
					break;
				}
				if (hasTemperature)								// celsius temperature
				{
					var v = State.getDouble(YoLinkState.kTemperature);
					if (v != null)
					{
						// The value is stored as reported, and any reading also sets isCelsius.
						temperature = v.Value;
						isCelsius = true;
					}
				}
				if (hasHumidity)								// percent humidity
				{
					var v = State.getDouble(YoLinkState.kHumidity);
					if (v != null)
						humidity = (long) Math.Max(0, Math.Min(100, Math.Round(v.Value)));
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke($"YoLinkReadings.update: {ID}", ex);
			}
		}
		#endregion
	}
}
