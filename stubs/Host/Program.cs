/*
 * Stand-in for Crestron Home, the host program that loads the platform driver, which only a
 * Crestron system has. It does the host's part and no more: it creates the driver's Platform,
 * passes the installer's setup values to its configuration controller and prints the form errors
 * that come back, lists the extension devices the platform pairs, passes a user's command to one
 * of them, prints their properties whenever they change, and disposes the platform on quit.
 *   dotnet run --project stubs/Host
 * Commands, one a line:
 *   cloud <uaid> <secret>                           set up for the YoLink cloud
 *   local <clientId> <secret> <hubAddress> <netId>  set up for a local hub
 *   (trailing words left out of either are fields left empty)
 *   list                                            the paired devices, numbered, with their properties
 *   <n> <command> [argument]                        a user's command to paired device n
 *   quit
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.YoLink.Platform;

namespace Host
{
	public static class Program
	{
		public static int Main()
		{
			DriverImplementationResources resources = new DriverImplementationResources();

			resources.DevicePaired += device =>
			{
				Console.WriteLine( "paired " + device.Id );
				device.PropertiesChanged += changed;
			};
			resources.DeviceUnpaired += device =>
			{
				Console.WriteLine( "unpaired " + device.Id );
				device.PropertiesChanged -= changed;
			};

			Platform platform = new Platform( new DriverControllerCreationArgs(), resources );
			List<ConfigurationItem> form = platform.ConfigurationController.Args.Definition.Items;

			// The form, as the installer sees it
			foreach (ConfigurationItem item in form) { Console.WriteLine( "form: " + item.Id + " (" + item.Type + ") " + item.Label ); }

			Console.WriteLine( "type: cloud <uaid> <secret> | local <clientId> <secret> <hubAddress> <netId> | list | <n> <command> [argument] | quit" );

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] word = line.Split( ' ', StringSplitOptions.RemoveEmptyEntries );

				if (word.Length == 0) { continue; }
				if (word[0] == "quit") { break; }

				// Trailing words left out are fields the installer left empty
				string field(int i) => i < word.Length ? word[i] : string.Empty;

				if (word[0] == "cloud" && word.Length <= 3) { apply( platform, form[0].StepId, field( 1 ), field( 2 ), false, string.Empty, string.Empty ); }
				else if (word[0] == "local" && word.Length <= 5) { apply( platform, form[0].StepId, field( 1 ), field( 2 ), true, field( 3 ), field( 4 ) ); }
				else if (word[0] == "list")
				{
					List<ExtensionDevice> paired = resources.PairedDevices;

					for (int n = 0; n < paired.Count; n++) { Console.WriteLine( n + " " + describe( paired[n] ) ); }
				}
				else if (int.TryParse( word[0], out int n ) && n >= 0 && n < resources.PairedDevices.Count && word.Length >= 2)
				{
					bool taken = resources.PairedDevices[n].ExecuteCommand( word[1], word.Length > 2 ? word[2] : null );

					Console.WriteLine( taken ? "taken" : "refused" );
				}
				else { Console.WriteLine( "not understood: " + line ); }
			}

			platform.Dispose();

			return 0;
		}

		// apply - the installer applies the setup form's discovery step
		private static void apply(Platform platform, string step, string uaid, string secret, bool local, string hub, string netId)
		{
			Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>()
			{
				{ "uaid", new DriverEntityValue( uaid ) },
				{ "secretKey", new DriverEntityValue( secret ) },
				{ "localHub", new DriverEntityValue( local ) },
				{ "hubAddress", new DriverEntityValue( hub ) },
				{ "netId", new DriverEntityValue( netId ) },
			};

			ConfigurationItemErrors errors = platform.ConfigurationController.ApplyConfigurationItems(
				DataDrivenConfigurationController.ApplyConfigurationAction.Apply, step, values );

			if (errors == null || errors.Count == 0) { Console.WriteLine( "applied" ); return; }

			foreach (KeyValuePair<string, string> one in errors) { Console.WriteLine( "form error: " + one.Key + ": " + one.Value ); }
		}

		private static void changed(ExtensionDevice device) => Console.WriteLine( "changed " + describe( device ) );

		// describe - a device's id, kind and properties
		private static string describe(ExtensionDevice device)
		{
			IEnumerable<string> properties = device.Properties.OrderBy( p => p.Key )
				.Select( p => p.Key + "=" + Convert.ToString( p.Value, CultureInfo.InvariantCulture ) );

			return device.Id + " " + device.GetType().Name + " " + string.Join( " ", properties );
		}
	}
}
