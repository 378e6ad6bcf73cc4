/*
 * Presents YoLink switches, outlets, garage doors, valves and sirens as relay devices, one
 * instance per output. A multi-outlet device can be split into several instances told apart by
 * Channel. The constructor derives the channel-specific ID and name, the valve and siren flags and
 * the switch category, and then calls update. update picks the state field that matches the
 * device's shape and maps it to isOn and the movement state. setClose and setOpen build the
 * matching setState payload and send it through the owner.
 */
using System;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class YoLinkRelay : SOLNOTECRelayDevice, IYoLinkDevice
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
		/// Switch category: toggle or plain switch
		/// </summary>
		public SOLNOTECSwitchCat Category { get; private set; }

		/// <summary>
		/// Device is a valve
		/// </summary>
		public bool isValve { get; private set; }

		/// <summary>
		/// Device is a siren
		/// </summary>
		public bool isSiren { get; private set; }


		/// <summary>
		/// Switching channel of a multi-channel device, -1 when the device has a single output.
		/// </summary>
		public int Channel { get; private set; } = -1;
		#region constructors	-=*=-
		public YoLinkRelay(SOLNOTECYoLink owner, YoLinkState state, int channel = -1)
		{
			// -- initialization of back reference to YoLink way early
			// Owner properties is used by update so we need this way early.
			Owner		= owner;
			State		= state;
			Channel		= channel;
			// -- assignment needed by some specific methods
			hasTransition	= false;

			// -- common call
			YoLinkDevice.establish(this, owner, state);

			// This must follow establish, which sets ID and Name from the state. Channel 2 of a
			// device gets the ID id+2 and the name suffix (2), while channel 0 gets muted
			// appended.
			if (channel >= 0)
			{
				ID		= $"{state.Id}+{channel}";
				Name	= $"{state.Name}{(channel == 0 ? " muted " : ($" ({channel})"))}";
			}
			// These flags are fixed here and decide both which field update reads and which
			// payload setClose sends.
			isValve		= YoLinkDevice.isValue(state.Type, YoLinkState.ValWATERMETERCTR, YoLinkState.ValSMARTREMOTER, YoLinkState.ValMANIPULATOR);
			isSiren		= YoLinkDevice.isValue(state.Type, YoLinkState.ValSIREN);
			// Multi-outlets and garage doors are marked as toggles; every other relay type is a
			// plain switch.
			Category	= YoLinkDevice.isValue(state.Type, YoLinkState.ValMULTIOUTLET, YoLinkState.ValGARAGEDOOR) ? SOLNOTECSwitchCat.Toggle : SOLNOTECSwitchCat.Switch;
			// -- update YoLink device properties in device (based on YoLink state)
			update();
			// -- all properties are initialized as this stage
			isInitialized	= true;
		}
		#endregion	-=*=-

		#region instance properties	-=*=-

		public override string ToString()
		{
			return $"YoLinkRelay(id={ID},name={Name},type={State.Type},channel={Channel},ison={isOn},available={isAvailable})";
		}

		public static bool isRelay(YoLinkState s)
		{
			return YoLinkDevice.isValue(s.Type, YoLinkState.ValSWITCH, YoLinkState.ValGARAGEDOOR, YoLinkState.ValMULTIOUTLET,
				YoLinkState.ValSMARTREMOTER, YoLinkState.ValMANIPULATOR, YoLinkState.ValWATERMETERCTR, YoLinkState.ValSIREN);
		}

		/// <summary>
		/// These two types report their on state under the valve key instead of the state
		/// key.
		/// </summary>
		bool usesValveKey()
		{
			return YoLinkDevice.isValue(State.Type, YoLinkState.ValSMARTREMOTER, YoLinkState.ValWATERMETERCTR);
		}
		#endregion	-=*=-

		#region instance methods	-=*=-
		public void update()
		{
			onConsole?.Invoke($"YoLinkRelay.update: {ID}");
			try
			{
				YoLinkDevice.available(this, Owner, State);
				// With a channel, the value is that channel's entry in the state list, or null
				// when the list is shorter; a null value leaves isOn and state unchanged.
				var sv = Channel >= 0						// device has multiple switching channels
					? State.getList(YoLinkState.kStateValue) is var l && Channel < l.Count ? l[Channel] : null
					: usesValveKey()
						? State.getString(YoLinkState.kValve)
						: State.getString(YoLinkState.kStateValue);
				if (sv == null)
					return;
				// Sirens count as on while in alarm, and every other type while its value is on.
				// On maps to Extending and off to Retracting.
				isOn = isSiren
					? YoLinkDevice.isValue(sv, YoLinkState.ValALARM)
					: YoLinkDevice.isValue(sv, YoLinkState.ValVALUE_ON);
				state = isOn ? SOLNOTECMoveState.Extending : SOLNOTECMoveState.Retracting;
			}
			catch (Exception ex)
			{
				onException?.Invoke($"YoLinkRelay.update: {ID}", ex);
			}
		}

		void setClose(bool b)
		{
			onConsole?.Invoke($"YoLinkRelay.setClose: {ID} - b={b}");
			JObject JSON;
			// The checks run in order (siren, then valve-keyed types, then channels), and the
			// first match decides the payload. A channelled outlet addresses its output with the
			// bit mask 1 << Channel, so channel 2 sends 4.
			if (isSiren)                                        // siren has a different YoLink API
				JSON = new JObject() { [YoLinkState.kStateValue] = new JObject() { [YoLinkState.kAlarm] = b } };

			else if (usesValveKey())
                JSON = new JObject() { [YoLinkState.kValve] = b ? YoLinkState.ValVALUE_ON : YoLinkState.ValVALUE_OFF };
			else if (Channel >= 0)								// -- device has multiple switching channels
                JSON = new JObject() { [YoLinkState.kChannels] = 1 << Channel, [YoLinkState.kStateValue] = b ? YoLinkState.ValVALUE_ON : YoLinkState.ValVALUE_OFF };
			else
                JSON = new JObject() { [YoLinkState.kStateValue] = b ? YoLinkState.ValVALUE_ON : YoLinkState.ValVALUE_OFF };
			Owner.command(this, Method.SetState, JSON);
		}

		/// <summary>
		/// Close the relay, that is turn the output on.
		/// </summary>
		public override void setClose()						// set to turn the switch on
		{
			onConsole?.Invoke($"YoLinkRelay.setClose: {ID}");
			setClose(true);
		}

		/// <summary>
		/// Opening the relay turns the output off.
		/// </summary>
		public override void setOpen()						// set to turn the switch off
		{
			onConsole?.Invoke($"YoLinkRelay.setOpen: {ID}");
			setClose(false);
		}
		#endregion
	}
}
