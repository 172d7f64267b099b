using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The host's part for the tests: the driver made through EntryPoint, joined to a Home Assistant stand-in on a
// free loopback port, with every value change, event and log line kept.
public sealed class Harness : IDisposable, IDriverLogger, IComponentLogger
{
    public const string Token = "test-token";
    private readonly TextWriter _console;
    private readonly TextWriter _error;
    private readonly LineWriter _log;
    private readonly List<string> _changes = new List<string>();

    public HaServer Server { get; private set; }
    public DriverController Controller { get; private set; }
    public string DriverId { get; private set; }
    public bool DebugOn { get; set; }

    public Harness(string driverId = null, bool connect = true, string statesPath = null)
    {
        // The id is "t" plus 8 hex digits of a new GUID, so each run's /nvram files are apart and
        // Dispose deletes only this driver's files.
        DriverId = driverId ?? "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Server = new HaServer(statesPath ?? Path.Combine(AppContext.BaseDirectory, "sample-states.json"), Token);
        Port = Server.Start(0);
        _console = Console.Out;
        _error = Console.Error;
        _log = new LineWriter();
        // The console is redirected before the controller exists, so every line the driver writes
        // from its construction on lands in LogLines.
        Console.SetOut(_log);
        Console.SetError(_log);
        Controller = new EntryPoint().CreateDriverControllerInstance(
            new DriverControllerCreationArgs(DriverId, AppContext.BaseDirectory, this));
        Controller.ValuesChanged += (s, e) =>
        {
            lock (_changes)
                foreach (var pair in e.Values)
                    _changes.Add(e.ControllerId + " " + pair.Key + " = " + (pair.Value.HasValue ? pair.Value.Value.ToString() : "(none)"));
        };
        Controller.EventRaised += (s, e) => { lock (_changes) _changes.Add("event " + e.ControllerId + " " + e.Event.Id); };
        if (connect)
        {
            Configure("127.0.0.1", Port.ToString(), Token);
            Until(() => Value("$root", "onlineIndicator:isOnline") == "true", "the driver to go online");
            // This wait expects a controller named ha_switch_coffee_machine, so a custom
            // statesPath used with connect must still produce it.
            Until(() => Published("ha_switch_coffee_machine"), "the devices");
        }
    }

    public int Port { get; private set; }

    public IDictionary<string, string> Configure(string host, string port, string token, string key = null)
    {
        var settings = new Dictionary<string, string> { { "_Host_", host }, { "_Port_", port }, { "_Token_", token } };
        if (key != null) settings["_LicenseKey_"] = key;
        return Controller.ApplyConfigurationStep("$root", "Connection", settings).ConfigurationErrorsByItemId;
    }

    // A property's value as the host reads it, or null when it has none.
    public string Value(string controllerId, string propertyId)
    {
        DriverEntityValue? value;
        return Controller.GetState(controllerId).Values.TryGetValue(propertyId, out value) && value.HasValue
            ? value.Value.ToString() : null;
    }

    public DriverEntityCommandResult Do(string controllerId, string commandId, params object[] nameValues)
    {
        var args = new Dictionary<string, DriverEntityValue>();
        for (int i = 0; i + 1 < nameValues.Length; i += 2)
        {
            object v = nameValues[i + 1];
            args[(string)nameValues[i]] = v is bool ? new DriverEntityValue((bool)v)
                : v is string ? new DriverEntityValue((string)v) : new DriverEntityValue(Convert.ToDouble(v));
        }
        DriverEntityCommandResult result = null;
        using (var done = new ManualResetEventSlim())
        {
            Controller.ExecuteCommand(controllerId, commandId, args, r => { result = r; done.Set(); });
            // The callback may come on another thread; with no result after 10 s the test fails,
            // and a result marked Failed fails it with the driver's message.
            Assert.True(done.Wait(10000), commandId + " gave no result");
        }
        Assert.False(result.Failed, commandId + ": " + result.ErrorMessage);
        return result;
    }

    // Waits for the stand-in server to print a line that holds every part, from line `from` on.
    public string Call(string text, int from = 0)
    {
        // Pass a Mark taken before the action as from, so only lines printed after it can match.
        string line = Server.WaitFor(l => l.Contains(text), TimeSpan.FromSeconds(10), from);
        Assert.True(line != null, "the server never got: " + text);
        return line;
    }

    public int Mark { get { return Server.Lines.Count; } }

    public void Until(Func<bool> condition, string what, int ms = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        // The condition is tried before any sleep, so one that already holds returns at once;
        // otherwise it is polled every 20 ms until ms runs out.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }

    // Pushes a state from the stand-in (a new entity id makes a new entity); JSON in it may be written with ' for ".
    public void Push(string entityId, string state, string attributes = "")
    {
        // Every apostrophe becomes a double quote, in the state too: Push("light.a", "on",
        // "{'brightness':5}") sends state light.a on {"brightness":5}. With no attributes, the
        // trailing space is trimmed.
        Server.Command(("state " + entityId + " " + state + " " + attributes).Replace('\'', '"').TrimEnd());
    }

    // Applies a controller's settings as the host does: item, value, item, value ...
    public void Apply(string controllerId, params string[] itemValues)
    {
        var settings = new Dictionary<string, string>();
        for (int i = 0; i + 1 < itemValues.Length; i += 2) settings[itemValues[i]] = itemValues[i + 1];
        Controller.ApplyConfiguration(controllerId, settings);
    }

    public int CallsSince(int from) { return Server.Lines.Skip(from).Count(l => l.StartsWith("call_service")); }

    // A port nothing listens on, so the driver keeps retrying its connection.
    public static string DeadPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port.ToString();
    }

    // Whether the device list the host got holds this controller (it is published after the controllers are added).
    public bool Published(string controllerId)
    {
        // managedDevices is read as text: a controller counts as published once "id": appears in
        // it.
        return (Value("$root", "platform:managedDevices") ?? "").Contains("\"" + controllerId + "\":");
    }

    public List<string> Changes { get { lock (_changes) return new List<string>(_changes); } }

    public bool Changed(string text) { return Changes.Any(c => c.Contains(text)); }

    public List<string> LogLines { get { return _log.Lines; } }

    public bool Logged(string text) { return _log.Lines.Any(l => l.Contains(text)); }

    public void Dispose()
    {
        try { Controller.Dispose(); } catch { }
        Server.Stop();
        Console.SetOut(_console);
        Console.SetError(_error);
        if (Directory.Exists("/nvram"))
            foreach (var file in Directory.GetFiles("/nvram", "HomeAssistant_" + DriverId + "_*"))
                File.Delete(file);
    }

    public IComponentLogger GetComponentLogger(string prefix, string name) { return this; }

    /// <summary>
    /// Debug entries are enabled only while DebugOn is set; every other level always is.
    /// </summary>
    public bool IsEnabled(LogEntryLevel level) { return level != LogEntryLevel.Debug || DebugOn; }

    public void Debug(string format, params object[] args) { }

    // Keeps every console line the driver writes.
    private sealed class LineWriter : TextWriter
    {
        private readonly List<string> _lines = new List<string>();
        private readonly StringBuilder _current = new StringBuilder();

        public override Encoding Encoding { get { return Encoding.UTF8; } }

        public List<string> Lines { get { lock (_lines) return new List<string>(_lines); } }

        public override void Write(char value)
        {
            lock (_lines)
            {
                // A line is stored only when its '\n' arrives, and '\r' is dropped, so text after
                // the last newline stays out of Lines; the base TextWriter routes strings through
                // this method one char at a time.
                if (value == '\n') { _lines.Add(_current.ToString()); _current.Clear(); }
                else if (value != '\r') _current.Append(value);
            }
        }
    }
}
