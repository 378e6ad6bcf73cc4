/*
 * Stand-in for the host's driver entity model (Crestron.DeviceDrivers.EntityModel): the arguments
 * the host hands a driver it creates, and the value of one field of a setup form.
 */
namespace Crestron.DeviceDrivers.EntityModel
{
	// DriverControllerCreationArgs - what the host tells a driver it creates
	public class DriverControllerCreationArgs
	{
		// Id - the host's identity for the driver instance
		public string Id { get; set; } = "platform";
	}
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
	// DriverEntityValue - one value of the setup form: text, a yes or no, or a number
	public struct DriverEntityValue
	{
		public DriverEntityValue(object value) { Value = value; }

		public object Value { get; }

		public override string ToString() => Value?.ToString() ?? string.Empty;
	}
}
