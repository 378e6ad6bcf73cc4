/*
 * Manages one link to the smart-home device service, in the cloud or through a local hub. Link
 * tears down any previous link and builds two HTTP clients and two worker queues; establishSession
 * then gets a token, reads the home's device list, turns each entry into device objects and opens
 * an MQTT subscription for live reports. Commands travel through the send queue, and any data in a
 * reply is applied to the matching devices. Pushed reports travel through the receive queue, which
 * also carries empty objects that trigger a full device-list resync. Token refreshes, reconnect
 * backoff and resyncs run on timers, and stale clients, queues and MQTT callbacks are caught by
 * comparing them with the current fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Each instance holds at most one link at a time. Link can be called again to switch
    /// credentials or hub, while Dispose ends the instance for good because disposed is never
    /// cleared.
    /// </summary>
    public class SOLNOTECYoLink: SOLNOTECBaseActions
    {
        #region Properties

        public const string cloudDefault = "https://api.yosmart.com/";
        public const string mqttDefault = "mqtt.api.yosmart.com";
        public const int mqttCloudPort = 8003;
        /// <summary>
        /// Port added by apiUrl when a local hub address has none; mqttHubPort is always used for
        /// the local MQTT connection, which takes only the host part of the hub address.
        /// </summary>
        public const int hubPort = 1080;
        public const int mqttHubPort = 18080;
        public const string tokenPath = "open/yolink/token";
        public const string apiPath = "open/yolink/v2/api";
        /// <summary>
        /// Value of the reply's code field that sendToServer treats as success; any other code is a
        /// failure.
        /// </summary>
        public const string cOk = "000000";
        /// <summary>
        /// Base delay in seconds: the first reconnect wait, the lower bound of the token refresh
        /// interval, the retry after a failed refresh, and the MQTT keepAlive.
        /// </summary>
        public const int retrySeconds = 60;
        /// <summary>
        /// Cap for the doubling reconnect delay: the waits go 60, 120, 240, then 300 for every
        /// later try.
        /// </summary>
        public const int retryMaximum = 300;
        public const int checkSeconds = 5;

        /// <summary>
        /// Serializes Link, reconnect and Dispose, so only one of them builds or tears down the
        /// link at a time.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Serializes token requests, so 401 retries, refresh timers and MQTT refusals never run a
        /// refresh at the same moment.
        /// </summary>
        private readonly object tokenGate = new object();
        /// <summary>
        /// Guards swapping of mqttClient and mqttTcp, the confirm timer and the resync timer.
        /// </summary>
        private readonly object linkGate = new object();
        /// <summary>
        /// Guards devices; readers take copies under it, so callbacks run without holding the lock.
        /// </summary>
        private readonly object devicesGate = new object();
        /// <summary>
        /// IDs for which onAdd was already raised. A resync reports an existing ID again only after
        /// a type change has removed it from this set.
        /// </summary>
        private readonly HashSet<string> announced = new HashSet<string>();
        private SOLNOTECHttp tokenHttp;
        private SOLNOTECHttp apiHttp;
        private SOLNOTECTcp mqttTcp;
        private SOLNOTECMqtt mqttClient;
        private PCQueue<JObject> receiver;
        private PCQueue<YoLinkCommand> outbox;
        private SOLNOTECTimer retryTimer;
        private SOLNOTECTimer refreshTimer;
        private SOLNOTECTimer confirmTimer;
        private SOLNOTECTimer resyncTimer;
        /// <summary>
        /// Keyed by each device object's Device.ID. One service entry may produce several objects.
        /// </summary>
        private readonly Dictionary<string, IYoLinkDevice> devices = new Dictionary<string, IYoLinkDevice>();
        /// <summary>
        /// Set while an empty resync marker waits in the receive queue, so repeated ready or tick
        /// events queue at most one marker.
        /// </summary>
        private volatile bool resyncQueued;
        /// <summary>
        /// Current access token; empty until the first successful refresh and again after tearDown.
        /// </summary>
        private volatile string token = string.Empty;
        private volatile bool disposed;
        /// <summary>
        /// True once a full session has been set up. While it is set, reconnect does nothing, and a
        /// failed refresh schedules its own retry.
        /// </summary>
        private volatile bool tokenEstablished;
        /// <summary>
        /// Reported as isOnline. It is set before messaging starts and cleared when the current
        /// MQTT client drops.
        /// </summary>
        private volatile bool mqttOpen;
        /// <summary>
        /// Next reconnect wait in seconds. Link resets it to retrySeconds, and it doubles after
        /// each scheduled retry.
        /// </summary>
        private int retryDelay = retrySeconds;
        /// <summary>
        /// Reply codes that make sendToServer refresh the token and retry once.
        /// </summary>
        private static readonly string[] tokenWords = { "invalid_token", "expired_token", "insufficient_scope" };
        /// <summary>
        /// Reply codes that raise onInvalidToken.
        /// </summary>
        private static readonly string[] invalidTokens = { "token error", "token invalid", "token is expired", "token expired" };

        /// <summary>
        /// These settings are read when Link and beginMessaging run, so a change takes effect from
        /// the next Link.
        /// </summary>
        public string cloudUrl = cloudDefault;
        public string mqttHost = mqttDefault;
        public int mqttPort = mqttCloudPort;
        private string clientId = string.Empty;
        private string secret = string.Empty;
        private string localHub = string.Empty;
        private string netId = string.Empty;
        private string homeId = string.Empty;

        public SOLNOTECYoLink()
        {
            isCentigrade = true;
        }

        public string ClientId { get { return clientId; } }
        private void setClientId(string value) { clientId = value; }
        public string Secret { get { return secret; } }
        private void setSecret(string value) { secret = value; }
        public string LocalHub { get { return localHub; } }
        private void setLocalHub(string value) { localHub = value; }
        public string NetId { get { return netId; } }
        private void setNetId(string value) { netId = value; }
        public string HomeId { get { return homeId; } }
        private void setHomeId(string value) { homeId = value; }
        /// <summary>
        /// A non-empty LocalHub selects the local path everywhere: HTTP base, MQTT host, MQTT
        /// credentials and report topic.
        /// </summary>
        public bool isLocal { get { return LocalHub != string.Empty; } }
        public override bool isOnline { get { return mqttOpen; } }
        /// <summary>
        /// Returns a copy, so callers can enumerate it while a sync changes the live dictionary.
        /// </summary>
        public Dictionary<string, IYoLinkDevice> Devices { get { lock (devicesGate) { return new Dictionary<string, IYoLinkDevice>(devices); } } }

        public override string ToString()
        {
            // HAN shows the number of device objects.
            return string.Format("isLocal: {0}, HAN: {1}, isOnline: {2}", (isLocal ? "true, Hub: " + LocalHub + ", NetId: " + NetId : "false, HomeId: " + HomeId), devices.Count, isOnline);
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Sets disposed before waiting on gate, so work that is already running (token refresh,
        /// syncs, queued commands) sees the flag and stops early.
        /// </summary>
        public override void Dispose()
        {
            if (onConsole != null) onConsole("Dispose");
            try
            {
                disposed = true;
                lock (gate)
                {
                    tearDown();
                }
                base.Dispose();
            }
            catch (Exception e)
            {
                if (onException != null) onException("Dispose", e);
            }
        }

        /// <summary>
        /// Copies every resource to a local, clears the fields and flags, and only then disposes
        /// the copies. Callbacks that compare their client or queue with the current field
        /// therefore already treat it as stale while it shuts down. Callers hold gate.
        /// </summary>
        private void tearDown()
        {
            if (onConsole != null) onConsole("tearDown");
            SOLNOTECTimer retryCache = retryTimer;
            SOLNOTECTimer refreshCache = refreshTimer;
            SOLNOTECTimer resyncCache = resyncTimer;
            PCQueue<JObject> receiverCache = receiver;
            PCQueue<YoLinkCommand> outboxCache = outbox;
            SOLNOTECHttp tokenHttpCache = tokenHttp;
            SOLNOTECHttp apiHttpCache = apiHttp;
            retryTimer = null;
            refreshTimer = null;
            resyncTimer = null;
            receiver = null;
            outbox = null;
            tokenHttp = null;
            apiHttp = null;
            mqttOpen = false;
            tokenEstablished = false;
            isLinked = false;
            token = string.Empty;
            if (retryCache != null) retryCache.Dispose();
            if (refreshCache != null) refreshCache.Dispose();
            if (resyncCache != null) resyncCache.Dispose();
            closeMqtt();
            if (receiverCache != null) receiverCache.Stop(false);
            if (outboxCache != null) outboxCache.Stop(false);
            if (tokenHttpCache != null) tokenHttpCache.Dispose();
            if (apiHttpCache != null) apiHttpCache.Dispose();
        }

        /// <summary>
        /// Passes the logger to the HTTP, MQTT and TCP clients and to every device object. Objects
        /// created later get it from syncStatesFrom and beginMessaging.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            if (onConsole != null) onConsole("setConsole: " + (console != null));
            if (tokenHttp != null) tokenHttp.onConsole = console;
            if (apiHttp != null) apiHttp.onConsole = console;
            if (mqttClient != null) mqttClient.onConsole = console;
            if (mqttTcp != null) mqttTcp.onConsole = console;
            foreach (IYoLinkDevice device in allDevices()) device.Device.onConsole = console;
        }

        private string apiUrl(string edge)
        {
            if (onConsole != null) onConsole("apiUrl: " + edge);
            if (string.IsNullOrEmpty(edge))
            {
                return (cloudUrl.EndsWith("/") ? cloudUrl : cloudUrl + "/");
            }
            string address = edge.Contains(":") ? edge : string.Format("{0}:{1}", edge, hubPort);
            return "http://" + address + "/";
        }

        /// <summary>
        /// Drops any port, so "hub:2000" gives "hub"; an address without a colon is returned
        /// unchanged.
        /// </summary>
        private static string hostOf(string address)
        {
            int colon = address.IndexOf(':');
            return (colon < 0 ? address : address.Substring(0, colon));
        }

        private SOLNOTECHttp createHttp(string address, int tryTime)
        {
            if (onConsole != null) onConsole(string.Format("createHttp: {0} {1}", address, tryTime));
            SOLNOTECHttp http = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
            http.Link(address, tryTime, "application/json");
            return http;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, used for a request's time and msgid.
        /// </summary>
        private static long epochMillis()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Posts a form-encoded client-credentials grant and returns the token with its lifetime in
        /// seconds, or null. credentials becomes true only when the failure points at the client id
        /// or secret: HTTP 400, 401 or 403, or a reply with state "fail" or a fail field. This lets
        /// callers tell rejected credentials from an unreachable server.
        /// </summary>
        private Tuple<string, int> requestToken(SOLNOTECHttp http, string clientId, string secret, out bool credentials)
        {
            if (onConsole != null) onConsole("requestToken: " + clientId);
            credentials = false;
            try
            {
                string body = "grant_type=client_credentials"
                    + "&client_id=" + Uri.EscapeDataString(clientId)
                    + "&client_secret=" + Uri.EscapeDataString(secret);
                string reply = http.postString(tokenPath, body, null, "application/x-www-form-urlencoded");
                // No answer at all is a transient failure, so credentials stays false.
                if (!http.Answered) return null;
                if (http.Status == 400 || http.Status == 401 || http.Status == 403) { credentials = true; return null; }
                if (!http.Succeeded || string.IsNullOrEmpty(reply)) return null;
                JObject result = JObject.Parse(reply);
                string accessToken = YoLinkState.text(result["access_token"]);
                if (accessToken == string.Empty)
                {
                    credentials = YoLinkState.text(result["state"]) == "fail" || result["fail"] != null;
                    if (onError != null) onError("requestToken: " + YoLinkState.text(result["desc"]) + YoLinkState.text(result["msg"]));
                    return null;
                }
                int life;
                // A missing, non-numeric or non-positive lifetime falls back to 7200 seconds,
                // which is two hours.
                if (!int.TryParse(YoLinkState.text(result["expires_in"]), out life) || life <= 0) life = 2 * 60 * 60;
                return Tuple.Create(accessToken, life);
            }
            catch (Exception e)
            {
                if (onException != null) onException("requestToken", e);
            }
            return null;
        }

        /// <summary>
        /// Returns true with a new token, false when disposed or when the credentials were
        /// rejected, and null for a transient failure. On success the token goes to both HTTP
        /// clients and, in cloud mode, to the MQTT username. The next refresh is set for half the
        /// lifetime, but never less than retrySeconds: 7200 gives 3600 seconds, and 90 gives 60.
        /// </summary>
        private bool? refreshToken()
        {
            if (onConsole != null) onConsole("refreshToken");
            lock (tokenGate)
            {
                if (disposed) return false;
                Tuple<string, int> issued;
                bool credentials;
                using (SOLNOTECHttp http = createHttp(apiUrl(LocalHub), 15))
                {
                    issued = requestToken(http, ClientId, Secret, out credentials);
                }
                if (issued == null)
                {
                    if (credentials)
                    {
                        Action handler = onInvalidToken;
                        // Raised on the thread pool, so the handler does not run while tokenGate
                        // is held.
                        if (handler != null) ThreadPool.QueueUserWorkItem(_ => handler());
                        return false;
                    }
                    // Once a session has existed, a transient failure retries after retrySeconds
                    // through refreshDue. During first setup the reconnect backoff handles it
                    // instead.
                    if (tokenEstablished) taskStart(ref refreshTimer, retrySeconds, refreshDue);
                    return null;
                }
                token = issued.Item1;
                if (tokenHttp != null) tokenHttp.AddBearerAuthentication(token);
                if (apiHttp != null) apiHttp.AddBearerAuthentication(token);
                if (!isLocal)
                {
                    SOLNOTECMqtt cloud = mqttClient;
                    // Cloud MQTT logs in with the token as its username; the local hub uses the
                    // client id and secret instead.
                    if (cloud != null) cloud.username = token;
                }
                taskStart(ref refreshTimer, Math.Max(retrySeconds, issued.Item2 / 2), refreshDue);
                return true;
            }
        }

        /// <summary>
        /// Timer target for token refresh. tokenHttp is null once tearDown has run, so a timer that
        /// outlives the link does nothing.
        /// </summary>
        private void refreshDue()
        {
            if (onConsole != null) onConsole("refreshDue");
            if (disposed) return;
            if (tokenHttp != null) refreshToken();
        }

        /// <summary>
        /// Disposes any timer already in the field before storing the new one, so each field holds
        /// at most one pending timer.
        /// </summary>
        private void taskStart(ref SOLNOTECTimer timer, int seconds, Action action)
        {
            if (onConsole != null) onConsole(string.Format("taskStart: {0}", seconds));
            if (timer != null) timer.Dispose();
            timer = new SOLNOTECTimer(() => action(), seconds, false, false);
        }

        /// <summary>
        /// Probes credentials with a throwaway HTTP client and a short try time, without touching
        /// the current link. Returns true if a token was issued, false for empty or rejected
        /// credentials, and null when the server could not be reached or gave an unusable reply.
        /// </summary>
        public bool? checkLogin(string clientId, string secret, string localHub = "")
        {
            if (onConsole != null) onConsole("checkLogin: " + clientId + " " + localHub);
            try
            {
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(secret)) return false;
                using (SOLNOTECHttp http = createHttp(apiUrl((localHub ?? string.Empty).Trim()), 5))
                {
                    bool credentials;
                    if (requestToken(http, clientId.Trim(), secret.Trim(), out credentials) != null) return true;
                    return (credentials ? false : (bool?)null);
                }
            }
            catch (Exception e)
            {
                if (onException != null) onException("checkLogin", e);
            }
            return null;
        }

        /// <summary>
        /// Replaces any current link with one built from the given credentials. Returns true when a
        /// session is up, or when waitForServer is set and a retry was scheduled. Returns false
        /// after disposal, for a missing client id or secret, for a local hub without NetId, for
        /// rejected credentials, or for an unreachable server without waitForServer.
        /// </summary>
        public bool Link(string clientId, string secret, string localHub = "", string netId = "", bool waitForServer = false)
        {
            if (onConsole != null) onConsole(string.Format("Link: {0}, {1}, {2}, {3}", clientId, localHub, netId, waitForServer));
            try
            {
                lock (gate)
                {
                    if (disposed) return false;
                    // Tearing down the old link first stops its queues, timers and MQTT client
                    // before the new ones exist.
                    tearDown();
                    setClientId((clientId ?? string.Empty).Trim());
                    setSecret((secret ?? string.Empty).Trim());
                    setLocalHub((localHub ?? string.Empty).Trim());
                    setNetId((netId ?? string.Empty).Trim());
                    // Address holds the hub string as given, or only the host part of the cloud
                    // URL.
                    Address = (isLocal ? LocalHub : new Uri(apiUrl(string.Empty)).Host);
                    retryDelay = retrySeconds;
                    if (ClientId == string.Empty || Secret == string.Empty)
                    {
                        if (onInvalidToken != null) onInvalidToken();
                        return false;
                    }
                    if (isLocal && NetId == string.Empty)
                    {
                        if (onError != null) onError("Link: a local hub requires its NetId.");
                        return false;
                    }
                    string home = apiUrl(LocalHub);
                    SOLNOTECHttp tokenClient = createHttp(home, 15);
                    // Two clients share one base: commands use api on the send queue, while
                    // session setup, getState calls and resyncs use tokenClient on the receive
                    // queue.
                    SOLNOTECHttp api = createHttp(home, 15);
                    PCQueue<YoLinkCommand> sender = new PCQueue<YoLinkCommand>("YoLinkSend", ThreadPriority.Normal, 100);
                    PCQueue<JObject> messages = new PCQueue<JObject>("YoLinkRecv", ThreadPriority.Normal, 500);
                    // The closures bind these clients rather than the fields. Items left in a
                    // queue from this link keep using its own clients, and syncStatesFrom and
                    // resyncDevices detect them as stale by comparing with tokenHttp.
                    sender.onDequeued = (item) => processCommand(item, api);
                    messages.onDequeued = (item) => processMessage(item, tokenClient);
                    tokenHttp = tokenClient;
                    apiHttp = api;
                    outbox = sender;
                    receiver = messages;
                    // Existing device objects stay unavailable until the new session's device list
                    // brings them back.
                    foreach (IYoLinkDevice device in allDevices()) withdraw(device);
                    bool? attempt = null;
                    try { attempt = establishSession(); }
                    catch (Exception e)
                    {
                        if (onException != null) onException("Link (attempt)", e);
                    }
                    if (attempt == true) return true;
                    if (attempt == false) return false;
                    if (!waitForServer)
                    {
                        if (onInvalidIP != null) onInvalidIP();
                        return false;
                    }
                    if (onError != null) onError("Link: waiting for " + (isLocal ? "Hub " + LocalHub : "the YoLink service") + ".");
                    // The first wait is retryDelay (60 seconds); the delay is then doubled for the
                    // next try, since reconnect keeps rescheduling itself.
                    taskStart(ref retryTimer, retryDelay, reconnect);
                    retryDelay = Math.Min(retryMaximum, retryDelay * 2);
                    return true;
                }
            }
            catch (Exception e)
            {
                if (onException != null) onException("Link", e);
            }
            return false;
        }

        /// <summary>
        /// Runs the setup in order: the token; then, in cloud mode only, the homeId that the report
        /// topic needs; then the device list, the device objects and MQTT. Returns the token result
        /// when it is not true, null when a later request fails, and true at the end.
        /// </summary>
        private bool? establishSession()
        {
            if (onConsole != null) onConsole("establishSession");
            SOLNOTECHttp http = tokenHttp;
            if (http == null || disposed) return false;
            bool? ready = refreshToken();
            if (ready != true) return ready;
            if (!isLocal)
            {
                JObject binding = sendToServer(http, "Home.getGeneralInfo");
                if (binding == null) return null;
                setHomeId(YoLinkState.text(binding["homeId"]));
                if (HomeId == string.Empty) { if (onError != null) onError("Link: the YoLink server gave no homeId."); return null; }
            }
            JObject reply = sendToServer(http, "Home.getDeviceList");
            if (reply == null) return null;
            List<YoLinkState> items = parseItems(reply);
            // Set before messaging starts, so the first mqttReady does not queue a resync right
            // after this list was read. After a drop clears it, the next ready does queue one.
            mqttOpen = true;
            syncStatesFrom(items, http);
            beginMessaging();
            tokenEstablished = true;
            isLinked = true;
            return true;
        }

        /// <summary>
        /// Retry timer target. It stops once a session exists or the link was torn down, and it
        /// reschedules with the doubled delay only on null, so rejected credentials end the
        /// retries.
        /// </summary>
        private void reconnect()
        {
            if (onConsole != null) onConsole("reconnect");
            try
            {
                lock (gate)
                {
                    if (disposed || tokenEstablished || tokenHttp == null) return;
                    bool? ready = null;
                    try { ready = establishSession(); }
                    catch (Exception e)
                    {
                        if (onException != null) onException("reconnect", e);
                    }
                    if (ready == null)
                    {
                        taskStart(ref retryTimer, retryDelay, reconnect);
                        retryDelay = Math.Min(retryMaximum, retryDelay * 2);
                    }
                }
            }
            catch (Exception e)
            {
                if (onException != null) onException("reconnect", e);
            }
        }

        /// <summary>
        /// Reads a data array and keeps each object entry that YoLinkState.parse accepts. Without
        /// an array, the whole reply is treated as one device. Entries that parse to null are
        /// dropped.
        /// </summary>
        private List<YoLinkState> parseItems(JObject reply)
        {
            if (onConsole != null) onConsole("parseItems");
            List<YoLinkState> items = new List<YoLinkState>();
            JArray data = reply["data"] as JArray;
            if (data != null)
            {
                foreach (JObject item in data.OfType<JObject>())
                {
                    YoLinkState state = YoLinkState.parse(item);
                    if (state != null) items.Add(state);
                }
            }
            else
            {
                YoLinkState single = YoLinkState.parse(reply);
                if (single != null) items.Add(single);
            }
            return items;
        }

        /// <summary>
        /// Posts one method call and returns the reply's data object. It returns an empty object
        /// when code is cOk but data is missing or not an object, and null on any failure. The loop
        /// allows one retry: after HTTP 401 or 403, or a tokenWords code, a successful refreshToken
        /// re-sends the request with a fresh time and msgid.
        /// </summary>
        private JObject sendToServer(SOLNOTECHttp http, string method, IYoLinkDevice device = null, JObject extraParams = null)
        {
            if (onConsole != null) onConsole("sendToServer: " + method + " " + (device != null ? device.DeviceId : null));
            for (int attempt = 0; attempt < 2; attempt++)
            {
                JObject request = new JObject();
                request["method"] = method;
                request["time"] = epochMillis();
                request["msgid"] = string.Format("{0}", epochMillis());
                if (device != null)
                {
                    request["targetDevice"] = device.State.Id;
                    // Device calls carry the device's own id and token, taken from its state.
                    request["token"] = device.State.Token;
                }
                if (extraParams != null) request["params"] = extraParams;
                string reply = http.postString(apiPath, request.ToString(Formatting.None), null, "application/json");
                if (!http.Answered)
                {
                    if (onError != null) onError("sendToServer: " + method + ": " + http.NoAnswerReason);
                    return null;
                }
                if (http.Status == 401 || http.Status == 403)
                {
                    // A second authorization failure, or a refresh that did not return true, ends
                    // with null.
                    if (attempt == 0 && refreshToken() == true) continue;
                    return null;
                }
                if (!http.Succeeded || string.IsNullOrEmpty(reply))
                {
                    if (onError != null) onError(string.Format("sendToServer: {0}: HTTP {1}", method, http.Status));
                    return null;
                }
                JObject document;
                try { document = JObject.Parse(reply); }
                catch (Exception) { if (onError != null) onError("sendToServer: " + method + ": not JSON: " + reply); return null; }
                string code = YoLinkState.text(document["code"]);
                if (code == cOk) return document["data"] as JObject ?? new JObject();
                string message = YoLinkState.text(document["msg"]);
                if (tokenWords.Contains(code) && attempt == 0)
                    if (refreshToken() == true) continue;
                if (invalidTokens.Contains(code))
                    if (onInvalidToken != null) onInvalidToken();
                if (device != null)
                {
                    // For these two codes the state is marked offline. A StubDevice has no Owner,
                    // so only real device objects get update and onUpdate.
                    if (code == "020105" || code == "020106")
                    {
                        device.State.take(new JObject { ["isOnline"] = false });
                        if (device.Owner != null) { device.update(); if (onUpdate != null) onUpdate(device.Device); }
                    }
                }
                if (onError != null) onError("sendToServer: " + method + (device == null ? string.Empty : " for " + device.Device.Name) + ": " + code + " " + message);
                return null;
            }
            return null;
        }

        private List<IYoLinkDevice> allDevices()
        {
            if (onConsole != null) onConsole("allDevices");
            lock (devicesGate) { return devices.Values.ToList(); }
        }

        /// <summary>
        /// Matches the service's device id ignoring case. It may return several objects built from
        /// one entry.
        /// </summary>
        private List<IYoLinkDevice> devicesNamed(string deviceId)
        {
            if (onConsole != null) onConsole("devicesNamed: " + deviceId);
            lock (devicesGate) { return devices.Values.Where(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)).ToList(); }
        }

        /// <summary>
        /// Maps a state to device objects; the first matching test wins, so the order matters. A
        /// Switch gives one relay per entry of its state list, five at most: a list of three gives
        /// indices 0, 1 and 2. Other relays use index -1. A state that matches no test gives an
        /// empty list.
        /// </summary>
        public List<IYoLinkDevice> create(YoLinkState state)
        {
            if (onConsole != null) onConsole(string.Format("create: {0}", state));
            List<IYoLinkDevice> created = new List<IYoLinkDevice>();
            YoLinkSensorKind? kind = YoLinkReadings.kindOf(state);
            if (YoLinkDevice.isValue(state.Type, YoLinkState.ValSWITCH))
                for (int i = 0, end = Math.Min(5, state.getList(YoLinkState.kStateValue).Count); i < end; i++)
                    created.Add(new YoLinkRelay(this, state, i));
            else if (YoLinkRelay.isRelay(state))
                created.Add(new YoLinkRelay(this, state, -1));
            else if (kind != null)
                created.Add(new YoLinkReadings(this, state, kind.Value));
            else if (YoLinkSensor.isSensor(state))
                created.Add(new YoLinkSensor(this, state));
            else if (YoLinkLight.isLight(state))
                created.Add(new YoLinkLight(this, state));
            else if (YoLinkLock.isLock(state))
                created.Add(new YoLinkLock(this, state));
            else if (YoLinkThermostat.isThermostat(state))
                created.Add(new YoLinkThermostat(this, state));
            else if (YoLinkButtons.isButtons(state))
                created.Add(new YoLinkButtons(this, state));
            return created;
        }

        /// <summary>
        /// Types for which syncStatesFrom requests getState before building objects; a Hub entry
        /// also qualifies.
        /// </summary>
        private static bool implemented(YoLinkState state)
        {
            if (YoLinkRelay.isRelay(state)) return true;
            if (YoLinkReadings.kindOf(state) != null) return true;
            if (YoLinkSensor.isSensor(state)) return true;
            if (YoLinkLight.isLight(state)) return true;
            if (YoLinkLock.isLock(state)) return true;
            if (YoLinkThermostat.isThermostat(state)) return true;
            return YoLinkDevice.isValue(state.Type, "Hub");
        }

        /// <summary>
        /// Reconciles the device dictionary with a fresh list. An object of the same type under an
        /// existing ID is updated in place and keeps its identity. A changed type replaces the old
        /// object and announces the ID again. IDs that this list does not produce are withdrawn.
        /// onEnd fires only when at least one onAdd was raised.
        /// </summary>
        private void syncStatesFrom(List<YoLinkState> items, SOLNOTECHttp http)
        {
            if (onConsole != null) onConsole(string.Format("syncStatesFrom {0}", items.Count));
            HashSet<string> claimed = new HashSet<string>();
            bool added = false;
            foreach (YoLinkState state in items)
            {
                // Stops partway through the list when a newer Link has replaced the clients or the
                // instance was disposed.
                if (http != tokenHttp || disposed) return;
                if (implemented(state))
                {
                    // A StubDevice supplies the state's id and token for the request before real
                    // objects exist; the reply is merged into the state.
                    JObject extra = sendToServer(http, state.Type + ".getState", new StubDevice(state));
                    if (extra != null) state.take(extra);
                }
                List<IYoLinkDevice> created = create(state);
                if (created.Count == 0)
                {
                    if (onConsole != null) onConsole(string.Format("syncstatesFrom: no device for {0}", state));
                    continue;
                }
                foreach (IYoLinkDevice fresh in created)
                {
                    string id = fresh.Device.ID;
                    claimed.Add(id);
                    IYoLinkDevice existing;
                    lock (devicesGate) { devices.TryGetValue(id, out existing); }
                    // Keeping the existing object matters because command accepts only the
                    // instance stored in devices.
                    if (existing != null && existing.GetType() == fresh.GetType())
                    {
                        existing.State.takeFrom(state);
                        existing.Device.Name = fresh.Device.Name;
                        existing.update();
                        if (onUpdate != null) onUpdate(existing.Device);
                        continue;
                    }
                    if (existing != null)
                    {
                        if (onConsole != null) onConsole("syncStatesFrom: replacing " + id + " (type changed)");
                        lock (announced) { announced.Remove(id); }
                        withdraw(existing);
                    }
                    fresh.Device.onConsole = onConsole;
                    fresh.Device.onException = onException;
                    lock (devicesGate) { devices[id] = fresh; }
                    bool newlyAnnounced;
                    lock (announced) { newlyAnnounced = announced.Add(id); }
                    if (newlyAnnounced)
                    {
                        if (onAdd != null) onAdd(fresh.Device);
                        added = true;
                    }
                }
            }
            // Withdrawn objects stay in the dictionary and are only marked unavailable.
            List<IYoLinkDevice> gone = allDevices().Where(device => !claimed.Contains(device.Device.ID)).ToList();
            foreach (IYoLinkDevice device in gone) withdraw(device);
            if (added) { if (onEnd != null) onEnd(); }
        }

        /// <summary>
        /// Marks a device unavailable and raises onUpdate once. A device that is already
        /// unavailable is left alone, so repeated drops do not repeat the event.
        /// </summary>
        private void withdraw(IYoLinkDevice device)
        {
            if (onConsole != null) onConsole(string.Format("withdraw: {0} {1}", device.Device.ID, device.Device.isAvailable));
            if (!device.Device.isAvailable) return;
            device.Device.isAvailable = false;
            if (onUpdate != null) onUpdate(device.Device);
        }

        /// <summary>
        /// Queues a call for the send thread. The call is ignored when there is no link, or when
        /// the object is not the one currently stored for its ID, so objects replaced by a sync
        /// cannot send.
        /// </summary>
        public void command(IYoLinkDevice device, string method, JObject parameters)
        {
            if (onConsole != null) onConsole("command: " + (device != null ? device.DeviceId : null) + " " + method + " " + (parameters != null ? parameters.ToString(Formatting.None) : null));
            PCQueue<YoLinkCommand> line = outbox;
            if (line == null || device == null) return;
            IYoLinkDevice current;
            lock (devicesGate) { devices.TryGetValue(device.Device.ID, out current); }
            if (current != device) return;
            line.TryEnqueue(new YoLinkCommand { device = device, method = method, parameters = parameters });
        }

        /// <summary>
        /// Runs on the send queue and calls Type.method for the device. When the reply holds data,
        /// it is applied like a report but is not treated as a button press.
        /// </summary>
        private void processCommand(YoLinkCommand work, SOLNOTECHttp http)
        {
            if (onConsole != null) onConsole(string.Format("processCommand: {0}", work));
            try
            {
                if (disposed) return;
                JObject reply = sendToServer(http, work.device.State.Type + "." + work.method, work.device, work.parameters ?? new JObject());
                if (reply == null || reply.Count == 0) return;
                applyReport(work.device.DeviceId, reply, false);
            }
            catch (Exception e)
            {
                if (onException != null) onException("processCommand", e);
            }
        }

        /// <summary>
        /// Several objects can share one YoLinkState, so each distinct state takes the report once
        /// before every object refreshes and raises onUpdate. pressed is true only for pushed
        /// messages, and only then are YoLinkButtons pressed.
        /// </summary>
        private void applyReport(string deviceId, JObject report, bool pressed)
        {
            if (onConsole != null) onConsole(string.Format("applyReport: {0} {1}", deviceId, pressed));
            List<IYoLinkDevice> linked = devicesNamed(deviceId);
            if (linked.Count == 0) return;
            foreach (YoLinkState state in linked.Select(device => device.State).Distinct())
            {
                state.seen();
                state.take(report);
            }
            foreach (IYoLinkDevice device in linked)
            {
                device.update();
                if (onUpdate != null) onUpdate(device.Device);
                if (pressed) (device as YoLinkButtons)?.pressed(report);
            }
        }

        /// <summary>
        /// Cloud reports are keyed by home id, local reports by the hub's NetId.
        /// </summary>
        private string messagingTopic()
        {
            if (onConsole != null) onConsole("messagingTopic");
            if (!isLocal)
                return "yl-home/" + HomeId + "/report";
            else
                return "ylsubnet/" + NetId + "/report";
        }

        /// <summary>
        /// Swaps in a new MQTT client over a new TCP connection. The swap happens under linkGate,
        /// but the old client's close and dispose run after the lock is released and before the new
        /// connection starts.
        /// </summary>
        private void beginMessaging()
        {
            if (onConsole != null) onConsole("beginMessaging");
            SOLNOTECTcp tcp;
            SOLNOTECMqtt mqtt;
            Action start;
            string host;
            int port;
            lock (linkGate)
            {
                if (disposed) return;
                start = detachMqtt();
                host = isLocal ? hostOf(LocalHub) : mqttHost;
                port = isLocal ? mqttHubPort : mqttPort;
                tcp = new SOLNOTECTcp();
                tcp.autoReconnect = true;
                // The TCP object reconnects on its own, sooner for a local hub than for the cloud.
                tcp.reconnectDelay = (isLocal ? 10 : 30);
                tcp.connectTimeout = 10;
                tcp.onConsole = onConsole;
                tcp.onException = onException;
                mqtt = new SOLNOTECMqtt();
                // A new client id, built from a fresh Guid, for every connection.
                mqtt.clientId = string.Format("ylclient-{0}", Guid.NewGuid());
                mqtt.username = (isLocal ? ClientId : token);
                mqtt.password = (isLocal ? Secret : string.Empty);
                mqtt.keepAlive = retrySeconds;
                mqtt.onConsole = onConsole;
                mqtt.onException = onException;
                // Each callback captures this client, and the handlers compare it with mqttClient
                // to ignore events from a client that was already replaced.
                mqtt.onReady = () => mqttReady(mqtt);
                mqtt.onMessage = (topic, text) => mqttReceived(topic, text);
                mqtt.onRefused = (reason) => mqttRefused(mqtt, reason);
                mqtt.onClosed = (reason) => mqttDropped(mqtt, reason);
                // Wires the pair both ways: MQTT writes and disconnects through the TCP object,
                // and TCP connect, receive and disconnect events feed the MQTT client.
                mqtt.LinkTransport(tcp.Send, tcp.Disconnect);
                tcp.onConnected = mqtt.transportOpened;
                tcp.onRx = mqtt.transportReceived;
                tcp.onDisconnected = () => mqtt.transportClosed("Network");
                mqttTcp = tcp;
                mqttClient = mqtt;
            }
            start();
            tcp.Link(host, port, false);
        }

        /// <summary>
        /// Subscribes to the report topic on every ready. When mqttOpen is false, the client had
        /// dropped and reports may have been missed, so a resync is queued.
        /// </summary>
        private void mqttReady(SOLNOTECMqtt mqtt)
        {
            if (onConsole != null) onConsole("mqttReady");
            if (mqtt != mqttClient) return;
            mqtt.Subscribe(messagingTopic(), 0);
            if (!mqttOpen) { mqttOpen = true; queueResync(); }
        }

        /// <summary>
        /// Local hubs log in with the client id and secret, so a bad username or password counts as
        /// a credential failure. Cloud logins use the token, so any refusal triggers a refresh on
        /// the thread pool.
        /// </summary>
        private void mqttRefused(SOLNOTECMqtt mqtt, string reason)
        {
            if (onConsole != null) onConsole("mqttRefused: " + reason);
            if (mqtt != mqttClient) return;
            if (onError != null) onError("YoLink MQTT: " + reason);
            if (isLocal && (reason == "badusername" || reason == "badpassword"))
            {
                Action handler = onInvalidToken;
                if (handler != null) ThreadPool.QueueUserWorkItem(_ => handler());
            }
            if (!isLocal) ThreadPool.QueueUserWorkItem(_ => refreshToken());
        }

        /// <summary>
        /// Devices are withdrawn because no live reports arrive while the subscription is down.
        /// Clearing mqttOpen makes the next ready queue a resync.
        /// </summary>
        private void mqttDropped(SOLNOTECMqtt mqtt, string reason)
        {
            if (onConsole != null) onConsole("mqttDropped: " + reason);
            if (mqtt != mqttClient || disposed) return;
            mqttOpen = false;
            foreach (IYoLinkDevice device in allDevices()) withdraw(device);
        }

        private void mqttConnected(SOLNOTECTcp tcp)
        {
            if (onConsole != null) onConsole("mqttConnected");
            ThreadPool.QueueUserWorkItem(_ => tcp.UnLink());
            lock (linkGate)
            {
                if (disposed || tcp != mqttTcp) return;
                string host = isLocal ? hostOf(LocalHub) : mqttHost;
                int port = isLocal ? mqttHubPort : mqttPort;
                confirmTimer?.Dispose();
                confirmTimer = new SOLNOTECTimer(() =>
                {
                    bool retry;
                    lock (linkGate) { retry = (!disposed && tcp == mqttTcp && (mqttClient == null || !mqttClient.isReady)); }
                    if (retry) tcp.Link(host, port, false);
                }
                , (isLocal ? 10 : 30), false, false);
            }
        }

        /// <summary>
        /// Called under linkGate. It clears the fields and the confirm timer, and detaches onClosed
        /// so that closing the old client never reaches mqttDropped and withdraws devices. It
        /// returns the close and dispose steps for the caller to run outside the lock.
        /// </summary>
        private Action detachMqtt()
        {
            if (onConsole != null) onConsole("detachMqtt");
            confirmTimer?.Dispose();
            confirmTimer = null;
            SOLNOTECMqtt mqtt = mqttClient;
            SOLNOTECTcp tcp = mqttTcp;
            mqttClient = null;
            mqttTcp = null;
            if (mqtt != null) mqtt.onClosed = null;
            return () =>
            {
                if (mqtt != null)
                {
                    mqtt.Close();
                    mqtt.Dispose();
                }
                if (tcp != null) tcp.Dispose();
            };
        }

        /// <summary>
        /// Detaches under linkGate and tears down outside it, in the same order beginMessaging
        /// uses.
        /// </summary>
        private void closeMqtt()
        {
            if (onConsole != null) onConsole("closeMqtt");
            Action teardown;
            lock (linkGate) { teardown = detachMqtt(); }
            teardown();
        }

        /// <summary>
        /// Parses JSON objects from the subscription and queues them for processMessage; text that
        /// does not start with a brace is dropped. A report without a deviceId takes the third
        /// topic segment when the topic has at least four: segments a/b/X/c give X.
        /// </summary>
        private void mqttReceived(string topic, string text)
        {
            if (onConsole != null) onConsole("mqttReceived: " + topic + " " + text);
            try
            {
                if (string.IsNullOrEmpty(text) || text[0] != '{') return;
                JObject report = JObject.Parse(text);
                if (YoLinkState.text(report["deviceId"]) == string.Empty)
                {
                    string[] segments = topic.Split('/');
                    if (segments.Length >= 4) report["deviceId"] = segments[2];
                }
                receiver?.TryEnqueue(report);
            }
            catch (Exception e)
            {
                if (onException != null) onException("mqttReceived", e);
            }
        }

        /// <summary>
        /// Queues an empty object as a resync marker, so the device list is reread on the receive
        /// thread in order with the reports. If there is no receive queue, or it refuses the item,
        /// the flag is cleared and the resync timer retries in 30 seconds.
        /// </summary>
        private void queueResync()
        {
            if (onConsole != null) onConsole(string.Format("queueResync: {0}", resyncQueued));
            if (resyncQueued) return;
            resyncQueued = true;
            if (receiver?.TryEnqueue(new JObject()) != true)
            {
                resyncQueued = false;
                scheduleResync();
            }
        }

        /// <summary>
        /// Replaces any pending resync timer; nothing is scheduled once the link is gone.
        /// </summary>
        private void scheduleResync()
        {
            if (onConsole != null) onConsole("scheduleResync");
            lock (linkGate)
            {
                if (disposed || tokenHttp == null) return;
                resyncTimer?.Dispose();
                resyncTimer = new SOLNOTECTimer(resyncTick, 30, false, false);
            }
        }

        /// <summary>
        /// Runs on the receive queue. An empty object is the resync marker. Any other report needs
        /// a deviceId and a data object, and is applied as a pressed report to the devices with
        /// that id.
        /// </summary>
        private void processMessage(JObject report, SOLNOTECHttp http)
        {
            if (onConsole != null) onConsole("processMessage: " + report.ToString(Formatting.None));
            try
            {
                if (report.Count == 0)
                {
                    // Cleared before the resync starts, so a drop during it can queue another
                    // marker.
                    resyncQueued = false;
                    resyncDevices(http);
                    return;
                }
                string deviceId = YoLinkState.text(report["deviceId"]);
                JObject data = report["data"] as JObject;
                if (deviceId == string.Empty || data == null) return;
                string eventName = YoLinkState.text(report["event"]);
                // Takes the event suffix after the last dot. With no dot the whole name is kept,
                // since LastIndexOf gives -1 and the start becomes 0. "X.UpgradeStart" passes,
                // while any other Upgrade suffix and ControllerUserUI are skipped.
                string kind = eventName.Substring(eventName.LastIndexOf('.') + 1);
                if (kind == "ControllerUserUI" || (kind.StartsWith("Upgrade", StringComparison.OrdinalIgnoreCase) && kind != "UpgradeStart")) return;
                if (devicesNamed(deviceId).Count == 0)
                {
                    if (onConsole != null) onConsole("processMessage: " + deviceId + " ignored (no device)");
                    return;
                }
                applyReport(deviceId, data, true);
            }
            catch (Exception e)
            {
                if (onException != null) onException("processMessage", e);
            }
        }

        /// <summary>
        /// A client that is no longer tokenHttp belongs to a replaced link and is ignored. A failed
        /// list request retries through scheduleResync.
        /// </summary>
        private void resyncDevices(SOLNOTECHttp http)
        {
            if (onConsole != null) onConsole("resyncDevices");
            if (disposed || http != tokenHttp) return;
            JObject reply = sendToServer(http, "Home.getDeviceList");
            if (reply == null)
            {
                if (onError != null) onError("resyncDevices: no device list.");
                scheduleResync();
                return;
            }
            syncStatesFrom(parseItems(reply), http);
        }

        /// <summary>
        /// Resync retry target; while MQTT is down it waits for the next ready instead.
        /// </summary>
        private void resyncTick()
        {
            if (!disposed && mqttOpen) queueResync();
        }

        /// <summary>
        /// Minimal IYoLinkDevice over a bare state, used only to address getState calls. Owner is
        /// null, so sendToServer skips device updates. Device returns a new object carrying the
        /// state's name on each access, and that name is used only in error text.
        /// </summary>
        private sealed class StubDevice : IYoLinkDevice
        {
            private readonly YoLinkState state;

            public StubDevice(YoLinkState state)
            {
                this.state = state;
            }

            public string DeviceId { get { return State.Id; } }
            public SOLNOTECYoLink Owner { get { return null; } }
            public YoLinkState State { get { return state; } }
            public SOLNOTECBaseDevice Device { get { return new SOLNOTECBaseDevice { Name = State.Name }; } }
            public void update() { }
        }
        #endregion Methods
    }
}
