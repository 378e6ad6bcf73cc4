/*
 * Represents a button device from the YoLink cloud: either a multi-button remote whose presses
 * arrive as websocket events, or a single-button device that the control system can press. The
 * constructor stores the owner and state first, decides isRemote from the device type, copies
 * identity through YoLinkDevice.establish, and then refreshes availability with update. Remote
 * events go through pressed, which turns the reported bitmask into button indexes and hands them
 * to onPressed; those indexes line up with the labels that Names returns. Non-remote devices work
 * the other way: setPress sends a command through the owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class YoLinkButtons : SOLNOTECListButtonsDevice, IYoLinkDevice
	{
		/// <summary>
		/// Receives the device and a button index from pressed: 0 to 3 for plain presses, or 4 to 7
		/// for presses reported as long presses.
		/// </summary>
		public Action<YoLinkButtons, int> onPressed;

		public const int cRemoteButtons	= 4;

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

		/// <summary>
		/// True when the device is a multi-button remote whose presses are reported
		/// </summary>
		public bool isRemote { get; }

		#endregion

		#region constructors	-=*=-
		public YoLinkButtons(SOLNOTECYoLink owner, YoLinkState state)
		{
			// -- initialization of back reference to YoLink way early
			// Owner properties is used by update so we need this way early.
			Owner		= owner;
			State		= state;

			usePress	= true;

			// Only the Remote type counts as a remote; keypad and finger types accepted by
			// isButtons still behave as single-button devices.
			isRemote	= YoLinkDevice.isValue(state.Type, YoLinkState.ValREMOTE);
			// -- common call
			YoLinkDevice.establish(this, owner, state);

			// -- update YoLink device properties in device (based on YoLink state)
			update();
			// -- all properties are initialized as this stage
			isInitialized = true;
		}
		#endregion	-=*=-

		#region instance properties	-=*=-
		public override string ToString()
		{
			return $"YoLinkButtons(id={ID},name={Name},type={State.Type},available={isAvailable})";
		}

		public static bool isButtons(YoLinkState s)
		{
			return YoLinkDevice.isValue(s.Type, YoLinkState.ValREMOTE, YoLinkState.ValKEYPAD, YoLinkState.ValFINGER);
		}
		#endregion

		#region instance methods	-=*=-
		public List<string> Names()
		{
			onConsole?.Invoke($"YoLinkButtons.Names: {ID}");
			if (!isRemote)
				return new List<string>() {"Press A"};
			// A remote lists four BTN labels followed by four LED labels, so list index 4 + i
			// matches the offset that pressed uses for long presses.
			var names = Enumerable.Range(1, cRemoteButtons).Select(i => $"BTN {i}").ToList();
			names.AddRange(Enumerable.Range(1, cRemoteButtons).Select(i => $"LED {i}"));
			return names;
		}

		/// <summary>
		/// Refresh the device availability from the YoLink state.
		/// </summary>
		public void update()
		{
			onConsole?.Invoke($"YoLinkButtons.update: {ID}");
			YoLinkDevice.available(this, Owner, State);
		}


		/// <summary>
		/// websocket messages, for devices glued to this platform, that is a
		/// remote control, or a keypad, in other words that have buttons.
		/// </summary>
		/// <param name="data">device event to be processed</param>
		public void pressed(JToken data)
		{
			onConsole?.Invoke($"YoLinkButtons.pressed: {ID}");
			try
			{
				if (!isRemote)
					return;
				// The payload may sit at the top level or be nested under the state value object;
				// when neither place holds an object, the event is ignored.
				var found = data?[YoLinkState.kEvent]
				   ?? (data?[YoLinkState.kStateValue] as JObject)?[YoLinkState.kEvent];
				if (!(found is JObject o))
					return;
				var mask = o[YoLinkState.kKeyMask];
				var eventType = YoLinkState.text(o[YoLinkState.kEventType]);
				int bits;
				if (mask == null || !int.TryParse(YoLinkState.text(mask), out bits))
					return;

				// Each set bit in the key mask raises one callback. For a mask of 5 (bits 0 and 2)
				// the indexes are 0 and 2, or 4 and 6 when the event type is a long press.
				var longPress = YoLinkDevice.isValue(eventType, YoLinkState.ValLONGPRESS);
				for (int i = 0; i < cRemoteButtons; i++)
					if ((bits & (1 << i)) != 0)
						onPressed?.Invoke(this, longPress ? cRemoteButtons + i : i);
			}
			catch (Exception ex)
			{
				// Failures are reported through onException and not rethrown, so a malformed event
				// does not propagate to the caller.
				onException?.Invoke($"YoLinkButtons.pressed: {ID}", ex);
			}
		}

		public override void setPress(int index, string[] values)
		{
			onConsole?.Invoke($"YoLinkButtons.setPress: {ID}:{index}");
			// -- pressing here is not possible
			if (isRemote)
				return;
			// Remotes return early because their buttons are only reported. Other devices send the
			// same parameterless command for any index.
			Owner.command(this, "StatusChange.local", new JObject());
		}
		#endregion
	}
}
