/*
 * Calls onTimedout every given number of seconds on a thread of its own, at below-normal priority
 * when lowPriority is set. A failure of onTimedout goes to onException and the polling goes on.
 * Dispose ends the polling.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Threading;

	// SOLNOTECPolling - a periodic call on its own thread
	public class SOLNOTECPolling : IDisposable
	{
		// lowPriority - poll at below-normal thread priority
		public bool lowPriority;

		// onTimedout - the call made every interval
		public Action onTimedout;

		// onException - a failure of onTimedout
		public Action<string, Exception> onException;

		private readonly ManualResetEvent _stop = new ManualResetEvent( false );

		#region Start / Dispose

		// Start - call onTimedout every seconds, first after one interval
		public void Start(int seconds)
		{
			Thread thread = new Thread( () => run( seconds * 1000 ) )
			{
				Name = "SOLNOTECPolling",
				IsBackground = true,
				Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
			};

			thread.Start();
		}

		// Dispose - end the polling
		public void Dispose()
		{
			_stop.Set();
		}

		#endregion

		#region Poll

		// run - wait an interval, then call, until Dispose
		private void run(int interval)
		{
			while (!_stop.WaitOne( interval ))
			{
				try { onTimedout?.Invoke(); }
				catch (Exception e) { onException?.Invoke( "[SOLNOTECPolling] -- run", e ); }
			}
		}

		#endregion
	}
}
