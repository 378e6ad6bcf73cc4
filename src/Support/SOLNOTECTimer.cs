/*
 * Runs an action after a number of seconds on a pool thread: once, or again every that many
 * seconds when repeat is set; startNow runs it first at once instead of after the wait. Dispose
 * cancels what has not run yet.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Threading;

	// SOLNOTECTimer - an action run after a delay
	public class SOLNOTECTimer : IDisposable
	{
		private readonly Timer _timer;

		#region Timer

		// SOLNOTECTimer - run action after seconds
		//   repeat - run it again every seconds
		//   startNow - run it first at once
		public SOLNOTECTimer(Action action, int seconds, bool repeat, bool startNow)
		{
			_timer = new Timer( _ => action(), null, startNow ? 0 : seconds * 1000, repeat ? seconds * 1000 : Timeout.Infinite );
		}

		// Dispose - cancel the runs to come
		public void Dispose()
		{
			_timer.Dispose();
		}

		#endregion
	}
}
