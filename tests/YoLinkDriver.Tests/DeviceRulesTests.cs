/*
 * The rules the YoLink link rests on, without a server: how YoLinkState reads descriptions and
 * lays reports over its properties, and how SOLNOTECYoLink.create and each device class's update
 * turn a state into device objects and their values.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

/// <summary>
/// Tests the device rules offline, with no server involved. The state helper builds a YoLinkState
/// from a one-device description. When a report is given, it is laid over that state with take. The
/// create helper passes the result to SOLNOTECYoLink.create, which returns the device objects built
/// for it. Each test then checks the parsed properties, the typed getters, or the values a device
/// class reads in its update. Some tests change the state with take after creation, so they call
/// update again to refresh the device's values.
/// </summary>
public class DeviceRulesTests
{
	/// <summary>
	/// Every state made here has id d1, name Den and token t1, so tests can compare derived ids and
	/// names against these values.
	/// </summary>
	static YoLinkState state(string type, string report = null)
	{
		YoLinkState s = YoLinkState.parse(JObject.Parse($"{{deviceId:'d1',name:'Den',type:'{type}',token:'t1'}}"));
		// A null report leaves the state as parsed, and the ParseNeedsIdAndType test shows that
		// hasState is then false.
		if (report != null) s.take(JObject.Parse(report));
		return s;
	}

	/// <summary>
	/// Each call uses a fresh SOLNOTECYoLink, so no device objects carry over from one call to the
	/// next.
	/// </summary>
	static List<IYoLinkDevice> create(string type, string report) => new SOLNOTECYoLink().create(state(type, report));

	[Fact]
	public void ParseNeedsIdAndType()
	{
		Assert.Null(YoLinkState.parse(null));
		Assert.Null(YoLinkState.parse(JObject.Parse("{deviceId:'a',name:'x'}")));
		// A numeric deviceId is expected to read back as the string "7", and a null parentDeviceId
		// is expected to read back as an empty ParentId.
		YoLinkState s = YoLinkState.parse(JObject.Parse("{deviceId:7,type:'Dimmer',token:'tk',parentDeviceId:null}"));
		Assert.Equal("7", s.Id);
		Assert.Equal("tk", s.Token);
		Assert.Equal("", s.ParentId);
		Assert.False(s.hasState);
	}

	[Fact]
	public void TakeLaysReportsOverAndFlattensState()
	{
		YoLinkState s = state("THSensor", "{state:{temperature:21.5,humidity:40},battery:4}");
		// This second report changes only humidity inside state and sends isOnline as a string.
		// Temperature from the first report must survive, and the string '41' must read back as
		// the number 41.
		s.take(JObject.Parse("{state:{humidity:'41'},isOnline:'no'}"));
		Assert.True(s.hasState);
		Assert.Equal(21.5, s.getDouble("temperature"));
		Assert.Equal(41, s.getDouble("humidity"));
		Assert.True(s.Online);
		// The string 'no' does not turn Online off and is not kept as a property, while the
		// boolean false on the next take does turn it off.
		Assert.Null(s.find("isOnline"));
		s.take(JObject.Parse("{isOnline:false}"));
		Assert.False(s.Online);
	}

	[Fact]
	public void GettersReadOnlyWhatFits()
	{
		// Each key holds a value of a different JSON kind, so each getter can be checked on values
		// it must refuse.
		YoLinkState s = state("Dimmer", "{a:'21,5',b:'1',c:'TRUE',d:2,e:{x:1},f:[1,'y'],g:null}");
		// The comma decimal '21,5' is not accepted as a number.
		Assert.Null(s.getDouble("a"));
		Assert.True(s.getBool("b"));
		Assert.True(s.getBool("c"));
		// The strings '1' and 'TRUE' count as booleans, but the number 2 does not.
		Assert.Null(s.getBool("d"));
		Assert.Null(s.getString("e"));
		Assert.Equal(new[] { "1", "y" }, s.getList("f"));
		Assert.Empty(s.getList("e"));
		Assert.Null(s.getString("g"));
	}

	[Fact]
	public void TakeFromKeepsOwnTokenWhenOtherHasNone()
	{
		YoLinkState mine = state("Dimmer", "{state:'open',brightness:10}");
		YoLinkState other = YoLinkState.parse(JObject.Parse("{deviceId:'d1',name:'Hall',type:'Dimmer'}"));
		other.take(JObject.Parse("{brightness:20}"));
		// The other state has no token, so mine keeps t1. It takes the other's name and
		// brightness, and its own state key stays as it was.
		mine.takeFrom(other);
		Assert.Equal("t1", mine.Token);
		Assert.Equal("Hall", mine.Name);
		Assert.Equal("open", mine.getString("state"));
		Assert.Equal(20, mine.getDouble("brightness"));
	}

	[Fact]
	public void CreatePicksTheClassByType()
	{
		// A six-entry state array gives only five relays, whose ids are the device id plus "+" and
		// the index 0 to 4.
		List<IYoLinkDevice> relays = create("Switch", "{state:['open','closed','open','closed','open','open']}");
		Assert.Equal(5, relays.Count);
		Assert.Equal(new[] { "d1+0", "d1+1", "d1+2", "d1+3", "d1+4" }, relays.Select(r => r.Device.ID));
		// The relay at index 2 is named after the device with the index in brackets.
		Assert.Equal("Den (2)", relays[2].Device.Name);
		Assert.Equal(new[] { true, false, true }, relays.Take(3).Select(r => ((YoLinkRelay)r).isOn));
		// A plain string state on a Switch gives no relays at all.
		Assert.Empty(create("Switch", "{state:'open'}"));
		Assert.IsType<YoLinkReadings>(create("DoorSensor", "{}").Single());
		Assert.IsType<YoLinkSensor>(create("COSmokeSensor", "{}").Single());
		Assert.IsType<YoLinkLight>(create("Dimmer", "{}").Single());
		Assert.IsType<YoLinkLock>(create("LockV2", "{}").Single());
		Assert.IsType<YoLinkThermostat>(create("Thermostat", "{}").Single());
		Assert.IsType<YoLinkButtons>(create("Finger", "{}").Single());
		// A Hub type gives no device object.
		Assert.Empty(create("Hub", "{}"));
	}

	[Fact]
	public void RelaysReadTheirOwnKeys()
	{
		YoLinkRelay siren = (YoLinkRelay)create("Siren", "{state:'alert'}").Single();
		Assert.True(siren.isOn);
		Assert.True(siren.isSiren);
		// A WaterMeterController reads its valve key inside state. An open valve counts as on and
		// shows the move state Extending.
		YoLinkRelay meter = (YoLinkRelay)create("WaterMeterController", "{state:{valve:'open'}}").Single();
		Assert.True(meter.isOn);
		Assert.True(meter.isValve);
		Assert.Equal(SOLNOTECMoveState.Extending, meter.state);
		Assert.Equal(SOLNOTECSwitchCat.Switch, siren.Category);
		YoLinkRelay outlet = (YoLinkRelay)create("MultiOutlet", "{state:'closed'}").Single();
		Assert.False(outlet.isOn);
		Assert.Equal(SOLNOTECSwitchCat.Toggle, outlet.Category);
	}

	[Fact]
	public void ReadingsScaleBatteryAndHumidity()
	{
		YoLinkReadings th = (YoLinkReadings)create("THSensorV2", "{state:{temperature:22.25,humidity:104.6},battery:3}").Single();
		Assert.Equal(YoLinkSensorKind.none, th.Kind);
		Assert.Equal(22.25, th.temperature);
		// A humidity of 104.6 is expected to be clamped to 100.
		Assert.Equal(100, th.humidity);
		// A battery value of 3 is expected to give 75, which is 25 for each step; 4 gives 100 and
		// 2 gives 50 elsewhere in these tests.
		Assert.Equal(75, th.batteryLevel);
		YoLinkReadings leak = (YoLinkReadings)create("LeakSensorV2", "{state:'alert'}").Single();
		Assert.True(leak.isOn);
		Assert.False(leak.hasTemperature);
		Assert.True(((YoLinkReadings)create("DoorSensor", "{state:'open'}").Single()).isOn);
	}

	[Fact]
	public void SensorFlagsTurnOnOnlyWhenOneIsSet()
	{
		// sosAlarm false with gasAlarm 1 still turns the sensor on, because any one set flag is
		// enough.
		YoLinkSensor smoke = (YoLinkSensor)create("COSmokeSensor", "{state:{sosAlarm:false,gasAlarm:1}}").Single();
		Assert.True(smoke.isOn);
		// After a take, update must be called before isOn reflects the cleared gasAlarm flag.
		smoke.State.take(JObject.Parse("{gasAlarm:false}"));
		smoke.update();
		Assert.False(smoke.isOn);
		YoLinkSensor power = (YoLinkSensor)create("PowerFailureAlarm", "{state:'alert',battery:4}").Single();
		Assert.True(power.isOn);
		// For a PowerFailureAlarm, the on state is labelled Open-circuit.
		Assert.Equal("Open-circuit", power.TextOn);
		Assert.Equal(100, power.batteryLevel);
	}

	[Fact]
	public void LockAndLightReadTheirState()
	{
		Assert.True(((YoLinkLock)create("LockV2", "{state:{lock:'unlocked'}}").Single()).isOn);
		Assert.False(((YoLinkLock)create("Lock", "{state:'locked'}").Single()).isOn);
		YoLinkLight light = (YoLinkLight)create("Dimmer", "{state:'open',brightness:40}").Single();
		Assert.Equal(0.4, light.I, 3);
		light.State.take(JObject.Parse("{state:'closed',brightness:0}"));
		light.update();
		Assert.False(light.isOn);
		Assert.Equal(0, light.I);
	}

	[Fact]
	public void ThermostatMapsModesAndKeepsTheAutoBand()
	{
		YoLinkThermostat t = (YoLinkThermostat)create("Thermostat", "{state:{mode:'off',fan:'on',lowTemp:20,highTemp:24,temperature:21}}").Single();
		Assert.False(t.isOn);
		Assert.Equal(ClimateMode.off, t.currentMode);
		Assert.Equal(FanMode.on, t.currentFanMode);
		// With lowTemp 20 and highTemp 24, the auto value is expected to be their midpoint, 22.
		Assert.Equal(22, t.auto.value);
		// An auto value of 23 keeps the band four wide and centred on it, which gives heat 21 and
		// cool 25.
		t.setAutoTemp(23);
		Assert.Equal(21, t.heat.value);
		Assert.Equal(25, t.cool.value);
		// For 35 the test expects cool 35 and heat 33, not the 33 to 37 that centring would give.
		t.setAutoTemp(35);
		Assert.Equal(33, t.heat.value);
		Assert.Equal(35, t.cool.value);
		// A heat setpoint of 2 is expected to be raised to 5.
		t.setHeatTemp(2);
		Assert.Equal(5, t.heat.value);
	}

	[Fact]
	public void RemotePressesFollowTheKeyMask()
	{
		YoLinkButtons remote = (YoLinkButtons)create("Remote", "{}").Single();
		List<int> pressed = new List<int>();
		remote.onPressed = (b, i) => pressed.Add(i);
		// keyMask 5 has bits 0 and 2 set, so a Press reports indexes 0 and 2.
		remote.pressed(JObject.Parse("{event:{keyMask:5,type:'Press'}}"));
		// The event may also arrive nested inside state, with keyMask as a string. Bit 1 with a
		// LongPress is expected as index 5, four past its Press index.
		remote.pressed(JObject.Parse("{state:{event:{keyMask:'2',type:'LongPress'}}}"));
		Assert.Equal(new[] { 0, 2, 5 }, pressed);
		Assert.Equal(8, remote.Names().Count);
		YoLinkButtons finger = (YoLinkButtons)create("Finger", "{}").Single();
		finger.onPressed = (b, i) => pressed.Add(i);
		// A Finger event with no type adds no press, so the count stays at 3.
		finger.pressed(JObject.Parse("{event:{keyMask:1}}"));
		Assert.Equal(3, pressed.Count);
		Assert.Equal(new[] { "Press A" }, finger.Names());
	}
}
