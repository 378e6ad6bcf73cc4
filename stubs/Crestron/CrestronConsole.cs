/*
 * Stand-in for the control system's console (Crestron.SimplSharp.CrestronConsole), which only a
 * Crestron processor has. PrintLine writes to standard output; SendControlSystemCommand answers
 * "Ver" with the text of the CRESTRON_VER_REPLY setting (an environment variable of the run), and
 * any other command, or Ver without that setting, with nothing.
 */
namespace Crestron.SimplSharp
{
	using System;

	public static class CrestronConsole
	{
		// VersionSetting - the environment variable that holds the answer to Ver
		public const string VersionSetting = "CRESTRON_VER_REPLY";

		// PrintLine - one line on the console
		public static void PrintLine(string message)
		{
			Console.WriteLine( message );
		}

		// SendControlSystemCommand - run a console command; true when it was answered
		public static bool SendControlSystemCommand(string command, ref string reply)
		{
			reply = command == "Ver" ? Environment.GetEnvironmentVariable( VersionSetting ) ?? string.Empty : string.Empty;

			return reply != string.Empty;
		}
	}
}
