/*
 * A debug log: while started, each message given to Log is handed to displayMessage; while
 * stopped, messages are dropped.
 */
namespace SOLNOTEC.Support
{
	using System;

	// SOLNOTECLogger - passes log messages on while it runs
	public class SOLNOTECLogger
	{
		// displayMessage - shows one message of the log
		public Action<string> displayMessage;

		private volatile bool _started = false;

		#region Start / Stop

		// Start - pass messages on from now
		public void Start()
		{
			_started = true;
		}

		// Stop - drop messages from now
		public void Stop()
		{
			_started = false;
		}

		#endregion

		#region Log

		// Log - one message of the log
		public void Log(string message)
		{
			if (_started) { displayMessage?.Invoke( message ); }
		}

		#endregion
	}
}
