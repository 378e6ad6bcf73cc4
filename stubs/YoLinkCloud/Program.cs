/*
 * Stand-in for the YoLink cloud and a YoLink local hub: a server that commands devices, which we
 * do not rebuild. A plain stand-in that lets the driver run. The console program:
 *   dotnet run --project stubs/YoLinkCloud -- <config.json> [--http PORT] [--mqtt PORT] [--hub]
 * Each line typed as "<deviceId> <event> <json data>" publishes a report; "quit" ends it.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace YoLinkCloud
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("usage: YoLinkCloud <config.json> [--http PORT] [--mqtt PORT] [--hub]");
				return 1;
			}
			int httpPort = 0, mqttPort = 0;
			bool hub = false;
			for (int i = 1; i < args.Length; i++)
			{
				if (args[i] == "--hub") hub = true;
				else if (args[i] == "--http" && i + 1 < args.Length) httpPort = int.Parse(args[++i]);
				else if (args[i] == "--mqtt" && i + 1 < args.Length) mqttPort = int.Parse(args[++i]);
			}
			using (var server = new YoLinkCloudServer(JObject.Parse(File.ReadAllText(args[0])), hub, httpPort, mqttPort))
			{
				server.Start();
				Console.WriteLine("type: <deviceId> <event> <json data>, or quit");
				string line;
				while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
				{
					string[] parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length == 0) continue;
					try { server.Report(parts[0], parts.Length > 1 ? parts[1] : "Report", parts.Length > 2 ? JObject.Parse(parts[2]) : new JObject()); }
					catch (Exception e) { Console.WriteLine("bad line: " + e.Message); }
				}
			}
			return 0;
		}
	}
}
