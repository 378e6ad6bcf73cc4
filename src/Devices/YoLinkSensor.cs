/*
 * Presents YoLink door, alarm, vibration and outlet sensors as read-only relay devices whose on
 * state follows the sensor's alarm or open condition. The constructor picks display texts for door
 * sensors and outlets and then runs update. update refreshes the battery level and derives isOn
 * either from several alarm flags or from the plain state value. When the state carries no usable
 * field, the previous on state is kept.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class YoLinkSensor : SOLNOTECRelayDevice, IYoLinkDevice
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

		#region constructors	-=*=-
		public YoLinkSensor(SOLNOTECYoLink owner, YoLinkState state)
		{
			// -- initialization of back reference to YoLink way early
			// Owner properties is used by update so we need this way early.
			Owner		= owner;
			State		= state;

			hasTransition = false;
			isReadOnly	= true;

			// -- common call
			YoLinkDevice.establish(this, owner, state);
			// -- custom string properties
			if (YoLinkDevice.isValue(state.Type, YoLinkState.ValGARAGEDOORSENSOR))
			{
				// Only door sensors and outlets get custom texts; for any other type, TextOn and
				// TextOff stay null.
				TextOn  = "Opened";
				TextOff = "Closed";
			}
			else if (YoLinkDevice.isValue(state.Type, YoLinkState.ValPOWERFAILUREALARM))
			{
				TextOn	= "Open-circuit";
				TextOff	= "Closed-circuit";
			}
			hasBatteryLevel	= true;
			// -- update YoLink device properties in device (based on YoLink state)
			update();
			// -- all properties are initialized as this stage
			isInitialized	= true;
		}
		#endregion	-=*=-

		#region instance properties	-=*=-
		public string TextOn		{ get; private set; }
		public string TextOff		{ get; private set; }
		/// <summary>
		/// The state alarm and vibration types report several boolean alarm flags instead of a
		/// single state value.
		/// </summary>
		bool isMultiStates()
		{
			return YoLinkDevice.isValue(State.Type, YoLinkState.ValCOSMOKESENSOR, YoLinkState.ValVIBRATIONSENSOR);
		}
		/// <summary>
		/// These are the alarm flags that update reads for the multi-state types.
		/// </summary>
		private static readonly string[] keys = new [] { YoLinkState.kSosAlarm, YoLinkState.kSmokeAlarm, YoLinkState.kGasAlarm };

		public override string ToString()
		{
			return $"YoLinkSensor(id={ID},name={Name},type={State.Type},ison={isOn},"
				+ $"battery={batteryLevel},available={isAvailable})";
		}

		public static bool isSensor(YoLinkState s)
		{
			return YoLinkDevice.isValue(s.Type, YoLinkState.ValGARAGEDOORSENSOR, YoLinkState.ValCOSMOKESENSOR, YoLinkState.ValVIBRATIONSENSOR, YoLinkState.ValPOWERFAILUREALARM);
		}
		#endregion

		#region instance methods	-=*=-
		public void update()
		{
			onConsole?.Invoke($"YoLinkSensor.update: {ID}");
			try
			{
				YoLinkDevice.available(this, Owner, State);
				var bv = YoLinkDevice.battery(State);			// battery level
				if (bv != null)
					batteryLevel = bv.Value;
				bool? b = null;
				if (isMultiStates())                            // state made of several alarm flags
				{
					// If none of the flags is present, the state is treated as unknown. Otherwise
					// any true flag turns the sensor on, and a mix of false and missing flags
					// gives off.
					if (keys.Any(k => State.getBool(k) != null))
						b = keys.Any(k => State.getBool(k) == true);
				}
				else
				{
					var sv = State.getString(YoLinkState.kStateValue);
					if (sv != null)
						b = YoLinkDevice.isValue(sv, YoLinkState.ValALARM);
				} 
				// An unknown state leaves isOn and the movement state as they were.
				if (b == null) 
					return;
				isOn = b.Value;
				// On maps to Extending and off to Retracting, as in the relay and lock classes.
				state = isOn ? SOLNOTECMoveState.Extending : SOLNOTECMoveState.Retracting;
			}
			catch (Exception ex)
			{
				onException?.Invoke($"YoLinkSensor.update: {ID}", ex);
			}
		}
		#endregion
	}
}
