/*
 * Carries one command for a device: the device, the method name and its JSON parameters. ToString
 * joins them as id:method:compact JSON.
 */
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	public class YoLinkCommand
	{
		public IYoLinkDevice device		{ get; set; }
		public string method			{ get; set; }
		public JObject parameters		{ get; set; }

		public override string ToString()
		{
			return $@"{device?.DeviceId}:{method}:{parameters?.ToString(Newtonsoft.Json.Formatting.None)}";
		}
	}
}
