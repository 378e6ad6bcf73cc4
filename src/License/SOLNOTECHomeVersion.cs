/*
 * Reads the control system's firmware version through the console Ver command and keeps it, with
 * its major and minor numbers, for every caller. Both public methods take the same lock and call
 * read, which returns at once after a success and limits retries after failures.
 */
namespace SOLNOTEC.License
{
	using System;
	using System.Text.RegularExpressions;
	using Crestron.SimplSharp;

	// SOLNOTECHomeVersion - the OS version of the control system the driver is
	//   running on, read once and kept for every caller
	public static class SOLNOTECHomeVersion
	{
		// onConsole - traces of what is asked and answered
		public static Action<string> onConsole;

		// onException - a failed read
		public static Action<string, Exception> onException;

		private static readonly object _guard = new();
		private static string _version = string.Empty;

		private static int _major = 0;
		private static int _minor = 0;

		private static int _tries = 0;
		private static int _lasttry = 0;

		// version - the OS version, empty when it could not be read
		public static string version()
		{
			onConsole?.Invoke( "[SOLNOTECHomeVersion] -- version" );

			lock (_guard)
			{
				read();

				return _version;
			}
		}

		// atLeast - the system's version is at least a major.minor level
		//   unknown - the answer when the version could not be read
		public static bool atLeast(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke( $"[SOLNOTECHomeVersion] -- atLeast - {major}.{minor}" );

			lock (_guard)
			{
				read();

				// With version 1.2.3 read, atLeast(1, 2) is true and atLeast(1, 3) is false.
				if (_version == string.Empty) { return unknown; }

				return _major > major || ( _major == major && _minor >= minor );
			}
		}

		// read - the OS version, off the console
		//   Once read it is kept. After three tries, a further try is made
		//   only when a minute has passed since the last one.
		private static void read()
		{
			if (_version != string.Empty) { return; }
			// After three failed tries, at most one more try is made per 60000 ms of tick count.
			if (_tries >= 3 && Environment.TickCount - _lasttry < 60000) { return; }

			// Counted before the attempt, so a try that throws still counts.
			_tries++;
			_lasttry = Environment.TickCount;

			onConsole?.Invoke( $"[SOLNOTECHomeVersion] -- read - try {_tries}" );

			try
			{
				// Answer - asked of the control system's console
				string answered = string.Empty;

				bool sent = CrestronConsole.SendControlSystemCommand( "Ver", ref answered );

				Match match = parse( answered );

				onConsole?.Invoke( $"[SOLNOTECHomeVersion] -- read - sent {sent}, parsed {match.Success}" );

				// No match leaves _version empty, so a later call tries again.
				if (!match.Success) { return; }

				// Group 1 is the full dotted number, and groups 2 and 3 are its first two parts:
				// "Firmware Version 1.2.3" gives 1.2.3, major 1, minor 2.
				_major = int.Parse( match.Groups[2].Value );
				_minor = int.Parse( match.Groups[3].Value );

				// Set last, so the version is stored only once both numbers have parsed.
				_version = match.Groups[1].Value;
			}
			catch (Exception e)
			{
				onException?.Invoke( "[SOLNOTECHomeVersion] -- read", e );
			}
		}

		// parse - find the version in the console's answer
		//   b - the answer
		// Each title is tried in turn; the first match wins.
		private static Match parse(string b)
		{
			onConsole?.Invoke( "[SOLNOTECHomeVersion] -- parse" );

			Match version = Match.Empty;

			foreach (string title in new[] { "Firmware Version ", "VERSION[=,] " })
			{
				// The title is a pattern and must be followed by at least two dot-separated numbers.
				version = Regex.Match( b ?? string.Empty, title + @"((\d+)\.(\d+)(?:\.\d+)*)" );

				if (version.Success) { break; }
			}

			return version;
		}
	}
}
