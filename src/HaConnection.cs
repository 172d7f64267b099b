using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/******************************************************************************************
 * HaConnection
 * The conversation with Home Assistant's WebSocket API.
 *
 * Deliberately simple, all driven from this class:
 *   one loop:  connect -> authenticate -> fetch states -> receive until it drops ->
 *              report the gap through the log -> wait -> connect again
 *
 * Log discipline: nothing here prints by itself. Anything worth an engineer's attention
 * goes through Log.Error (loud) - the first few failures, auth rejected, and every 20th
 * failure after that. Everything else goes through Log.Debug.
 *
 * Protocol notes:
 *   - auth:  "auth_required" -> {type:"auth", access_token} -> "auth_ok" / "auth_invalid"
 *   - after auth_ok we subscribe to state_changed, fetch config, entity registry and states,
 *            and re-send every registered subscription
 *
 * Threading: everything callback-related runs on the transport's receive thread and the
 * timers on their own threads. _lock guards the shared flags and the _reconnectPending
 * latch - it's what keeps a reconnect from being scheduled twice when a client error and the
 * close that follows it both try to, and a late callback from a torn down generation is
 * ignored outright. Send has its own lock so a ping can't interleave with a service call.
 ******************************************************************************************/
public class HaConnection
{
    private const int MinRetryMs = 1000;
    private const int MaxRetryMs = 30000;
    // Auth rejection isn't fixed by rapid retrying - don't hammer for a wrong/expired token
    private const int AuthInvalidRetryMs = 60000;

    // Ping every 30s, all the time, so an idle connection stays alive and a dead one is noticed
    private const int PingIntervalMs = 30000;

    // ...and nothing coming back at all for this long means the connection is considered dead
    private const long SilenceTimeoutMs = 90000;

    // How long HA gets to answer the connection with auth_ok
    private const int AuthTimeoutMs = 15000;

    private readonly object _lock = new object();
    private readonly object _sendLock = new object();
    private DotNetWsTransport _transport;
    private int _generation;
    private bool _running;
    private bool _authenticated;
    private bool _reconnectPending;
    private int _retryMs = MinRetryMs;

    private int _nextId;
    private int _getStatesId;
    private int _getConfigId;
    private int _registryId;
    private Dictionary<string, string> _deviceIds;   // entity_id -> device_id, null until the registry answers
    private bool _haRunning;
    private readonly Dictionary<int, string> _pending = new Dictionary<int, string>();
    private readonly Dictionary<string, KeyValuePair<JObject, Action<JToken>>> _subscriptions = new Dictionary<string, KeyValuePair<JObject, Action<JToken>>>();
    private readonly Dictionary<int, string> _subscriptionIds = new Dictionary<int, string>();

    private long _lastRxTicks;
    private int _failures;
    private int _messagesIn;
    private int _stateChangesIn;
    private int _commandsOut;
    private int _connectionsLost;
    private long _connectedSinceTicks;
    private CTimer _reconnectTimer;
    private CTimer _pingTimer;
    private CTimer _authTimer;

    public event Action<List<HaEntityState>, bool> StatesReceived;
    public event Action<string, HaEntityState> StateChanged;

    /// <summary>Raised once per connection state change: true when a connection is fully up and authenticated, false when one is lost/has failed. Fires on the receive thread</summary>
    public event Action<bool> ConnectedChanged;

    // Returns false to skip a state_changed block before it's deserialized. Unset = everything
    public Func<string, bool> WantsEntity { get; set; }

    /// <summary>
    /// Prefix that Home Assistant puts before the entity id in a state_changed event. The raw-byte
    /// sniff matches it exactly, so it only works while the event JSON comes in this key order with
    /// no whitespace between tokens
    /// </summary>
    private static readonly byte[] StateChangedMarker = Encoding.UTF8.GetBytes("\"event_type\":\"state_changed\",\"data\":{\"entity_id\":\"");
    /// <summary>
    /// The marker has to start within the first 128 bytes. A message that is longer or shaped
    /// differently just goes through the full parser
    /// </summary>
    private const int MarkerSearchBytes = 128;

    /// <summary>Takes and clears the traffic counters - everything HA sends, every state change, every command the driver sent</summary>
    public void TakeCounters(out int messagesIn, out int stateChangesIn, out int commandsOut, out int connectionsLost, out TimeSpan connectedFor)
    {
        // Each counter is read and zeroed in a single atomic step, so increments from the receive
        // thread between two calls are never lost or counted twice
        messagesIn = Interlocked.Exchange(ref _messagesIn, 0);
        stateChangesIn = Interlocked.Exchange(ref _stateChangesIn, 0);
        commandsOut = Interlocked.Exchange(ref _commandsOut, 0);
        connectionsLost = Interlocked.Exchange(ref _connectionsLost, 0);
        long since = Interlocked.Read(ref _connectedSinceTicks);
        // A value of 0 means not connected. It is set on auth_ok and cleared on every loss or Stop
        connectedFor = since == 0 ? TimeSpan.Zero : new TimeSpan(DateTime.UtcNow.Ticks - since);
    }

    public Dictionary<string, string> DeviceIds { get { lock (_lock) { return _deviceIds; } } }

    /// <summary>True when Home Assistant's unit system reports temperatures in Fahrenheit</summary>
    public bool IsFahrenheit { get { return _fahrenheit; } }
    private volatile bool _fahrenheit;

    /// <summary>True while a connection is up and authenticated. Checked from GUI (feedback) threads</summary>
    public bool IsReady
    {
        get
        {
            lock (_lock)
            {
                return _running && _authenticated;
            }
        }
    }

    public void Start(string host, int port, string token)
    {
        lock (_lock)
        {
            // Calling Start again with the same settings does nothing. Any change restarts the
            // connection and resets the backoff
            if (_running && _host == host && _port == port && _token == token)
            {
                return;
            }
            _host = host;
            _port = port;
            _token = token;
            _running = true;
            _retryMs = MinRetryMs;
        }
        // A retry still pending for the old settings would tear the new connection down
        Timers.Stop(ref _reconnectTimer);
        Reconnect();
    }

    public void Stop()
    {
        lock (_lock)
        {
            _running = false;
            // The generation bump comes first, so callbacks from the socket being closed drop out
            // before CloseTransport runs
            _generation++;
        }
        Interlocked.Exchange(ref _connectedSinceTicks, 0);
        Timers.Stop(ref _reconnectTimer);
        Timers.Stop(ref _pingTimer);
        Timers.Stop(ref _authTimer);
        CloseTransport();
        RaiseConnectedChanged(false);
    }

    // Called exactly once per real connection-state transition. Deliberately outside _lock and
    // wrapped in try/catch so a slow/throwing subscriber in the helper can't stall the transport's
    // receive thread or tear down a healthy connection - all notifications to this delegate come
    // from the same thread as HaConnection's other callbacks, so a freeze here also freezes them
    private void RaiseConnectedChanged(bool connected)
    {
        var handler = ConnectedChanged;
        if (handler == null) return;
        try { handler(connected); }
        catch (Exception ex) { Log.Error("ConnectedChanged handler FAILED: " + ex); }
    }

    /// <summary>Calls an HA service. Returns false if there's no connection right now</summary>
    public bool CallService(string domain, string service, string entityId, JObject serviceData)
    {
        return CallService(domain, service, new[] { entityId }, serviceData);
    }

    public bool CallService(string domain, string service, IList<string> entityIds, JObject serviceData)
    {
        string label = domain + "." + service + " " + string.Join(", ", new List<string>(entityIds).ToArray());
        if (!IsReady)
        {
            Log.Info("Not connected to Home Assistant, dropped " + label);
            // The caller gets false and nothing is queued. Commands sent while disconnected are
            // lost rather than replayed on reconnect
            return false;
        }
        int id = NextId();
        lock (_lock)
        {
            // The label is stored before the send, so a result that comes back quickly still finds
            // it and a failure is logged under the service name
            _pending[id] = label;
        }
        Log.Debug("Sending " + label + (serviceData != null ? " " + ForLog(serviceData) : ""));
        JObject msg = new JObject();
        msg["id"] = id;
        msg["type"] = "call_service";
        msg["domain"] = domain;
        msg["service"] = service;
        // A single entity goes out as a plain string and several as an array. An empty list sends
        // an empty array
        msg["target"] = new JObject(new JProperty("entity_id", entityIds.Count == 1 ? (JToken)entityIds[0] : new JArray(entityIds)));
        if (serviceData != null)
        {
            msg["service_data"] = serviceData;
        }
        Send(msg);
        Interlocked.Increment(ref _commandsOut);
        return true;
    }

    // Service data can carry entered codes verbatim. They must not leak into the log - the
    // wire still gets the real values
    private static string ForLog(JObject serviceData)
    {
        if (serviceData["code"] == null)
        {
            return serviceData.ToString(Formatting.None);
        }
        // The deep clone keeps the caller's object, which is what goes on the wire, from being
        // changed
        var clone = (JObject)serviceData.DeepClone();
        clone["code"] = "(hidden)";
        return clone.ToString(Formatting.None);
    }

    /// <summary>
    /// Adds (or replaces, by key) an event subscription. If a connection is up it's (re)sent
    /// straight away, otherwise it goes out with the next connect - the drivers can subscribe
    /// at any point in their startup
    /// </summary>
    public void AddSubscription(string key, JObject message, Action<JToken> onEvent)
    {
        lock (_lock)
        {
            _subscriptions[key] = new KeyValuePair<JObject, Action<JToken>>(message, onEvent);
        }
        // Sending here and re-sending on auth_ok can both fire near the same moment. Each send
        // gets a fresh id, so a key can end up with two live subscription ids
        if (IsReady)
        {
            SendSubscription(key);
        }
    }

    public void RemoveSubscription(string key)
    {
        var subIds = new List<int>();
        lock (_lock)
        {
            _subscriptions.Remove(key);
            // One key can own several subscription ids, one for each resend. All of them are
            // collected so every copy is unsubscribed
            foreach (var kv in _subscriptionIds)
            {
                if (kv.Value == key)
                {
                    subIds.Add(kv.Key);
                }
            }
            foreach (int subId in subIds)
            {
                _subscriptionIds.Remove(subId);
            }
        }
        // When not connected the ids are just forgotten. Reconnect clears them anyway, and Home
        // Assistant drops subscriptions along with the socket
        if (!IsReady)
        {
            return;
        }
        foreach (int subId in subIds)
        {
            JObject unsub = new JObject();
            unsub["id"] = NextId();
            unsub["type"] = "unsubscribe_events";
            unsub["subscription"] = subId;
            Send(unsub);
        }
    }

    private void SendSubscription(string key)
    {
        JObject msg;
        int id = NextId();
        lock (_lock)
        {
            KeyValuePair<JObject, Action<JToken>> entry;
            if (!_subscriptions.TryGetValue(key, out entry))
            {
                return;
            }
            // The stored message is cloned so adding an id never changes the template that is
            // reused on every reconnect
            msg = (JObject)entry.Key.DeepClone();
            _subscriptionIds[id] = key;
            _pending[id] = (string)msg["type"] + " " + key;
        }
        msg["id"] = id;
        Log.Debug("Subscribing: " + (string)msg["type"] + " " + key);
        Send(msg);
    }

    #region Connection lifecycle

    private string _host;
    private int _port;
    private string _token;

    private void Reconnect()
    {
        int gen;
        string url;
        lock (_lock)
        {
            // The latch is cleared even when stopped. A later Start then finds no stale pending
            // flag blocking its first ConnectionLost
            _reconnectPending = false;
            if (!_running)
            {
                return;
            }
            // Bumping the generation before the old transport closes means every callback, timer
            // and send failure still in flight from the old socket fails IsCurrent or the gen
            // check and is ignored
            gen = ++_generation;
            _authenticated = false;
            // Message ids restart at 1 for each connection, so pending labels and subscription ids
            // from the old socket are cleared together with them. A late result with a reused id
            // would otherwise be matched against the wrong request
            _nextId = 0;
            // -1 never equals a real id (NextId starts at 1). A result for id -1, meaning one that
            // has no id, is instead handled by the label and success checks
            _getStatesId = -1;
            _getConfigId = -1;
            _registryId = -1;
            _deviceIds = null;
            _haRunning = false;
            _pending.Clear();
            _subscriptionIds.Clear();
            url = "ws://" + _host + ":" + _port + "/api/websocket";
        }
        // The old connection is reported down before the new one starts. ConnectionLost may
        // already have raised false, so subscribers have to cope with getting false twice in a row
        RaiseConnectedChanged(false);
        Timers.Stop(ref _pingTimer);
        Timers.Stop(ref _authTimer);
        CloseTransport();

        var transport = new DotNetWsTransport();
        bool quiet;
        lock (_lock)
        {
            _transport = transport;
            // _failures is still counting from earlier attempts at this point, so only the very
            // first attempt, or one after a success, is logged at Info
            quiet = _failures > 0;
        }
        // Once connecting is failing, every reattempt is Debug so the log doesn't scroll away
        if (quiet)
        {
            Log.Debug("Connecting to " + url);
        }
        else
        {
            Log.Info("Connecting to " + url);
        }
        // The transport runs on a pool thread because Run blocks until the socket ends. gen and
        // transport are captured so that this thread only ever reports on its own generation
        CrestronInvoke.BeginInvoke(delegate { RunTransport(gen, transport, url); }, null);
    }

    // Runs on its own thread: Run blocks through the whole WebSocket lifetime
    private void RunTransport(int gen, DotNetWsTransport transport, string url)
    {
        string reason;
        try
        {
            transport.Run(url, () => OnOpen(gen), (data, count) => OnMessage(gen, data, count));
            reason = "Connection ended";
        }
        catch (Exception ex)
        {
            reason = Describe(ex);
        }
        // Both a normal end and an exception go through ConnectionLost. If the drop was already
        // reported, the latch or the generation check makes this call a no-op
        ConnectionLost(gen, reason);
    }

    private void OnOpen(int gen)
    {
        if (!IsCurrent(gen))
        {
            return;
        }
        // Without this, _lastRxTicks would still hold the previous connection's last receive time,
        // and the first ping tick could declare the new connection silent
        TouchRx();    // start the silence clock - the clock runs from the open, not from socket creation
        StartAuthTimer(gen);
    }

    private void StartAuthTimer(int gen)
    {
        Timers.Stop(ref _authTimer);
        _authTimer = new CTimer(delegate
        {
            // !IsReady is read separately from gen. A new generation's auth_ok can't satisfy this
            // stale timer, and the stale timer can't tear down the new connection because
            // ConnectionLost checks gen again
            if (IsCurrent(gen) && !IsReady)
            {
                ConnectionLost(gen, "No auth_ok within " + AuthTimeoutMs / 1000 + " s after connecting");
            }
        }, AuthTimeoutMs);
    }

    private void OnMessage(int gen, byte[] data, int count)
    {
        if (!IsCurrent(gen))
        {
            return;
        }
        TouchRx();
        Interlocked.Increment(ref _messagesIn);

        // An event we don't want never becomes a JObject, so its attributes aren't built either
        if (IsUnwantedStateChange(data, count))
        {
            // Skipped events still count as state changes, so TakeCounters reports the same total
            // whether or not WantsEntity filtered them
            Interlocked.Increment(ref _stateChangesIn);
            return;
        }

        try
        {
            JToken token;
            using (var reader = new JsonTextReader(new StreamReader(new MemoryStream(data, 0, count, false), Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
            {
                token = JToken.ReadFrom(reader);
            }
            HandleMessage(gen, token);
        }
        catch (Exception ex)
        {
            Log.Error("Bad message from HA: " + ex.Message);
        }
    }

    // Cheap content sniff on the raw bytes for a state_changed event of an entity nobody wants.
    // False means parse as usual
    private bool IsUnwantedStateChange(byte[] data, int count)
    {
        var wants = WantsEntity;
        if (wants == null)
        {
            return false;
        }
        // If count or MarkerSearchBytes is shorter than the marker, searchEnd goes negative and
        // the loop never runs. The i + j reads then stay below Math.Min(count, 128), so a short
        // frame can't index past the received bytes
        int searchEnd = Math.Min(count, MarkerSearchBytes) - StateChangedMarker.Length;
        for (int i = 0; i <= searchEnd; i++)
        {
            int j = 0;
            for (; j < StateChangedMarker.Length && data[i + j] == StateChangedMarker[j]; j++)
            {
            }
            if (j < StateChangedMarker.Length)
            {
                continue;
            }
            int start = i + StateChangedMarker.Length;
            // The entity id is scanned for at most 255 bytes. With no closing quote inside that
            // window the sniff gives up and the message is parsed normally
            for (int k = start; k < count && k - start < 255; k++)
            {
                if (data[k] == '\\')
                {
                    return false;    // escaped id: leave it to the real parser
                }
                if (data[k] == '"')
                {
                    // An empty id (the quote comes straight away) is never counted as unwanted, so
                    // HandleEvent still sees it and drops it there
                    return k > start && !wants(Encoding.UTF8.GetString(data, start, k - start));
                }
            }
            // Only the first marker hit is looked at. When its id can't be read cleanly, false
            // sends the whole message to the parser
            return false;
        }
        return false;
    }

    private void HandleMessage(int gen, JToken token)
    {
        if (token.Type == JTokenType.Array)
        {
            // A batch of messages - unwrap it
            foreach (JToken child in (JArray)token)
            {
                HandleMessage(gen, child);
            }
            return;
        }

        JObject msg = (JObject)token;
        string type = (string)msg["type"];
        switch (type)
        {
            case "auth_required":
                string accessToken;
                lock (_lock)
                {
                    accessToken = _token;    // captured here, not later, in case the config is swapped by a reconfiguration while this message is in flight
                }
                JObject auth = new JObject();
                auth["type"] = "auth";
                auth["access_token"] = accessToken;
                Send(auth);
                break;

            case "auth_ok":
                int failures;
                lock (_lock)
                {
                    // The generation is checked under the same lock that sets _authenticated, so a
                    // late auth_ok from a replaced socket can't mark the current one ready
                    if (gen != _generation)
                    {
                        return;
                    }
                    _authenticated = true;
                    // Backoff and failure count reset only once authentication succeeds. A server
                    // that accepts sockets but rejects tokens keeps backing off
                    _retryMs = MinRetryMs;
                    failures = _failures;
                    _failures = 0;
                }
                Interlocked.Exchange(ref _connectedSinceTicks, DateTime.UtcNow.Ticks);
                Timers.Stop(ref _authTimer);
                Log.Info("Connected to Home Assistant " + (string)msg["ha_version"]
                    + (failures > 1 ? " (after " + failures + " failed attempts)" : ""));
                RaiseConnectedChanged(true);

                JObject sub = new JObject();
                sub["id"] = NextId();
                sub["type"] = "subscribe_events";
                sub["event_type"] = "state_changed";
                Send(sub);

                // Config, registry and states are asked for after the state_changed subscription.
                // Changes that happen while the snapshot is being built still come through as
                // events
                RequestStates();

                // Re-subscribe anything registered before auth_ok (or from a previous connection)
                var keys = new List<string>();
                lock (_lock)
                {
                    keys.AddRange(_subscriptions.Keys);
                }
                foreach (string key in keys)
                {
                    SendSubscription(key);
                }

                // Pinging starts only after authentication, so during the auth phase the auth
                // timer is the only watchdog
                StartPingTimer(gen);
                break;

            case "auth_invalid":
                ConnectionLost(gen, "Home Assistant rejected the access token (" + (string)msg["message"]
                    + "). Create a new long-lived access token in Home Assistant (your profile > "
                    + "Security) and paste it into the driver settings", AuthInvalidRetryMs);
                break;

            case "result":
                HandleResult(msg);
                break;

            case "event":
                HandleEvent(msg);
                break;

            case "pong":
                // Reply to our keepalive; OnMessage already counted it as a received message
                break;

            default:
                Log.Info("Unhandled message type: " + type);
                break;
        }
    }

    private void HandleResult(JObject msg)
    {
        // An error reply without an id gets -1. That never matches a pending entry or one of the
        // request ids
        int id = msg["id"] != null ? (int)msg["id"] : -1;
        bool success = msg["success"] != null && (bool)msg["success"];
        string label;
        int registryId, getStatesId, getConfigId;
        lock (_lock)
        {
            if (_pending.TryGetValue(id, out label))
            {
                _pending.Remove(id);
            }
            registryId = _registryId;
            getStatesId = _getStatesId;
            getConfigId = _getConfigId;
        }

        // The registry reply is checked before the success test because it reports its own failure
        // at Info. A missing registry only costs lock battery levels
        if (id == registryId)
        {
            HandleRegistry(msg, success);
            return;
        }
        if (!success)
        {
            JToken err = msg["error"];
            string detail = err != null && err.Type == JTokenType.Object
                ? (string)err["message"] + " (" + (string)err["code"] + ")"
                : (err != null ? err.ToString(Formatting.None) : "no details");
            Log.Error((label != null ? label : "Request " + id) + " failed in Home Assistant: " + detail);
            return;
        }
        // Pending labels belong to service calls and subscriptions. Config, registry and states
        // requests are never put in _pending, so they fall through to the id checks below
        if (label != null)
        {
            Log.Debug(label + " OK");    // answers to our own requests are noise; failures above still get through
            return;
        }
        if (id == getConfigId)
        {
            JToken cfg = msg["result"];
            string haState = cfg != null && cfg.Type == JTokenType.Object ? (string)cfg["state"] : null;
            JToken units = cfg != null && cfg.Type == JTokenType.Object ? cfg["unit_system"] : null;
            if (units != null && units.Type == JTokenType.Object && units["temperature"] != null)
            {
                string temp = (string)units["temperature"] ?? "";
                // Any unit string containing F counts as Fahrenheit. A missing temperature key
                // leaves the previous value as it was
                _fahrenheit = temp.IndexOf('F') >= 0;    // °F/°C - never exact match, the degree sign may not have crossed the wire intact
            }
            lock (_lock)
            {
                // StatesReceived passes this flag on. The states only count as final once
                // get_config has reported RUNNING, and that reply comes before get_states because
                // it was sent first on the same socket
                _haRunning = haState == "RUNNING";
            }
            if (haState != "RUNNING")
            {
                // Connected, but Home Assistant hasn't finished starting yet
                Log.Info("Home Assistant is still starting (" + haState + ")");
            }
            return;
        }
        if (id != getStatesId)
        {
            return;
        }
        var states = new List<HaEntityState>();
        JArray arr = msg["result"] as JArray;
        if (arr != null)
        {
            foreach (JToken entity in arr)
            {
                HaEntityState state = HaEntityState.FromJson(entity);
                if (state != null)
                {
                    states.Add(state);
                }
            }
        }
        bool ready;
        lock (_lock)
        {
            ready = _haRunning;
        }
        var handler = StatesReceived;
        if (handler != null)
        {
            handler(states, ready);
        }
    }

    // Entity -> device from the registry, used for lock battery levels. A failure here isn't
    // fatal - it only means those levels aren't available
    private void HandleRegistry(JObject msg, bool success)
    {
        JToken result = msg["result"];
        JArray entities = success && result != null && result.Type == JTokenType.Object
            ? result["entities"] as JArray : null;
        if (entities == null)
        {
            JToken err = msg["error"];
            Log.Info("No entity registry from Home Assistant (" + (err != null && err.Type == JTokenType.Object
                ? (string)err["message"] : "no details") + "): lock battery levels not available");
            return;
        }
        var ids = new Dictionary<string, string>();
        foreach (JToken e in entities)
        {
            if (e.Type != JTokenType.Object)
            {
                continue;
            }
            // The list_for_display reply uses short keys: ei for the entity id and di for the
            // device id. Entities whose di is not a string are skipped
            string entityId = (string)e["ei"];
            string deviceId = e["di"] != null && e["di"].Type == JTokenType.String ? (string)e["di"] : null;
            if (!string.IsNullOrEmpty(entityId) && !string.IsNullOrEmpty(deviceId))
            {
                ids[entityId] = deviceId;
            }
        }
        lock (_lock)
        {
            // The whole map is swapped in one go, so a DeviceIds reader sees either the old map or
            // the new one, never one half built
            _deviceIds = ids;
        }
    }

    private void HandleEvent(JObject msg)
    {
        JToken evt = msg["event"];
        // Only integer ids are matched. An event without an id falls through to the shared
        // state_changed handling below
        int id = msg["id"] != null && msg["id"].Type == JTokenType.Integer ? (int)msg["id"] : -1;
        Action<JToken> subscriptionHandler = null;
        lock (_lock)
        {
            string key;
            KeyValuePair<JObject, Action<JToken>> entry;
            if (_subscriptionIds.TryGetValue(id, out key) && _subscriptions.TryGetValue(key, out entry))
            {
                subscriptionHandler = entry.Value;
            }
        }
        // An event for a registered subscription goes only to its own handler, even when that
        // event is a state_changed
        if (subscriptionHandler != null)
        {
            if (evt != null)
            {
                subscriptionHandler(evt);
            }
            return;
        }
        if (evt == null || evt.Type != JTokenType.Object || (string)evt["event_type"] != "state_changed")
        {
            return;
        }
        Interlocked.Increment(ref _stateChangesIn);
        JToken data = evt["data"];
        if (data == null || data.Type != JTokenType.Object)
        {
            return;
        }
        string entityId = (string)data["entity_id"];
        if (string.IsNullOrEmpty(entityId))
        {
            return;
        }
        var wants = WantsEntity;
        if (wants != null && !wants(entityId))
        {
            return;
        }
        var handler = StateChanged;
        if (handler != null)
        {
            // new_state is null when an entity is removed from HA - pass that through too
            // and let the caller decide what removal means
            handler(entityId, HaEntityState.FromJson(data["new_state"]));
        }
    }

    /// <summary>Re-fetches the config, entity registry and all entity states</summary>
    public void Refresh()
    {
        if (IsReady)
        {
            RequestStates();
        }
    }

    private void RequestStates()
    {
        JObject getConfig = new JObject();
        int getConfigId = NextId();
        JObject getRegistry = new JObject();
        int registryId = NextId();
        JObject getStates = new JObject();
        int getStatesId = NextId();
        lock (_lock)
        {
            _getConfigId = getConfigId;
            _registryId = registryId;
            _getStatesId = getStatesId;
        }
        getConfig["id"] = getConfigId;
        getConfig["type"] = "get_config";
        Send(getConfig);
        getRegistry["id"] = registryId;
        getRegistry["type"] = "config/entity_registry/list_for_display";
        Send(getRegistry);
        getStates["id"] = getStatesId;
        getStates["type"] = "get_states";
        Send(getStates);
    }

    private void Send(JObject msg)
    {
        // The payload is serialized outside both locks. Only the socket write is serialized by
        // _sendLock
        byte[] payload = Encoding.UTF8.GetBytes(msg.ToString(Formatting.None));
        int gen;
        DotNetWsTransport transport;
        lock (_lock)
        {
            gen = _generation;
            transport = _transport;
        }
        // A null transport means closed or not yet open, and the message is silently dropped
        if (transport == null)
        {
            return;
        }
        try
        {
            lock (_sendLock)
            {
                transport.Send(payload);
            }
        }
        catch (Exception ex)
        {
            // The failure uses the generation captured with the transport. If a reconnect happened
            // meanwhile, ConnectionLost ignores it
            ConnectionLost(gen, "Send failed: " + Describe(ex));
        }
    }

    #endregion

    #region Keepalive

    private void StartPingTimer(int gen)
    {
        Timers.Stop(ref _pingTimer);
        _pingTimer = new CTimer(delegate { OnPingTimer(gen); }, null, PingIntervalMs, PingIntervalMs);
    }

    /// <summary>
    /// Every PingIntervalMs: if HA hasn't said anything for SilenceTimeoutMs the connection is
    /// considered lost, otherwise ping. A lost ping also surfaces as a send error, but TCP can
    /// keep a half open link looking alive for a long time - this is the backstop
    /// </summary>
    private void OnPingTimer(int gen)
    {
        if (!IsCurrent(gen))
        {
            return;
        }
        // With the defaults (30 s ping, 90 s silence), a dead link is noticed between 90 and 120 s
        // after the last thing received. Pongs reset the clock too
        long silentMs = (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastRxTicks)) / TimeSpan.TicksPerMillisecond;
        if (silentMs > SilenceTimeoutMs)
        {
            ConnectionLost(gen, "No reply from Home Assistant for " + silentMs / 1000 + " s");
            return;
        }
        JObject ping = new JObject();
        ping["id"] = NextId();
        ping["type"] = "ping";
        Send(ping);
    }

    #endregion

    #region Reconnect

    private void ConnectionLost(int gen, string reason)
    {
        ConnectionLost(gen, reason, -1);
    }

    // retryMs > 0 overrides the current backoff for this wait only (auth failures); -1 uses it
    // and doubles
    private void ConnectionLost(int gen, string reason, int retryMs)
    {
        int wait;
        int failures;   // after ++ below - the success log says "after N failed attempts" with the count that failed
        lock (_lock)
        {
            // Latch so a client error followed by its close (or either of those again once the
            // transport is closed) only ever leads to one pending reconnect - _transport is no
            // help here: Close nulls it while the transport's receive may still be looping to
            // report "closed", or another Send may still be failing
            if (gen != _generation || !_running || _reconnectPending)
            {
                return;
            }
            _reconnectPending = true;
            _authenticated = false;
            failures = ++_failures;
            Interlocked.Increment(ref _connectionsLost);
            Interlocked.Exchange(ref _connectedSinceTicks, 0);
            // An auth rejection waits a fixed AuthInvalidRetryMs and leaves _retryMs alone, so the
            // next network failure picks up the backoff from where it was
            wait = retryMs > 0 ? retryMs : _retryMs;
            if (retryMs <= 0)
            {
                // Backoff runs 1, 2, 4, 8, 16 and then is held at 30 s. It only drops back to
                // MinRetryMs on auth_ok or Start, not when a socket merely opens
                _retryMs = Math.Min(_retryMs * 2, MaxRetryMs);
            }
        }
        // The hint names the most likely fix, so a support call can be settled from the log
        string msg = reason + HintFor(reason) + ". Reconnecting in " + (wait / 1000) + " s";
        // The first three failures are loud, after that only every 20th
        if (failures <= 3 || failures % 20 == 0)
        {
            Log.Error(msg + (failures > 3 ? " (failure " + failures + "; only every 20th is logged)" : ""));
        }
        else {
            Log.Debug(msg);
        }
        RaiseConnectedChanged(false);
        Timers.Stop(ref _pingTimer);
        Timers.Stop(ref _authTimer);
        CloseTransport();
        Timers.Stop(ref _reconnectTimer);
        // The reconnect timer is replaced rather than stacked. Reconnect clears _reconnectPending
        // under _lock before it does anything else, so the next drop can latch again
        _reconnectTimer = new CTimer(delegate { Reconnect(); }, wait);
    }

    private void CloseTransport()
    {
        DotNetWsTransport closing;
        lock (_lock)
        {
            closing = _transport;
            _transport = null;
        }
        if (closing != null)
        {
            // Close errors are swallowed because the transport is being thrown away anyway. Any
            // failure it causes is reported by its own generation, which is already stale
            try { closing.Close(); } catch { }
        }
    }

    // AggregateException's own message is an unhelpful shell ("A task was canceled.") - the
    // part an engineer can act on is what sits inside it
    private static string Describe(Exception ex)
    {
        var aggregate = ex as AggregateException;
        // Only the first inner exception is shown. Other faults of a multi-fault aggregate are not
        // logged
        if (aggregate != null && aggregate.InnerException != null)
        {
            ex = aggregate.InnerException;
        }
        return ex.GetType().Name + ": " + ex.Message
            + (ex.InnerException != null ? " (" + ex.InnerException.Message + ")" : "");
    }

    // Turns the commonest kinds of failure into something an engineer can act on without
    // reading a debugger
    private static string HintFor(string reason)
    {
        // The order matters. Text with both refused and timeout gets the refused hint
        string r = reason.ToLowerInvariant();
        if (r.Contains("refused"))
        {
            return " -> nothing is listening there: check the IP address and port (Home Assistant's default is 8123) and that Home Assistant is running";
        }
        if (r.Contains("timed out") || r.Contains("timeout") || r.Contains("unreachable") || r.Contains("no route"))
        {
            return " -> the processor can't reach that address: check the IP address, the network/VLAN and any firewall between them";
        }
        if (r.Contains("resolve") || r.Contains("no such host") || r.Contains("name or service"))
        {
            return " -> the hostname can't be found: use Home Assistant's IP address instead";
        }
        if (r.Contains("status code"))
        {
            return " -> something answered, but not Home Assistant's WebSocket API: check the port, and that there's no proxy or SSL in between (https isn't supported)";
        }
        return "";
    }

    private bool IsCurrent(int gen)
    {
        lock (_lock)
        {
            return _running && gen == _generation;
        }
    }

    private int NextId()
    {
        lock (_lock)
        {
            return ++_nextId;
        }
    }

    private void TouchRx()
    {
        Interlocked.Exchange(ref _lastRxTicks, DateTime.UtcNow.Ticks);
    }

    #endregion
}
