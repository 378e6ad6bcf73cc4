/*
 * The jobs of the platform driver, with the host's part played in-process as stubs/Host plays it:
 * the Platform is created, the setup form applied through its configuration controller, the
 * paired extension devices read from the host's resources, given commands and watched through
 * their properties, against the cloud and local hub stand-in started on free ports (the hub's MQTT
 * on its fixed port). A cloud run writes the driver's settings (YoLinkControls.json) beside
 * YoLinkDriver.dll, as a run does, and deletes them at the end. Then the rule that only the
 * discovery step links on a revalidation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json.Linq;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.YoLink.Platform;
using Xunit;
using YoLinkCloud;
using static Until;
using Act = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

public class PlatformTests : IDisposable
{
	#region Helpers

	const string uaid = "ua_stub_client", key = "sec_stub_secret", net = "net-0001";
	readonly JObject cfg = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices.json")));
	readonly string fills = Path.Combine(Path.GetDirectoryName(typeof(Platform).Assembly.Location), "YoLinkControls.json");
	readonly DriverImplementationResources resources = new DriverImplementationResources();
	// trace - the platform's console, which it hands to its YoLink link
	readonly ConcurrentQueue<string> trace = new ConcurrentQueue<string>();
	YoLinkCloudServer server;
	Platform platform;

	// start - the stand-in, the settings pointing a cloud run at it (none for a hub), and the platform
	void start(bool hub = false)
	{
		server = new YoLinkCloudServer(cfg, hub);
		server.Start();
		File.Delete(fills);
		if (!hub) File.WriteAllText(fills, new JObject { ["AccessAPIURI"] = server.BaseUrl, ["mqttHost"] = "127.0.0.1", ["mqttPort"] = server.MqttPort }.ToString());
		platform = new Platform(new DriverControllerCreationArgs(), resources);
		platform.onConsole = trace.Enqueue;
	}

	// apply - the installer's values for the form, applied as the host does; the errors that come back
	ConfigurationItemErrors apply(string id, string secret, bool local = false, string hub = "", string netId = "", Act action = Act.Apply, string step = "discovery")
	{
		var values = new Dictionary<string, DriverEntityValue?>
		{
			["uaid"] = new DriverEntityValue(id), ["secretKey"] = new DriverEntityValue(secret), ["localHub"] = new DriverEntityValue(local),
			["hubAddress"] = new DriverEntityValue(hub), ["netId"] = new DriverEntityValue(netId),
		};
		return platform.ConfigurationController.ApplyConfigurationItems(action, step, values);
	}

	// fields - the fields an apply marked, all with one message
	static string fields(ConfigurationItemErrors errors)
	{
		Assert.Single(errors.Values.Distinct());
		return string.Join(",", errors.Keys.OrderBy(k => k));
	}

	public void Dispose()
	{
		platform?.Dispose();
		server?.Dispose();
		File.Delete(fills);
	}

	ExtensionDevice ext(string id) => resources.PairedDevices.First(d => d.Id == id);

	object prop(string id, string name) => ext(id).Properties.TryGetValue(name, out object v) ? v : null;

	// run - a user's command to a paired device, until its property shows want
	void run(string id, string command, string argument, string name, object want)
	{
		Assert.True(ext(id).ExecuteCommand(command, argument), $"{id} refused {command}");
		wait(() => Equals(prop(id, name), want), $"{id} {command} {argument}: {name} = {want}");
	}

	// push - report on the stand-in until the device's property shows want
	void push(string id, string data, string name, object want) =>
		Until.push(server, id, data, () => Equals(prop(id, name), want), $"{id} {data}: {name} = {want}");

	// paired - one extension per device object, each of its kind, showing the device's state
	void paired()
	{
		List<ExtensionDevice> all = resources.PairedDevices;
		Assert.Equal(21, all.Select(d => d.Id).Distinct().Count());
		Assert.Equal("BinarySensor 2, ButtonList 2, Light 1, Lock 2, Sensor 4, Switch 7, Thermostat 1, Valve 2",
			string.Join(", ", all.GroupBy(d => (string) d.Properties["category"]).OrderBy(g => g.Key).Select(g => g.Key + " " + g.Count())));
		Assert.IsType<CPLLCSDKPairedLight>(ext("light1"));
		Assert.IsType<CPLLCSDKPairedHVAC>(ext("thermo1"));
		Assert.IsType<CPLLCSDKPairedBinarySensor>(ext("smoke1"));
		Assert.IsType<CPLLCSDKPairedSwitch>(ext("valve1"));
		Assert.Equal("Valve", prop("meter1", "category"));
		Assert.Equal("Switch", prop("switch1+2", "category"));
		Assert.Equal("BTN 1|BTN 2|BTN 3|BTN 4|LED 1|LED 2|LED 3|LED 4", prop("remote1", "buttons"));
		Assert.Equal(50, prop("light1", "level"));
		Assert.Equal(false, prop("valve1", "open"));
		Assert.Equal(true, prop("switch1+1", "on"));
	}
	#endregion

	#region Jobs

	[Fact]
	public void CloudSetupPairsEachDeviceObjectByKind()
	{
		start();
		Assert.Null(apply(uaid, key));
		paired();
	}

	[Fact]
	public void LocalHubSetupLinksThroughTheHubAndPairs()
	{
		start(hub: true);
		Assert.Null(apply(uaid, key, true, "127.0.0.1:" + server.HttpPort, net));
		paired();
	}

	[Fact]
	public void FormErrorsMarkTheirFieldAndTheSameValuesDoNotLinkAgain()
	{
		start();
		ConfigurationItemErrors empty = apply("", key), refused = apply(uaid, "wrong");
		Assert.Equal("uaid", fields(empty));
		Assert.Equal(empty, apply(uaid, " "));
		Assert.Equal("hubAddress", fields(apply(uaid, key, true, " ", net)));
		Assert.Equal("netId", fields(apply(uaid, key, true, "127.0.0.1:" + server.HttpPort, "")));
		Assert.Equal("secretKey,uaid", fields(refused));
		Assert.NotEqual(empty["uaid"], refused["uaid"]);
		Assert.Empty(resources.PairedDevices);
		Assert.Null(apply(uaid, key));
		Assert.Equal(21, resources.PairedDevices.Count);
		int seen = trace.Count;
		Assert.Null(apply(uaid, key));
		Assert.DoesNotContain(trace.Skip(seen), l => l.StartsWith("checkLogin") || l.StartsWith("Link:"));
		Assert.Equal(21, resources.PairedDevices.Count);
	}

	[Fact]
	public void HostCommandsReachTheCloudAndComeBackAsState()
	{
		start();
		Assert.Null(apply(uaid, key));
		run("light1", "off", null, "on", false);
		run("light1", "on", null, "on", true);
		run("light1", "level", "30", "level", 30);
		Assert.Equal(30, (int) cfg["devices"][0]["state"]["brightness"]);
		run("lock1", "unlock", null, "locked", false);
		run("lock1", "lock", null, "locked", true);
		run("thermo1", "mode", "Cool", "mode", "Cool");
		run("thermo1", "fan", "On", "fan", "On");
		run("thermo1", "heat", "19", "heat", 19.0);
		foreach ((string id, string on, string off, string name) in new[] { ("outlet1", "on", "off", "on"), ("valve1", "open", "close", "open"), ("siren1", "on", "off", "on"), ("switch1+2", "on", "off", "on") })
		{
			run(id, on, null, name, true);
			run(id, off, null, name, false);
		}
		run("finger1", "press", "0", "active", "Press A");
		wait(() => trace.Any(l => l.Contains("\"method\":\"Finger.StatusChange.local\"") && l.Contains("\"code\":\"000000\"")), "the stand-in's answer to the press");
	}

	[Fact]
	public void CloudReportsShowInTheHost()
	{
		start();
		Assert.Null(apply(uaid, key));
		push("th1", "{temperature:25.5}", "temperature", 25.5);
		push("smoke1", "{smokeAlarm:true}", "on", true);
		push("remote1", "{event:{keyMask:2,type:'Press'}}", "active", "BTN 2");
	}

	[Fact]
	public void QuitDisposesTheExtensionsAndEndsTheLink()
	{
		start();
		Assert.Null(apply(uaid, key));
		push("th1", "{temperature:25.5}", "temperature", 25.5);
		List<ExtensionDevice> all = resources.PairedDevices;
		platform.Dispose();
		platform = null;
		int changes = 0, seen = trace.Count;
		all.ForEach(d => d.PropertiesChanged += _ => Interlocked.Increment(ref changes));
		Assert.False(ext("light1").ExecuteCommand("off", null));
		Assert.False(ext("lock1").ExecuteCommand("unlock", null));
		server.Report("th1", "Report", JObject.Parse("{temperature:18}"));
		Thread.Sleep(500);
		Assert.Equal(0, changes);
		Assert.Equal(25.5, prop("th1", "temperature"));
		Assert.DoesNotContain(trace.Skip(seen), l => l.StartsWith("mqttReceived") || l.StartsWith("sendToServer"));
		Assert.Equal("open", (string) cfg["devices"][0]["state"]["state"]);
		Assert.Equal("locked", (string) cfg["devices"][1]["state"]["state"]);
	}
	#endregion

	#region Rules

	[Fact]
	public void OnlyTheDiscoveryStepLinksOnARevalidate()
	{
		start();
		Assert.Null(apply(uaid, key, action: Act.Revalidate, step: "optArea"));
		Assert.Null(apply(uaid, key, action: Act.Revalidate, step: "other"));
		Assert.Empty(resources.PairedDevices);
		Assert.Null(apply(uaid, key, action: Act.Revalidate));
		Assert.Equal(21, resources.PairedDevices.Count);
	}
	#endregion
}
