/*
 * Named settings kept with the driver assembly: a JSON object in the file <name>.json in the
 * assembly's folder. getParameter gives a setting's text (a JSON string or number), or the default
 * when the file or the setting is missing.
 */
namespace SOLNOTEC.Support
{
	using System.IO;
	using System.Reflection;
	using Newtonsoft.Json.Linq;

	// FillIns - settings that fill in values the driver would otherwise take as built in
	public class FillIns
	{
		private readonly JObject _values;

		#region Settings

		// FillIns - read <name>.json beside the assembly, if it is there
		public FillIns(Assembly assembly, string name)
		{
			string path = Path.Combine( Path.GetDirectoryName( assembly.Location ), name + ".json" );

			_values = File.Exists( path ) ? JObject.Parse( File.ReadAllText( path ) ) : new JObject();
		}

		// getParameter - a setting's text, or defaultValue when it is missing
		public string getParameter(string parameter, string defaultValue)
		{
			JToken value = _values[parameter];

			return value == null || value.Type == JTokenType.Null ? defaultValue : (string)value;
		}

		#endregion
	}
}
