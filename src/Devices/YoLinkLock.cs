/*
 * Presents a YoLink lock or locker as a lock device. update reads the lock state into isOn, where
 * true means unlocked, and mirrors it in the movement state. setLock and setUnlock, also reached
 * through setClose and setOpen, send a setState command whose payload shape depends on whether the
 * device is a locker.
 */
using System;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class YoLinkLock : SOLNOTECLockDevice, IYoLinkDevice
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
		public YoLinkLock(SOLNOTECYoLink owner, YoLinkState state)
		{
			// -- initialization of back reference to YoLink way early
			// Owner properties is used by update so we need this way early.
			Owner		= owner;
			State		= state;

			hasTransition	= false;
			// -- common call
			YoLinkDevice.establish(this, owner, state);
			// -- update YoLink device properties in device (based on YoLink state)
			update();
			// -- all properties are initialized as this stage
			isInitialized	= true;
		}
		#endregion	-=*=-

		#region instance properties	-=*=-
		/// <summary>
		/// Locker devices expect the lock value nested inside an object instead of as a plain state
		/// value.
		/// </summary>
		bool isLocker()
		{
			return YoLinkDevice.isValue(State.Type, YoLinkState.ValLOCKER);
		}

		public override string ToString()
		{
			return $"YoLinkLock(id={ID},name={Name},ison={isOn},available={isAvailable})";
		}

		public static bool isLock(YoLinkState s)
		{
			return YoLinkDevice.isValue(s.Type, YoLinkState.ValLOCK, YoLinkState.ValLOCKER);
		}
		#endregion

		#region instance methods	-=*=-
		/// <summary>
		/// Refresh availability and lock state from the YoLink state.
		/// </summary>
		public void update()
		{
			onConsole?.Invoke($"YoLinkLock.update: {ID}");
			try
			{
				YoLinkDevice.available(this, Owner, State);
				// The dedicated lock field takes precedence, and the plain state value is read
				// only when that field is absent. With neither field present, the previous lock
				// state is kept.
				var sv = (State.getString(YoLinkState.kLock)
					   ?? State.getString(YoLinkState.kStateValue));
				if (sv == null)
					return;
				isOn = YoLinkDevice.isValue(sv, YoLinkState.ValUNLOCKED);
				// Unlocked maps to Extending and locked to Retracting, matching setOpen, which
				// unlocks, and setClose, which locks.
				state = isOn ? SOLNOTECMoveState.Extending : SOLNOTECMoveState.Retracting;
			}
			catch (Exception ex)
			{
				onException?.Invoke($"YoLinkLock.update: {ID}", ex);
			}
		}

		void setLock(bool b)
		{
			onConsole?.Invoke($"YoLinkLock.setLock: {ID} - b={b}");
			var v = b ? YoLinkState.ValSETLOCK : YoLinkState.ValUNLOCK;
			// For a locker the payload is state: { lock: value }; for other locks the value goes
			// directly under the state key.
			var JSON = (isLocker()
				? new JObject() {[YoLinkState.kStateValue] = new JObject()
					{[YoLinkState.kLock] = v} }
				: new JObject() {[YoLinkState.kStateValue] = v});
			Owner.command(this, Method.SetState, JSON);
		}

		public override void setLock()
		{
			onConsole?.Invoke($"YoLinkLock.setLock: {ID}");
			setLock(true);
		}

		public override void setUnlock()
		{
			onConsole?.Invoke($"YoLinkLock.setUnlock: {ID}");
			setLock(false);
		}

		/// <summary>
		/// Closing a lock means locking it, so isOn reads false after the next update confirms it.
		/// </summary>
		public override void setClose()
		{
			setLock();
		}
		public override void setOpen()
		{
			setUnlock();
		}
		#endregion
	}
}
