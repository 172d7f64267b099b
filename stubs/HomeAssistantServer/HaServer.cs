// Stand-in for a Home Assistant server's WebSocket API, on 127.0.0.1 only, to run the driver against in tests.
// States come from a JSON file; stdin (or Command) changes them: state / remove / items / drop / starting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Plays the Home Assistant side of the WebSocket API for tests: it loads states, devices and to-do
/// items from a JSON file, accepts sockets on /api/websocket and serves each on its own task,
/// requiring auth before any other message. Each message a client sends, except pings, is printed
/// to Lines, where WaitFor lets a test block until a line arrives. Command, fed from stdin by Main,
/// changes a state or a to-do list and pushes the event to each connection that subscribed.
/// </summary>
public sealed class HaServer
{
    private const string Version = "2024.6.0";

    private readonly object _lock = new object();
    private readonly string _token;
    private readonly JObject _unitSystem;
    private readonly JObject _devices;
    private readonly JObject _todoItems;
    private readonly List<JObject> _states = new List<JObject>();
    private readonly List<Conn> _conns = new List<Conn>();
    private readonly List<string> _lines = new List<string>();
    private HttpListener _listener;

    /// <summary>Raised for every printed line: each message received except pings, call_service in its short form</summary>
    public event Action<string> Received;

    /// <summary>While true, get_config answers state NOT_RUNNING (Home Assistant still starting)</summary>
    public bool Starting { get; set; }

    // One client connection. Authed, StateSub and TodoSubs are guarded by the server's _lock
    private sealed class Conn
    {
        public WebSocket Ws;
        public HttpListenerContext Ctx;
        public bool Authed;
        public int StateSub = -1;
        public readonly Dictionary<string, int> TodoSubs = new Dictionary<string, int>();
        private readonly object _sendLock = new object();

        public void Send(JToken msg)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(msg.ToString(Formatting.None));
            lock (_sendLock)
            {
                try { Ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (Exception) { }    // the receive loop notices the dropped socket
            }
        }
    }

    public HaServer(string statesPath, string token)
    {
        _token = token;
        JObject file = (JObject)Parse(File.ReadAllText(statesPath));
        _unitSystem = file["unit_system"] as JObject ?? new JObject(new JProperty("temperature", "°C"));
        _devices = file["devices"] as JObject ?? new JObject();
        _todoItems = file["todo_items"] as JObject ?? new JObject();
        string now = Now();
        foreach (JObject s in file["states"] as JArray ?? new JArray())
        {
            if (s["attributes"] == null) s["attributes"] = new JObject();
            if (s["last_changed"] == null) s["last_changed"] = now;
            if (s["last_updated"] == null) s["last_updated"] = now;
            if (s["context"] == null) s["context"] = Context();
            _states.Add(s);
        }
    }

    /// <summary>Every line printed so far, in order</summary>
    public List<string> Lines { get { lock (_lines) { return new List<string>(_lines); } } }

    /// <summary>The first line from index start on (already printed or still to come) that matches, or null after the timeout</summary>
    public string WaitFor(Func<string, bool> match, TimeSpan timeout, int start = 0)
    {
        DateTime end = DateTime.UtcNow + timeout;
        lock (_lines)
        {
            int i = start;
            while (true)
            {
                for (; i < _lines.Count; i++)
                {
                    if (match(_lines[i])) return _lines[i];
                }
                TimeSpan left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return null;
                Monitor.Wait(_lines, left);
            }
        }
    }

    /// <summary>Listens on 127.0.0.1:port (0 = a free port) and returns the port</summary>
    public int Start(int port)
    {
        if (port == 0)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _listener = new HttpListener();
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Start();
        HttpListener listener = _listener;
        Task.Run(() => AcceptLoop(listener));
        return port;
    }

    public void Stop()
    {
        try { _listener?.Close(); } catch (Exception) { }
        DropConnections();
    }

    /// <summary>One stdin command: state ID STATE [ATTRIBUTES JSON] | remove ID | items TODO_ID ITEMS_JSON | drop | starting on|off</summary>
    public void Command(string line)
    {
        string[] p = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        string[] rest = p.Length > 1 ? p[1].Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        string arg = rest.Length > 1 ? rest[1].Trim() : "";
        switch (p.Length > 0 ? p[0] : "")
        {
            case "state":
                // The state is everything up to the attributes JSON, so it may hold spaces
                int brace = arg.IndexOf(" {", StringComparison.Ordinal);
                if (rest.Length < 2) throw new ArgumentException("usage: state <entity_id> <state> [<attributes json>]");
                SetState(rest[0], brace >= 0 ? arg.Substring(0, brace).Trim() : arg, brace >= 0 ? (JObject)Parse(arg.Substring(brace)) : null);
                break;
            case "remove":
                if (rest.Length < 1) throw new ArgumentException("usage: remove <entity_id>");
                SetState(rest[0], null, null);
                break;
            case "items":
                if (rest.Length < 2) throw new ArgumentException("usage: items <todo entity_id> <items json>");
                SendItems(rest[0], (JArray)Parse(arg));
                break;
            case "drop":
                DropConnections();
                break;
            case "starting":
                Starting = rest.Length < 1 || rest[0] != "off";
                break;
            default:
                throw new ArgumentException("unknown command: " + line);
        }
    }

    private async Task AcceptLoop(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            if (ctx.Request.Url.AbsolutePath != "/api/websocket" || !ctx.Request.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                continue;
            }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private async Task Serve(HttpListenerContext ctx)
    {
        WebSocket ws;
        try { ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket; }
        catch (Exception) { return; }
        Conn conn = new Conn { Ws = ws, Ctx = ctx };
        lock (_lock) { _conns.Add(conn); }
        try
        {
            conn.Send(new JObject { ["type"] = "auth_required", ["ha_version"] = Version });
            byte[] buffer = new byte[16384];
            MemoryStream message = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                JToken token = Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
                if (!Handle(conn, token)) break;
            }
            // Our side of the close: after the client's close, or after auth_invalid
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception) { }    // dropped socket or a message that is not JSON
        finally
        {
            lock (_lock) { _conns.Remove(conn); }
            ws.Abort();
            ws.Dispose();
        }
    }

    // Answers one message (or each of a batch). False closes the connection
    private bool Handle(Conn c, JToken token)
    {
        if (token.Type == JTokenType.Array)
        {
            foreach (JToken child in (JArray)token)
            {
                if (!Handle(c, child)) return false;
            }
            return true;
        }
        JObject msg = (JObject)token;
        string type = (string)msg["type"];
        int id = (int?)msg["id"] ?? 0;
        if (type != "ping") Print(type == "call_service" ? ServiceLine(msg) : msg.ToString(Formatting.None));

        bool authed;
        lock (_lock) { authed = c.Authed; }
        if (!authed)
        {
            // Like Home Assistant, anything but auth before auth_ok ends the connection
            if (type != "auth") return false;
            bool ok = (string)msg["access_token"] == _token;
            lock (_lock) { c.Authed = ok; }
            c.Send(ok ? new JObject { ["type"] = "auth_ok", ["ha_version"] = Version }
                : new JObject { ["type"] = "auth_invalid", ["message"] = "Invalid access token or password" });
            return ok;
        }

        switch (type)
        {
            case "ping":
                c.Send(new JObject { ["id"] = id, ["type"] = "pong" });
                break;
            // Unlike Home Assistant, which keeps every subscription and filters by event_type,
            // this stub keeps one per connection and ignores event_type: a second subscribe
            // replaces the first id, and only the state_changed events that SetState makes are
            // sent.
            case "subscribe_events":
                lock (_lock) { c.StateSub = id; }
                Result(c, id, null);
                break;
            case "unsubscribe_events":
                int sub = (int?)msg["subscription"] ?? -1;
                lock (_lock)
                {
                    if (c.StateSub == sub) c.StateSub = -1;
                    foreach (KeyValuePair<string, int> kv in new List<KeyValuePair<string, int>>(c.TodoSubs))
                    {
                        if (kv.Value == sub) c.TodoSubs.Remove(kv.Key);
                    }
                }
                Result(c, id, null);
                break;
            case "get_config":
                // The answer holds only state, unit_system and version; Home Assistant's
                // get_config carries many more fields.
                lock (_lock) { Result(c, id, new JObject { ["state"] = Starting ? "NOT_RUNNING" : "RUNNING", ["unit_system"] = _unitSystem.DeepClone(), ["version"] = Version }); }
                break;
            case "config/entity_registry/list_for_display":
                JArray entities = new JArray();
                lock (_lock)
                {
                    // Each entity gets only the ei and di keys, and entity_categories is empty;
                    // Home Assistant sends further keys here.
                    foreach (KeyValuePair<string, JToken> kv in _devices) entities.Add(new JObject { ["ei"] = kv.Key, ["di"] = kv.Value.DeepClone() });
                }
                Result(c, id, new JObject { ["entity_categories"] = new JObject(), ["entities"] = entities });
                break;
            case "get_states":
                JArray states = new JArray();
                lock (_lock)
                {
                    foreach (JObject s in _states) states.Add(s.DeepClone());
                }
                Result(c, id, states);
                break;
            case "todo/item/subscribe":
                string entityId = (string)msg["entity_id"];
                JToken items;
                lock (_lock)
                {
                    items = _states.FindIndex(s => (string)s["entity_id"] == entityId) < 0 ? null
                        : (_todoItems[entityId] ?? new JArray()).DeepClone();
                    if (items != null) c.TodoSubs[entityId] = id;
                }
                if (items == null)
                {
                    Error(c, id, "not_found", "Entity not found");
                    break;
                }
                // Like Home Assistant, the list's current items follow the result at once
                Result(c, id, null);
                c.Send(new JObject { ["id"] = id, ["type"] = "event", ["event"] = new JObject { ["items"] = items } });
                break;
            case "call_service":
                // The call only answers success with a fresh context and changes no state, unlike
                // Home Assistant, which runs the service and fires state_changed for what it
                // alters; tests push the resulting state themselves.
                Result(c, id, new JObject { ["context"] = Context(), ["response"] = null });
                break;
            default:
                Error(c, id, "unknown_command", "Unknown command.");
                break;
        }
        return true;
    }

    // call_service <domain>.<service> <entity ids> <service_data>
    private static string ServiceLine(JObject msg)
    {
        JObject target = msg["target"] as JObject;
        JToken ids = target != null ? target["entity_id"] : null;
        List<string> list = new List<string>();
        if (ids is JArray) foreach (JToken t in ids) list.Add((string)t);
        else if (ids != null) list.Add((string)ids);
        JObject data = msg["service_data"] as JObject;
        return "call_service " + (string)msg["domain"] + "." + (string)msg["service"] + " " + string.Join(",", list)
            + " " + (data != null ? data.ToString(Formatting.None) : "{}");
    }

    // Sets (state != null) or removes an entity and sends state_changed to every subscribed connection
    private void SetState(string entityId, string state, JObject attributes)
    {
        JObject evt;
        List<KeyValuePair<Conn, int>> targets = new List<KeyValuePair<Conn, int>>();
        lock (_lock)
        {
            int i = _states.FindIndex(s => (string)s["entity_id"] == entityId);
            JObject old = i >= 0 ? _states[i] : null;
            JObject context = Context();
            JObject newState = null;
            if (state != null)
            {
                string time = Now();
                newState = new JObject
                {
                    ["entity_id"] = entityId,
                    ["state"] = state,
                    ["attributes"] = attributes ?? (old != null ? old["attributes"].DeepClone() : new JObject()),
                    ["last_changed"] = old != null && (string)old["state"] == state ? old["last_changed"].DeepClone() : time,
                    ["last_updated"] = time,
                    ["context"] = context.DeepClone(),
                };
                if (i >= 0) _states[i] = newState;
                else _states.Add(newState);
            }
            else if (i >= 0)
            {
                _states.RemoveAt(i);
            }
            // Home Assistant's own key order: the driver's byte sniff relies on it
            evt = new JObject
            {
                ["type"] = "event",
                ["event"] = new JObject
                {
                    ["event_type"] = "state_changed",
                    ["data"] = new JObject
                    {
                        ["entity_id"] = entityId,
                        ["old_state"] = old != null ? old.DeepClone() : null,
                        ["new_state"] = newState != null ? newState.DeepClone() : null,
                    },
                    ["origin"] = "LOCAL",
                    ["time_fired"] = Now(),
                    ["context"] = context,
                },
                ["id"] = 0,
            };
            foreach (Conn c in _conns)
            {
                if (c.Authed && c.StateSub >= 0) targets.Add(new KeyValuePair<Conn, int>(c, c.StateSub));
            }
        }
        foreach (KeyValuePair<Conn, int> t in targets)
        {
            evt["id"] = t.Value;
            t.Key.Send(evt);
        }
    }

    private void SendItems(string entityId, JArray items)
    {
        List<KeyValuePair<Conn, int>> targets = new List<KeyValuePair<Conn, int>>();
        lock (_lock)
        {
            _todoItems[entityId] = items.DeepClone();
            foreach (Conn c in _conns)
            {
                int sub;
                if (c.TodoSubs.TryGetValue(entityId, out sub)) targets.Add(new KeyValuePair<Conn, int>(c, sub));
            }
        }
        foreach (KeyValuePair<Conn, int> t in targets)
        {
            t.Key.Send(new JObject { ["id"] = t.Value, ["type"] = "event", ["event"] = new JObject { ["items"] = items.DeepClone() } });
        }
    }

    private void DropConnections()
    {
        List<Conn> conns;
        lock (_lock) { conns = new List<Conn>(_conns); }
        foreach (Conn c in conns) { c.Ws.Abort(); c.Ctx.Response.Abort(); }
    }

    private static void Result(Conn c, int id, JToken result)
    {
        c.Send(new JObject { ["id"] = id, ["type"] = "result", ["success"] = true, ["result"] = result });
    }

    private static void Error(Conn c, int id, string code, string message)
    {
        c.Send(new JObject { ["id"] = id, ["type"] = "result", ["success"] = false, ["error"] = new JObject { ["code"] = code, ["message"] = message } });
    }

    private void Print(string line)
    {
        lock (_lines)
        {
            _lines.Add(line);
            Monitor.PulseAll(_lines);
        }
        Received?.Invoke(line);
    }

    // Dates stay text: the states must go out exactly as written
    private static JToken Parse(string json)
    {
        using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
        {
            return JToken.ReadFrom(reader);
        }
    }

    private static string Now()
    {
        return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);
    }

    private static JObject Context()
    {
        // Home Assistant's context ids are 26-character ULIDs; these are 26 uppercase hex digits
        // cut from a GUID, so they carry no time order.
        return new JObject { ["id"] = Guid.NewGuid().ToString("N").Substring(0, 26).ToUpperInvariant(), ["parent_id"] = null, ["user_id"] = null };
    }

    public static int Main(string[] args)
    {
        int port = 8123;
        string token = null, states = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            else if (args[i] == "--token") token = args[i + 1];
            else if (args[i] == "--states") states = args[i + 1];
        }
        if (token == null || states == null)
        {
            Console.Error.WriteLine("usage: HomeAssistantServer --port <port> --token <token> --states <states.json>");
            return 2;
        }
        HaServer server = new HaServer(states, token);
        server.Received += Write;
        Write("listening on ws://127.0.0.1:" + server.Start(port) + "/api/websocket");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            try { server.Command(line); }
            catch (Exception ex) { Write("error: " + ex.Message); }
        }
        // Standard input closed (as under tests): keep serving until killed
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static void Write(string line)
    {
        lock (Console.Out)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
