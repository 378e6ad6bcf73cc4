/*
 * Stand-in for the YoLink cloud and a YoLink local hub: a server that commands devices, which we
 * do not rebuild. A plain stand-in that lets the driver run. It keeps the devices and credentials of
 * a JSON configuration, answers the token and API calls the driver makes over HTTP, and runs an
 * MQTT broker that takes the driver's login and carries reports of state changes. It listens on
 * 127.0.0.1 only and prints every request it receives and what it answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YoLinkCloud
{
	/// <summary>
	/// Keeps the configuration as the only store of devices, credentials and state, with one lock
	/// shared by the HTTP pool threads and Report. Start brings up the MQTT broker, whose
	/// connection check goes through login, then the HTTP listener, whose background thread passes
	/// each request to serve on a pool thread. serve sends the token path to token, which records
	/// each new token with its expiry, and the API path to api, which checks the bearer token,
	/// reads or changes a device's stored state and, after a setState, publishes that state as
	/// Report does. Stop can run again, since it clears both fields.
	/// </summary>
	public class YoLinkCloudServer : IDisposable
	{
		#region Properties

		// the local hub's MQTT port, fixed in the driver
		public const int hubMqttPort = 18080;

		private readonly object gate = new object();
		private readonly JObject config;
		// access token -> the time it stops being valid
		private readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
		private HttpListener http;
		private MqttServer mqtt;

		// isHub - a local hub (client id and secret log in to MQTT) rather than the cloud
		public bool isHub { get; }
		public int HttpPort { get; }
		public int MqttPort { get; }
		public string BaseUrl => $"http://127.0.0.1:{HttpPort}/";
		// ReportTopic - where reports are published
		public string ReportTopic => isHub ? $"ylsubnet/{text("netId")}/report" : $"yl-home/{text("homeId")}/report";

		// config - as in devices.json; a port of 0 is picked free (MQTT: 18080 for a hub)
		public YoLinkCloudServer(JObject config, bool hub = false, int httpPort = 0, int mqttPort = 0)
		{
			this.config = config;
			isHub = hub;
			HttpPort = httpPort != 0 ? httpPort : freePort();
			MqttPort = mqttPort != 0 ? mqttPort : (hub ? hubMqttPort : freePort());
		}
		#endregion

		#region Start and stop

		public void Start()
		{
			var options = new MqttServerOptionsBuilder()
				.WithDefaultEndpoint()
				.WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
				.WithDefaultEndpointBoundIPV6Address(IPAddress.None)
				.WithDefaultEndpointPort(MqttPort)
				.Build();
			mqtt = new MqttServerFactory().CreateMqttServer(options);
			mqtt.ValidatingConnectionAsync += e =>
			{
				bool ok = login(e.UserName, e.Password);
				if (!ok) e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
				log($"MQTT login {e.UserName} -> {(ok ? "accepted" : "refused")}");
				return System.Threading.Tasks.Task.CompletedTask;
			};
			mqtt.StartAsync().GetAwaiter().GetResult();
			http = new HttpListener();
			http.Prefixes.Add(BaseUrl);
			http.Start();
			new Thread(listen) { IsBackground = true }.Start();
			log($"YoLink {(isHub ? "local hub" : "cloud")} stand-in: HTTP {BaseUrl}, MQTT 127.0.0.1:{MqttPort}, reports on {ReportTopic} (127.0.0.1 only)");
		}

		public void Stop()
		{
			try { http?.Close(); } catch (ObjectDisposedException) { }
			mqtt?.StopAsync().GetAwaiter().GetResult();
			mqtt?.Dispose();
			http = null;
			mqtt = null;
		}

		public void Dispose()
		{
			Stop();
		}

		private static int freePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}
		#endregion

		#region Reports

		// Report - lay data over a device's stored properties and publish it as "<Type>.<eventName>"
		public void Report(string deviceId, string eventName, JObject data)
		{
			JObject device;
			lock (gate)
			{
				device = find(deviceId);
				if (device == null) { log($"report {deviceId}: no such device"); return; }
				properties(device).Merge(data.DeepClone(), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
			}
			publish(device, text(device, "type") + "." + eventName, data);
		}

		private void publish(JObject device, string eventName, JObject data)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			var report = new JObject
			{
				["event"] = eventName, ["time"] = now, ["msgid"] = now.ToString(),
				["deviceId"] = text(device, "deviceId"), ["data"] = data,
			};
			string payload = report.ToString(Formatting.None);
			var message = new MqttApplicationMessageBuilder().WithTopic(ReportTopic).WithPayload(payload).Build();
			mqtt?.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = "yolink" }).GetAwaiter().GetResult();
			log($"MQTT {ReportTopic} <- {payload}");
		}
		#endregion

		#region HTTP

		private void listen()
		{
			HttpListener listener = http;
			while (listener != null && listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(_ => serve(context));
			}
		}

		private void serve(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath.Trim('/');
			string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
			int status = 200;
			JObject answer;
			try
			{
				if (path == "open/yolink/token") answer = token(body, out status);
				else if (path == "open/yolink/v2/api") answer = api(context.Request.Headers["Authorization"], body, out status);
				else { status = 404; answer = new JObject { ["state"] = "fail", ["msg"] = "not found" }; }
			}
			catch (Exception e)
			{
				status = 400;
				answer = new JObject { ["state"] = "fail", ["msg"] = e.Message };
			}
			string reply = answer.ToString(Formatting.None);
			log($"HTTP {path} {body} -> {status} {reply}");
			byte[] bytes = Encoding.UTF8.GetBytes(reply);
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		// token - a client-credentials grant: the configured pair gets a new token
		private JObject token(string body, out int status)
		{
			var form = body.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
				.ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
			form.TryGetValue("client_id", out string id);
			form.TryGetValue("client_secret", out string secret);
			if (id != text("clientId") || secret != text("secret"))
			{
				status = 401;
				return new JObject { ["state"] = "fail", ["msg"] = "invalid client credentials" };
			}
			status = 200;
			string issued = Guid.NewGuid().ToString("N");
			lock (gate) { tokens[issued] = DateTime.UtcNow.AddSeconds(7200); }
			return new JObject { ["access_token"] = issued, ["token_type"] = "bearer", ["expires_in"] = 7200 };
		}

		private bool validToken(string issued)
		{
			lock (gate) { return issued != null && tokens.TryGetValue(issued, out DateTime end) && end > DateTime.UtcNow; }
		}

		// login - the hub takes its client id and secret, the cloud a valid token as username
		private bool login(string user, string password)
		{
			if (isHub) return user == text("clientId") && password == text("secret");
			return validToken(user);
		}

		private JObject api(string authorization, string body, out int status)
		{
			string bearer = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7).Trim() : null;
			if (!validToken(bearer))
			{
				status = 401;
				return new JObject { ["state"] = "fail", ["msg"] = "token invalid" };
			}
			status = 200;
			JObject request = JObject.Parse(body);
			string method = text(request, "method");
			var answer = new JObject { ["code"] = "000000", ["time"] = request["time"], ["msgid"] = request["msgid"], ["method"] = method, ["desc"] = "Success" };
			JObject data = new JObject();
			JObject report = null;
			string target = text(request, "targetDevice");
			lock (gate)
			{
				JObject device = find(target);
				if (method == "Home.getGeneralInfo") data["homeId"] = text("homeId");
				else if (method == "Home.getDeviceList")
					data["data"] = new JArray(devices().Select(d => new JObject
					{
						["deviceId"] = d["deviceId"], ["name"] = d["name"], ["type"] = d["type"], ["token"] = d["token"], ["modelName"] = d["modelName"],
					}));
				else if (target == string.Empty) { }
				else if (device == null) return fail(answer, "020104", "Device not found");
				else if (device["online"]?.Type == JTokenType.Boolean && !(bool) device["online"]) return fail(answer, "020105", "Device offline");
				else if (method.EndsWith(".getState"))
					data = new JObject { ["deviceId"] = target, ["state"] = properties(device).DeepClone(), ["online"] = true };
				else if (method.EndsWith(".setState"))
				{
					setState(text(device, "type"), properties(device), request["params"] as JObject ?? new JObject());
					data = new JObject { ["state"] = properties(device).DeepClone() };
					report = device;
				}
			}
			answer["data"] = data;
			if (report != null) publish(report, text(report, "type") + ".Report", (JObject) data.DeepClone());
			return answer;
		}

		private static JObject fail(JObject answer, string code, string desc)
		{
			answer["code"] = code;
			answer["desc"] = desc;
			return answer;
		}
		#endregion

		#region Devices

		// setState - lay the params over the stored properties the way the device would report them
		private static void setState(string type, JObject stored, JObject parameters)
		{
			JObject lay = (JObject) parameters.DeepClone();
			JToken state = lay["state"];
			if (type == "Lock" && state != null) lay["state"] = locked(state);
			else if (type == "LockV2" && state is JObject locker && locker["lock"] != null) locker["lock"] = locked(locker["lock"]);
			else if (type == "Siren" && state is JObject siren) lay["state"] = siren["alarm"]?.Type == JTokenType.Boolean && (bool) siren["alarm"] ? "alert" : "normal";
			else if (lay["chs"] != null && stored["state"] is JArray channels)
			{
				int mask = (int) lay["chs"];
				for (int i = 0; i < channels.Count; i++)
					if ((mask & (1 << i)) != 0) channels[i] = state?.DeepClone();
				lay.Remove("chs");
				lay.Remove("state");
			}
			stored.Merge(lay, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
		}

		private static JToken locked(JToken word)
		{
			string value = (string) word;
			return value == "lock" ? "locked" : value == "unlock" ? "unlocked" : word;
		}

		private IEnumerable<JObject> devices()
		{
			return (config["devices"] as JArray ?? new JArray()).OfType<JObject>();
		}

		private JObject find(string deviceId)
		{
			return devices().FirstOrDefault(d => text(d, "deviceId") == deviceId);
		}

		// properties - a device's stored properties, its "state" object
		private static JObject properties(JObject device)
		{
			if (!(device["state"] is JObject stored)) device["state"] = stored = new JObject();
			return stored;
		}

		private string text(string key)
		{
			return text(config, key);
		}

		private static string text(JObject o, string key)
		{
			JToken t = o[key];
			return t == null || t.Type == JTokenType.Null ? string.Empty : t.Type == JTokenType.String ? (string) t : t.ToString(Formatting.None);
		}

		private static void log(string line)
		{
			Console.WriteLine(line);
		}
		#endregion
	}
}
