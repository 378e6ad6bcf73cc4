/*
 * The jobs of the YoLink link, run against the cloud and local hub stand-in started in-process on
 * free ports: linking through the cloud and through a hub, credentials and unreachable servers,
 * the commands of each device kind, reports pushed over MQTT and Dispose; then the rules they rest
 * on: a token the server no longer knows is refreshed and the call retried, and a second Link keeps
 * the objects of the first without announcing them again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;
using YoLinkCloud;
using static Until;

public class YoLinkLinkTests : IDisposable
{
	#region Helpers

	const string uaid = "ua_stub_client", key = "sec_stub_secret";
	readonly JObject cfg = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices.json")));
	// events - "add <id>", "end", "token", "ip", "error <text>", "exception <where>" in the order raised
	readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>(), trace = new ConcurrentQueue<string>();
	YoLinkCloudServer server;
	SOLNOTECYoLink yl;
	int updates;

	// client - a link set up as Platform does, pointed at the stand-in (or at url)
	void client(string url = null)
	{
		// With no server started, mqttPort is 0, and only the cloud URL points at the unreachable
		// address.
		yl = new SOLNOTECYoLink { cloudUrl = url ?? server.BaseUrl, mqttHost = "127.0.0.1", mqttPort = server?.MqttPort ?? 0 };
		yl.onAdd = d => events.Enqueue("add " + d.ID);
		yl.onEnd = () => events.Enqueue("end");
		yl.onUpdate = d => Interlocked.Increment(ref updates);
		yl.onInvalidToken = () => events.Enqueue("token");
		yl.onInvalidIP = () => events.Enqueue("ip");
		yl.onError = e => events.Enqueue("error " + e);
		yl.onException = (where, e) => events.Enqueue("exception " + where);
		yl.setConsole(trace.Enqueue);
	}

	bool start(bool hub = false)
	{
		server = new YoLinkCloudServer(cfg, hub);
		server.Start();
		client();
		// The hub form also passes the address and the net id.
		return hub ? yl.Link(uaid, key, "127.0.0.1:" + server.HttpPort, "net-0001") : yl.Link(uaid, key);
	}

	public void Dispose()
	{
		yl?.Dispose();
		server?.Dispose();
	}

	/// <summary>
	/// Devices is keyed by object id, so a relay of the three-channel switch is found as switch1+n.
	/// </summary>
	T dev<T>(string id) => (T) yl.Devices[id];

	JObject entry(string id) => cfg["devices"].OfType<JObject>().First(d => (string) d["deviceId"] == id);

	// at - what the stand-in holds for a device
	JToken at(string id, string name) => entry(id)["state"][name];

	/// <summary>
	/// Sends one command, then waits until done holds, using the condition text as the failure
	/// message.
	/// </summary>
	static void run(Action command, Func<bool> done, [CallerArgumentExpression("done")] string what = null)
	{
		command();
		wait(done, what);
	}

	// linked - one onAdd per object (the three-channel switch gives three relays), then one onEnd
	void linked()
	{
		// Keeps only add and end events and drops token, ip, error and exception events.
		List<string> seen = events.Where(e => e.StartsWith("add ") || e == "end").ToList();
		// 22 is 21 object adds plus one end.
		Assert.Equal(22, seen.Count);
		Assert.Equal(seen.Count, seen.Distinct().Count());
		Assert.Equal("end", seen.Last());
		// The switch's objects are compared by sorted id, so the order of the adds does not
		// matter.
		Assert.Equal(new[] { "switch1+0", "switch1+1", "switch1+2" }, yl.Devices.Keys.Where(k => k.StartsWith("switch1")).OrderBy(k => k));
		Assert.True(yl.isOnline);
	}

	/// <summary>
	/// Opens a listener on a free loopback port and closes it again, which leaves a URL on which
	/// nothing is listening.
	/// </summary>
	static string deadUrl()
	{
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint) probe.LocalEndpoint).Port;
		probe.Stop();
		return $"http://127.0.0.1:{port}/";
	}
	#endregion

	#region Jobs

	[Fact]
	public void CloudLinkAnnouncesEveryObjectAndHearsTheHomeTopic()
	{
		Assert.True(start());
		Assert.Equal("home-0001", yl.HomeId);
		linked();
		push(server, "door1", "{state:'open'}", () => dev<YoLinkReadings>("door1").isOn);
	}

	[Fact]
	public void HubLinkAnnouncesEveryObjectAndHearsTheSubnetTopic()
	{
		Assert.True(start(hub: true));
		Assert.True(yl.isLocal);
		linked();
		push(server, "motion1", "{state:'alert'}", () => dev<YoLinkReadings>("motion1").isOn);
	}

	[Fact]
	public void RejectedCredentialsGiveFalseAndInvalidToken()
	{
		server = new YoLinkCloudServer(cfg);
		server.Start();
		client();
		Assert.True(yl.checkLogin(uaid, key));
		Assert.False(yl.checkLogin(uaid, "wrong"));
		// A refused Link leaves Devices empty and raises onInvalidToken.
		Assert.False(yl.Link(uaid, "wrong"));
		wait(() => events.Contains("token"));
		Assert.Empty(yl.Devices);
	}

	[Fact]
	public void UnreachableServerGivesNullAndInvalidIPOrAWait()
	{
		client(deadUrl());
		// An empty secret gives false, while a real secret to an unreachable server gives null.
		Assert.False(yl.checkLogin(uaid, ""));
		Assert.Null(yl.checkLogin(uaid, key));
		// A failed Link raises ip once, plus error events, which the filter on this line leaves
		// out.
		Assert.False(yl.Link(uaid, key));
		Assert.Equal(new[] { "ip" }, events.Where(e => !e.StartsWith("error")));
		// With waitForServer true, Link returns true even though the server is unreachable. It
		// reports "Link: waiting" as an error and raises no second ip.
		Assert.True(yl.Link(uaid, key, waitForServer: true));
		Assert.Single(events, "ip");
		Assert.Contains(events, e => e.StartsWith("error Link: waiting"));
		Assert.DoesNotContain(events, e => e.StartsWith("exception"));
	}

	[Fact]
	public void LightLockAndThermostatCommandsRoundTrip()
	{
		Assert.True(start());
		YoLinkLight light = dev<YoLinkLight>("light1");
		run(light.setOff, () => !light.isOn);
		Assert.Equal("closed", (string) at("light1", "state"));
		run(light.setOn, () => light.isOn);
		light.I = 0.3;
		run(light.setI, () => light.State.getDouble("brightness") == 30);
		Assert.Equal(30, (int) at("light1", "brightness"));
		foreach (string id in new[] { "lock1", "lock2" })
		{
			YoLinkLock door = dev<YoLinkLock>(id);
			run(door.setUnlock, () => door.isOn);
			run(door.setLock, () => !door.isOn);
		}
		Assert.Equal("locked", (string) at("lock1", "state"));
		// lock2 holds its state in a lock key, where lock1 holds a plain string.
		Assert.Equal("locked", (string) at("lock2", "state")["lock"]);
		YoLinkThermostat t = dev<YoLinkThermostat>("thermo1");
		run(() => t.sendModeCommand(ClimateMode.cool), () => t.currentMode == ClimateMode.cool);
		run(() => t.sendFanCommand(FanMode.on), () => t.currentFanMode == FanMode.on);
		run(() => t.setHeatTemp(19), () => t.State.getDouble("lowTemp") == 19);
		run(() => t.setCoolTemp(26), () => t.State.getDouble("highTemp") == 26);
		// With low 19 and high 26, an auto value of 23 keeps the band seven wide, giving 19.5 and
		// 26.5.
		run(() => t.setAutoTemp(23), () => t.State.getDouble("lowTemp") == 19.5 && t.State.getDouble("highTemp") == 26.5);
		Assert.Equal(23, t.auto.value);
	}

	[Fact]
	public void RelayPressAndOfflineCommandsRoundTrip()
	{
		entry("outlet2")["online"] = true;
		Assert.True(start());
		foreach (string id in new[] { "outlet1", "switch1+2", "garage1", "valve1", "meter1", "siren1" })
		{
			YoLinkRelay relay = dev<YoLinkRelay>(id);
			run(relay.setClose, () => relay.isOn);
		}
		// The commands above close only channel 2, so channel 0's state and channel 1's state keep
		// their values from devices.json.
		Assert.Equal(new[] { "closed", "open", "open" }, at("switch1", "state").Select(v => (string) v));
		Assert.Equal("alert", (string) at("siren1", "state"));
		dev<YoLinkButtons>("finger1").setPress(0, null);
		wait(() => trace.Any(l => l.Contains("\"code\":\"000000\"") && l.Contains("\"method\":\"Finger.StatusChange.local\"")));
		YoLinkRelay patio = dev<YoLinkRelay>("outlet2");
		Assert.True(patio.isAvailable);
		entry("outlet2")["online"] = false;
		run(patio.setClose, () => !patio.isAvailable);
	}

	[Fact]
	public void ReportsReachTheDevices()
	{
		Assert.True(start());
		ConcurrentQueue<int> pressed = new ConcurrentQueue<int>();
		dev<YoLinkButtons>("remote1").onPressed = (b, i) => pressed.Enqueue(i);
		push(server, "door1", "{state:'open'}", () => dev<YoLinkReadings>("door1").isOn);
		push(server, "motion1", "{state:'alert'}", () => dev<YoLinkReadings>("motion1").isOn);
		push(server, "leak1", "{state:'alert'}", () => dev<YoLinkReadings>("leak1").isOn);
		YoLinkReadings th = dev<YoLinkReadings>("th1");
		push(server, "th1", "{temperature:25.5,humidity:61,battery:2}", () => th.temperature == 25.5);
		// Humidity and battery arrive in the same report as temperature, so waiting for
		// temperature covers them too.
		Assert.Equal(61, th.humidity);
		// A battery value of 2 gives 50.
		Assert.Equal(50, th.batteryLevel);
		push(server, "remote1", "{event:{keyMask:2,type:'Press'}}", () => !pressed.IsEmpty);
		// keyMask 2 with Press gives index 1.
		Assert.Equal(1, pressed.First());
	}

	[Fact]
	public void DisposeEndsTheLink()
	{
		Assert.True(start());
		YoLinkReadings door = dev<YoLinkReadings>("door1");
		YoLinkLight light = dev<YoLinkLight>("light1");
		push(server, "door1", "{state:'open'}", () => door.isOn);
		yl.Dispose();
		// Dispose takes the link offline.
		Assert.False(yl.isOnline);
		int before = updates;
		trace.Clear();
		light.setOff();
		server.Report("door1", "Report", JObject.Parse("{state:'closed'}"));
		// Allows time for any late command or report to arrive, and then expects none to have been
		// handled.
		Thread.Sleep(600);
		Assert.True(door.isOn);
		Assert.Equal(before, updates);
		Assert.Equal("open", (string) at("light1", "state"));
		Assert.DoesNotContain(trace, l => l.StartsWith("mqttReceived") || l.StartsWith("sendToServer"));
	}
	#endregion

	#region Rules

	[Fact]
	public void UnknownTokenIsRefreshedAndTheCommandRetried()
	{
		Assert.True(start());
		int port = server.HttpPort;
		server.Dispose();
		// a new stand-in on the same port has never issued the link's token: it answers 401
		server = new YoLinkCloudServer(cfg, false, port);
		server.Start();
		YoLinkLight light = dev<YoLinkLight>("light1");
		run(light.setOff, () => !light.isOn);
		Assert.Equal("closed", (string) at("light1", "state"));
		// The refresh and retry happen without raising onInvalidToken.
		Assert.DoesNotContain("token", events);
	}

	[Fact]
	public void SecondLinkKeepsTheObjectsWithoutNewAdds()
	{
		Assert.True(start());
		YoLinkLight light = dev<YoLinkLight>("light1");
		int count = events.Count;
		// Linking again with the same credentials adds no objects and raises no end event.
		Assert.True(yl.Link(uaid, key));
		Assert.DoesNotContain(events.Skip(count), e => e.StartsWith("add ") || e == "end");
		// The second Link keeps the same object instance, which stays available and still takes
		// commands.
		Assert.Same(light, dev<YoLinkLight>("light1"));
		Assert.True(light.isAvailable);
		run(light.setOff, () => !light.isOn);
	}
	#endregion
}
