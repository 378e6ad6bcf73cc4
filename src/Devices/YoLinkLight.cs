using System;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class YoLinkLight : SOLNOTECLightDevice, IYoLinkDevice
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

		// -- local level in [0 .. 1] to be used as level when On is requested
		double onLevel = 1.0;

		#region constructors	-=*=-
		/// <summary>
		/// Owner and State must be set before establish and update, which both read them; the
		/// capability flags are fixed before update runs.
		/// </summary>
		public YoLinkLight(SOLNOTECYoLink owner, YoLinkState state)
		{
			// -- initialization of back reference to YoLink way early
			// Owner properties is used by update so we need this way early.
			Owner		= owner;
			State		= state;

			// -- common call
			YoLinkDevice.establish(this, owner, state);
			// -- properties enforcing
			isDimmable		= true;
			isCCT			= false;
			isColor			= false;
			hasIntRamp		= false;
			hasCCTRamp		= false;

			// -- update YoLink device properties in device (based on YoLink state)
			update();
			// -- all properties are initialized as this stage
			isInitialized	= true;
		}
		#endregion	-=*=-

		public override string ToString()
		{
			return $"YoLinkLight(id={ID},name={Name},ison={isOn},i={I},available={isAvailable})";
		}

		#region instance properties	-=*=-
		public static bool isLight(YoLinkState s)
		{
			return YoLinkDevice.isValue(s.Type, YoLinkState.ValDIMMER);
		}
		#endregion	-=*=-

		#region instance methods	-=*=-
		/// <summary>
		/// Refresh availability, on/off state and level from the YoLink state.
		/// </summary>
		public void update()
		{
			onConsole?.Invoke($"YoLinkLight.update: {ID}");
			try
			{
				YoLinkDevice.available(this, Owner, State);
				var bv = State.getDouble(YoLinkState.kBrightness);
				var sv = State.getString(YoLinkState.kStateValue);
				// A missing or zero brightness leaves onLevel unchanged; a brightness of 40 gives
				// 0.4, and anything above 100 is capped at 1.0.
				if (bv != null && bv > 0)
					onLevel = Math.Min(1.0, bv.Value / 100.0);
				if (sv != null)
					isOn = YoLinkDevice.isValue(sv, YoLinkState.ValVALUE_ON);
				I = isOn ? onLevel : 0;
			}
			catch (Exception ex)
			{
				onException?.Invoke($"YoLinkLight.update: {ID}", ex);
			}
		}

		public override void setOn()
		{
			onConsole?.Invoke($"YoLinkLight.turnOn: {ID}");
			// Turning on sends only the state, so the device chooses the brightness itself.
			Owner.command(this, Method.SetState, new JObject() {[YoLinkState.kStateValue] = YoLinkState.ValVALUE_ON});
		}
		public override void setOff()
		{
			onConsole?.Invoke($"YoLinkLight.turnOff: {ID}");
			Owner.command(this, Method.SetState, new JObject() {[YoLinkState.kStateValue] = YoLinkState.ValVALUE_OFF});
		}

		public override void setI()
		{
			onConsole?.Invoke($"YoLinkLight.setI: {ID} - level={I}%");
			// -- a zero level turns the light off
			if (I <= 0)
			{
				setOff();
				return;
			}
			// -- force brightness be at least 1 to avoid reverting to per default brightness level
			var new_I = (int) Math.Max(1, Math.Min(100, Math.Round(I * 100)));
			Owner.command(this, Method.SetState, new JObject()
			{
				[YoLinkState.kStateValue] = YoLinkState.ValVALUE_ON,
				[YoLinkState.kBrightness] = new_I,
			});
		}

		/// <summary>
		/// Colour temperature is disabled for this light, so a temperature request simply resends
		/// the current level.
		/// </summary>
		public override void setTV()
		{
			onConsole?.Invoke($"YoLinkLight.setTV: {ID}");
			setI();
		}
		#endregion
	}
}
