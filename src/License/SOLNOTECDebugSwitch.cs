/*
 * Decides whether debug logging is on for one driver module and tells a listener when that
 * changes. The switch is on when it was started on, when either of two flag files is set, or when
 * the optional outside check last answered yes. Every source funnels into isSet, which recomputes
 * the switch under a lock. Start reads the driver version, watches the files and polls the check
 * only if alsoOn was assigned beforehand. Dispose marks the switch so later callbacks return
 * early, then stops everything.
 */
namespace SOLNOTEC.License
{
	using System;
	using System.Reflection;
	using Crestron.SimplSharp;
	using SOLNOTEC.Support;

	// SOLNOTECDebugSwitch - the driver's debug switch, turned on at start, by
	//   one of two flag files, or by an outside check polled at intervals
	public class SOLNOTECDebugSwitch : IDisposable
	{
		// onChanged - the switch flipped
		public Action<bool> onChanged;

		// onException - a failure while watching the switch
		public Action<string, Exception> onException;

		// onConsole - progress messages of the debug switch itself
		public Action<string> onConsole;

		// alsoOn - an outside check on the switch, asked by the poll; null
		//   means only the flag files count
		public Func<bool> alsoOn;

		private Assembly _Assembly;
		private string _module;

		private bool _atStart;

		private SOLNOTECFileFlag _file;
		private SOLNOTECFileFlag _filePlugin;
		private SOLNOTECPolling _poll;

		/// <summary>
		/// The outside check's last answer, kept so poll acts only on changes.
		/// </summary>
		private bool _alsoState = false;
		private bool _disposed = false;

		private object _guard = new object();

		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			_Assembly = assembly;
			_module = module;
			_atStart = atStart;

			// A switch that is on from the start begins logging at once, before Start has run.
			isOn = atStart;

			if (isOn) { startDebug(); }
		}

		// Logger - the debug log
		public SOLNOTECLogger Logger { get; } = new SOLNOTECLogger();

		// isOn - whether the switch is on
		public bool isOn { get; private set; }

		// driverVersion - the driver assembly's version
		public string driverVersion { get; private set; } = "0.0.0.0";

		// Dispose - stop the poll, the flag files and the log
		public void Dispose()
		{
			onConsole?.Invoke( "[SOLNOTECDebugSwitch] -- Dispose" );

			// Set first, so a poll or file callback arriving during teardown returns early.
			_disposed = true;

			_poll?.Dispose();

			_file?.Dispose();
			_filePlugin?.Dispose();

			Logger?.Stop();
		}

		// Start - watch both flag files and, where there is an outside
		//   check, poll it
		public void Start()
		{
			// Module - the name of the driver's flag file
			string folder = _Assembly.GetName().Name;

			// Version - what the driver is, with a default when it is unknown
			driverVersion = SOLNOTECLicenseFiles.driverVersion( _Assembly );
			if( driverVersion == String.Empty ) { driverVersion = "0.0.0.0"; }

			onConsole?.Invoke( "[SOLNOTECDebugSwitch] -- Start - file " + folder );

			// Message - the switch was on from the start
			if( _atStart )
			{
				CrestronConsole.PrintLine( _module + " - " + driverVersion + " - debug line ready" );
			}

			// Files - both flag files
			_file = new SOLNOTECFileFlag( SOLNOTECLicenseFiles.debugFolder, folder );
			// The first file is named after the assembly and the second is shared; both report
			// through the same handlers.
			_filePlugin = new SOLNOTECFileFlag( SOLNOTECLicenseFiles.debugFolder, SOLNOTECLicenseFiles.debugPlugin );

			foreach (SOLNOTECFileFlag one in new[] { _file, _filePlugin })
			{
				one.onException = report;
				// This binds the one-argument isSet overload, which ignores its argument and
				// recomputes from every source.
				one.onChanged = isSet;

				one.Start();
			}

			// Poll - only where there is an outside check
			if (alsoOn == null) { return; }

			_poll = new SOLNOTECPolling() { lowPriority = false };

			_poll.onException = reportPoll;
			_poll.onTimedout = poll;

			_poll.Start( 30 );

			// Asked once now, so the outside check counts without waiting for the first interval.
			poll();
		}

		// poll - ask the outside check again
		private void poll()
		{
			if (_disposed) { return; }

			bool value = false;

			// A missing or failing check counts as off.
			try { value = alsoOn?.Invoke() ?? false; }
			catch (Exception e) { onException?.Invoke( "[SOLNOTECDebugSwitch] -- poll", e ); }

			// Nothing has changed - nothing to answer
			if (value == _alsoState) { return; }

			_alsoState = value;

			isSet();
		}

		// Log - write a diagnostic line into the debug log
		//   message - what to say
		public void Log(string message)
		{
			Logger.Log( message );
		}

		// isSet - work out the switch from everything that can turn it on
		private void isSet()
		{
			onConsole?.Invoke( "[SOLNOTECDebugSwitch] -- isSet" );

			if (_disposed) { return; }

			bool state;

			// Lock - only one path changes the switch at a time
			lock( _guard )
			{
				// State - on from the start, by the outside check, or by
				//   either flag file
				state = _atStart
					|| _alsoState
					|| (_file?.isSet ?? false)
					|| (_filePlugin?.isSet ?? false);

				// When _atStart is true the state is always on, so such a switch never turns off;
				// an unchanged state returns with no message and no event.
				if (state == isOn) { return; }

				// Message - the switch changed
				CrestronConsole.PrintLine( _module + " - " + driverVersion + " - switch is " + (state ? "on" : "off") );

				isOn = state;

				// Turning off does not stop the log; only Dispose stops it.
				if( state ) { startDebug(); }
			}

			// Toggle - the switch flipped
			onChanged?.Invoke( state );
		}

		// startDebug - start the log and show its messages on the console
		private void startDebug()
		{
			Logger.Start();

			// A display handler already set by a caller is kept; otherwise log messages go to the
			// console, prefixed with the module.
			if( Logger.displayMessage == null ) { Logger.displayMessage = display; }
		}
		#region State Functions

		// report - a flag file failed
		//   name - where it failed
		private void report(string name, Exception exception)
		{
			onException?.Invoke( name, exception );
		}


		// isSet - one of the two flag files has changed
		//   on - the switch by that file's own reading
		private void isSet(bool on)
		{
			// The file's own reading is not used, because isSet rereads both files.
			isSet();
		}


		// reportPoll - the poll failed
		//   name - where it failed
		private void reportPoll(string name, Exception exception)
		{
			onException?.Invoke( name, exception );
		}


		// display - a message of the log, shown on the console
		//   message - the message
		private void display(string message)
		{
			CrestronConsole.PrintLine( _module + " - " + message );
		}
		#endregion
	}
}
