/*
 * Shared helpers that every YoLink device class uses to fill identity, availability and battery
 * level from a YoLink state.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public static class YoLinkDevice
	{
		public static void establish(SOLNOTECBaseDevice device, SOLNOTECYoLink owner, YoLinkState state)
		{
			device.ID			= state.Id;
			device.Name			= state.Name;						
			device.Address		= owner.Address;
			device.Manufacturer	= "YoLink";
			// An empty model falls back to the device type.
			device.Model		= (state.Model != string.Empty ? state.Model : state.Type);
			device.hasPolling	= false;
		}

		public static void available(SOLNOTECBaseDevice device, SOLNOTECYoLink owner, YoLinkState state)
		{
			device.isAvailable = owner.isOnline && state.Online;
		}

		public static long? battery(YoLinkState state)
		{
			var bv = state.getDouble(YoLinkState.kBatteryLevel);
			// The reported level is multiplied by 25, rounded and clamped to 0..100, so 3 gives 75
			// and 4 gives 100.
			return bv == null ? default(long?) : (long) Math.Max(0, Math.Min(100, Math.Round(bv.Value * 25)));
		}

		public static bool isValue(string value, params string[] values)
		{
			// The match is exact and case-sensitive; a null value never matches.
			return value != null
				&& values.Any(t => t == value);
		}

	}
}
