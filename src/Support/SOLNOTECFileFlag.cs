/*
 * A flag held by the presence of one file: folder/name. Start checks the file at once and then
 * every half second; whenever it appears or goes, onChanged is told the new state. A missing
 * folder means the flag is not set. Dispose stops the checks; once it returns no further change
 * is reported.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.IO;
	using System.Threading;

	// SOLNOTECFileFlag - a flag that is set while its file exists
	public class SOLNOTECFileFlag : IDisposable
	{
		// onChanged - the file appeared (true) or went (false)
		public Action<bool> onChanged;

		// onException - a failure while checking the file or telling of a change
		public Action<string, Exception> onException;

		// Interval - milliseconds between two checks
		private const int Interval = 500;

		private readonly string _path;
		private bool _isSet = false;
		private Timer _timer;

		private readonly object _guard = new object();

		public SOLNOTECFileFlag(string folder, string name)
		{
			_path = Path.Combine( folder, name );
		}

		// isSet - whether the file existed at the last check
		public bool isSet
		{
			get => _isSet;
		}

		#region Start / Dispose

		// Start - check the file now and every Interval
		public void Start()
		{
			lock (_guard) { _timer = new Timer( check, null, 0, Interval ); }
		}

		// Dispose - stop the checks
		public void Dispose()
		{
			lock (_guard)
			{
				_timer?.Dispose();
				_timer = null;
			}
		}

		#endregion

		#region Check

		// check - look for the file and report a change; under the lock, so changes are told in
		//   order and none after Dispose
		private void check(object state)
		{
			try
			{
				lock (_guard)
				{
					bool now = File.Exists( _path );

					if (_timer == null || now == _isSet) { return; }

					_isSet = now;

					onChanged?.Invoke( now );
				}
			}
			catch (Exception e)
			{
				onException?.Invoke( "[SOLNOTECFileFlag] -- check", e );
			}
		}

		#endregion
	}
}
