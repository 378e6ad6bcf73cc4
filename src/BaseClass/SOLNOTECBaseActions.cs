/*
 * The base of a link to a family of devices: where it is, whether it is linked and online, and
 * the callbacks through which it reports devices, changes, the end of a device list and errors.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	// SOLNOTECBaseActions - one link to the devices of a service
	public class SOLNOTECBaseActions : IDisposable
	{
		// isCentigrade - temperatures are in Celsius
		public bool isCentigrade;

		// Address - where the service is
		public string Address = string.Empty;

		// isLinked - a session with the service is up
		public bool isLinked;

		// isOnline - the service's reports reach the link
		public virtual bool isOnline => isLinked;

		public Action<string> onConsole;
		public Action<string, Exception> onException;

		// onError - a message for the installer
		public Action<string> onError;

		// onInvalidIP - the service could not be reached
		public Action onInvalidIP;

		// onInvalidToken - the service refused the credentials
		public Action onInvalidToken;

		// onAdd - a device was found; onUpdate - a device changed; onEnd - the device list ended
		public Action<SOLNOTECBaseDevice> onAdd;
		public Action<SOLNOTECBaseDevice> onUpdate;
		public Action onEnd;

		// Dispose - the link is over
		public virtual void Dispose()
		{
			onConsole?.Invoke( "[SOLNOTECBaseActions] -- Dispose" );
		}
	}
}
