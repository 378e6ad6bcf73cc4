/*
 * The platform's circuit: its name and kind. fillIn gives each item of a setup form that was
 * added without a label its label text: the framework's own items (added by addLM, addAsLights,
 * addNativeSensors, addTempScale) take theirs from the table below, any other takes its id.
 */
namespace SOLNOTEC.SDK.Platform
{
	using System.Collections.Generic;
	using Crestron.DeviceDrivers.SDK.EntityModel;

	// CPLLCIO - the platform's circuit and the label texts of the framework's form items
	public class CPLLCIO
	{
		#region constructors

		public CPLLCIO(string name, string type)
		{
			Name = name;
			this.type = type;
		}

		#endregion

		#region accessors

		public string Name { get; }

		public string type { get; }

		// labels - the label text of each of the framework's own form items, by id
		private static readonly Dictionary<string, string> labels = new Dictionary<string, string>()
		{
			{ CPLLCSDKDiscoveryOptions.serviceId, "Service" },
			{ CPLLCSDKDiscoveryOptions.asLightsId, "Show switches as lights" },
			{ CPLLCSDKDiscoveryOptions.nativeSensorsId, "Show sensors as the host's own sensors" },
			{ CPLLCSDKDiscoveryOptions.tempScaleId, "Temperatures in Celsius" },
		};

		#endregion

		#region methods

		// fillIn - give each item without a label its label text
		public static void fillIn(List<ConfigurationItem> items)
		{
			foreach (ConfigurationItem item in items)
			{
				if (!string.IsNullOrEmpty( item.Label )) { continue; }

				item.Label = labels.TryGetValue( item.Id, out string text ) ? text : item.Id;
			}
		}

		#endregion
	}
}
