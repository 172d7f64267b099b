/*
 * Runs the driver in a console host. It reads option pairs from the command line and loads saved
 * per-controller settings from a JSON file. It creates the driver controller, prints its value,
 * event, status and controller-list changes, and hands the driver its root "Connection" settings.
 * It then re-applies saved settings to every known controller and reads commands until "quit" or
 * end of input. The saved map is shared by the console thread and thread-pool work items under
 * SettingsLock, and every "set" rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;

// ===========================================================================
//  Program - the example host: loads the driver, gives it its settings and
//  takes console commands
// ---------------------------------------------------------------------------

public static class Program
{
    /// <summary>
    /// Written by the "debug" command on the console thread and read by ComponentLogger.IsEnabled
    /// on whatever thread logs; volatile makes the latest value visible there.
    /// </summary>
    private static volatile bool _debug;
    private static DriverController _controller;
    private static string _settingsFile;
    /// <summary>
    /// Guards _saved and the file write, because "set" runs on the console thread while ApplySaved
    /// also runs on thread-pool threads for newly added controllers.
    /// </summary>
    private static readonly object SettingsLock = new object();
    // controller id -> item -> value, applied again whenever that controller appears
    private static Dictionary<string, Dictionary<string, string>> _saved;

    public static int Main(string[] argv)
    {
        Dictionary<string, string> options = new Dictionary<string, string>();
        // Arguments are read in pairs, and an unpaired last word is ignored: "--host a --port 1
        // --token t x" drops "x". A repeated option keeps its last value.
        for (int i = 0; i + 1 < argv.Length; i += 2) options[argv[i]] = argv[i + 1];
        if (!options.ContainsKey("--host") || !options.ContainsKey("--port") || !options.ContainsKey("--token"))
        {
            Console.WriteLine("usage: ExampleHost --host <h> --port <p> --token <t> [--key <licence key>] [--id <driver id>] [--settings <file>]");
            return 1;
        }

        string driverId = options.ContainsKey("--id") ? options["--id"] : "example";
        // A relative path is resolved against the working directory once, at start.
        _settingsFile = Path.GetFullPath(options.ContainsKey("--settings") ? options["--settings"] : "example-settings.json");
        // Shape: controller id -> item id -> text value, as written by the "set" command.
        _saved = File.Exists(_settingsFile)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_settingsFile))
            : new Dictionary<string, Dictionary<string, string>>();

        _controller = new EntryPoint().CreateDriverControllerInstance(
            new DriverControllerCreationArgs(driverId, AppContext.BaseDirectory, new HostLogger()));

        // Each handler body runs in Safe, so an exception while printing never reaches the
        // driver's raising code.
        _controller.ValuesChanged += (s, e) => Safe(() =>
        {
            foreach (KeyValuePair<string, DriverEntityValue?> pair in e.Values)
                Console.WriteLine(e.ControllerId + " " + pair.Key + " = " + Text(pair.Key, pair.Value));
        });
        _controller.EventRaised += (s, e) => Safe(() => Console.WriteLine("event " + e.ControllerId + " " + e.Event.Id));
        _controller.StatusChanged += (s, e) => Safe(() => Console.WriteLine("status " + e.ControllerId + " " + e.Status));
        _controller.ControllerIdsChanged += (s, e) => Safe(() =>
        {
            if (e.AddedControllerIds != null && e.AddedControllerIds.Count > 0)
            {
                Console.WriteLine("added " + string.Join(" ", e.AddedControllerIds));
                // Not on the driver's thread: it raises this while holding its own lock.
                List<string> ids = e.AddedControllerIds.ToList();
                ThreadPool.QueueUserWorkItem(_ => Safe(() => { foreach (string id in ids) ApplySaved(id); }));
            }
            if (e.RemovedControllerIds != null && e.RemovedControllerIds.Count > 0)
                Console.WriteLine("removed " + string.Join(" ", e.RemovedControllerIds));
        });

        // The host delivers the saved root settings at every start.
        Dictionary<string, string> connection = new Dictionary<string, string>
        {
            { "_Host_", options["--host"] }, { "_Port_", options["--port"] }, { "_Token_", options["--token"] }
        };
        if (options.ContainsKey("--key")) connection["_LicenseKey_"] = options["--key"];
        // Root settings are not read from the settings file; they come from the command line on
        // every run.
        PrintErrors(_controller.ApplyConfigurationStep("$root", "Connection", connection).ConfigurationErrorsByItemId);
        // Controllers that already exist get their saved settings here; those that appear later
        // get them through the ControllerIdsChanged handler.
        foreach (string id in _controller.ControllerIds.ToList()) ApplySaved(id);

        while (true)
        {
            Console.Write("> ");
            string line = Console.ReadLine();
            // ReadLine gives null at end of input, which ends the loop the same way "quit" does.
            if (line == null) break;
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            // A command that throws prints the exception and the prompt comes back.
            Safe(() => Run(words));
        }

        _controller.Dispose();
        return 0;
    }

    private static void Run(string[] words)
    {
        // The second word is the controller id for most commands; it is null when only one word
        // was typed.
        string id = words.Length > 1 ? words[1] : null;
        switch (words[0])
        {
            case "devices":
                DriverEntityValue? list;
                // When the key is missing, TryGetValue leaves list as null and "no devices" is
                // printed.
                _controller.GetState("$root").Values.TryGetValue("platform:managedDevices", out list);
                if (!list.HasValue)
                {
                    Console.WriteLine("no devices");
                    break;
                }
                // The list is an array of pairs: each key is a device id, and each value is itself
                // an array of field pairs.
                foreach (KeyValuePair<string, DriverEntityValue> device in list.Value.GetValue<KeyValuePair<string, DriverEntityValue>[]>())
                {
                    KeyValuePair<string, DriverEntityValue>[] fields = device.Value.GetValue<KeyValuePair<string, DriverEntityValue>[]>();
                    // Gives the text of the first field with that name, or null when the device
                    // has no such field.
                    Func<string, string> field = name => fields.Where(f => f.Key == name).Select(f => f.Value.ToString()).FirstOrDefault();
                    Console.WriteLine(device.Key + "  \"" + field("name") + "\"  " + field("uxCategory") + "  " + field("model"));
                }
                break;
            case "state":
                // Keys are sorted ordinally so repeated "state" output lines up.
                foreach (KeyValuePair<string, DriverEntityValue?> pair in _controller.GetState(id).Values.OrderBy(p => p.Key, StringComparer.Ordinal))
                    Console.WriteLine(pair.Key + " = " + Text(pair.Key, pair.Value));
                break;
            case "do":
                Dictionary<string, DriverEntityValue> args = new Dictionary<string, DriverEntityValue>();
                // Arguments start at the fourth word. "do x setLevel level=50 on=true" passes
                // level as the double 50 and on as the bool true.
                foreach (KeyValuePair<string, string> pair in Pairs(words, 3)) args[pair.Key] = Value(pair.Value);
                // The result callback may run on another thread; this event lets the console wait
                // for it.
                ManualResetEventSlim done = new ManualResetEventSlim();
                _controller.ExecuteCommand(id, words.Length > 2 ? words[2] : "", args, result => Safe(() =>
                {
                    Console.WriteLine(result.Failed ? "failed " + result.ErrorMessage
                        : result.Value.HasValue ? "ok " + result.Value.Value : "ok");
                    done.Set();
                }));
                // After a timeout the callback can still run later, printing its result and
                // setting the event.
                if (!done.Wait(10000)) Console.WriteLine("no result after 10 s");
                break;
            case "settings":
                ConfigurationStep step = _controller.GetFirstConfigurationStep(id);
                if (step == null)
                {
                    Console.WriteLine("no settings");
                    break;
                }
                ConfigurationValueCollection all = _controller.GetAllConfigurationValues(id);
                Console.WriteLine("step " + step.Id);
                foreach (ConfigurationItem item in step.ConfigurationItems)
                {
                    string current = null;
                    // The value from GetAllConfigurationValues is preferred; the item's own
                    // CurrentValue is used only when that collection lacks the item.
                    if (all == null || all.Values == null || !all.Values.TryGetValue(item.Id, out current))
                        current = item.Value != null ? item.Value.CurrentValue : null;
                    // An empty masked value stays empty, so a blank secret is distinguishable from
                    // a set one.
                    if (item.Value != null && item.Value.IsMasked && !string.IsNullOrEmpty(current)) current = "***";
                    Console.WriteLine("  " + item.Id + " (" + item.ValueType + ") = " + current);
                }
                break;
            case "set":
                Dictionary<string, string> values = Pairs(words, 2);
                // The values are saved whatever errors come back, so they are applied again at the
                // next start and whenever this controller is added.
                PrintErrors(_controller.ApplyConfiguration(id, values).ConfigurationErrorsByItemId);
                lock (SettingsLock)
                {
                    if (!_saved.ContainsKey(id)) _saved[id] = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> pair in values) _saved[id][pair.Key] = pair.Value;
                    // The whole map is rewritten on each "set"; holding the lock keeps ApplySaved
                    // from copying a half-updated entry.
                    File.WriteAllText(_settingsFile, JsonSerializer.Serialize(_saved, new JsonSerializerOptions { WriteIndented = true }));
                }
                break;
            case "config":
                // Changes root connection items for this run only; they are not written to the
                // settings file.
                PrintErrors(_controller.ApplyConfigurationStep("$root", "Connection", Pairs(words, 1)).ConfigurationErrorsByItemId);
                break;
            case "debug":
                // Any word other than "on", or none at all, turns debug logging off.
                _debug = id == "on";
                Console.WriteLine("debug " + (_debug ? "on" : "off"));
                break;
            default:
                Console.WriteLine("commands: devices | state <id> | do <id> <command> [name=value ...] | settings <id>"
                    + " | set <id> item=value ... | config item=value ... | debug on|off | quit");
                break;
        }
    }

    // Re-applies what an earlier run set for this controller, if anything.
    private static void ApplySaved(string controllerId)
    {
        Dictionary<string, string> values;
        lock (SettingsLock)
        {
            // Controllers never set with "set" have no entry and are left alone.
            if (!_saved.TryGetValue(controllerId, out values)) return;
            // The copy lets ApplyConfiguration run outside the lock, while "set" may change the
            // saved entry meanwhile.
            values = new Dictionary<string, string>(values);
        }
        Console.WriteLine("applying saved settings of " + controllerId);
        PrintErrors(_controller.ApplyConfiguration(controllerId, values).ConfigurationErrorsByItemId);
    }

    // name=value words from index 'first' on, split at the first '='
    private static Dictionary<string, string> Pairs(string[] words, int first)
    {
        Dictionary<string, string> pairs = new Dictionary<string, string>();
        for (int i = first; i < words.Length; i++)
        {
            int at = words[i].IndexOf('=');
            // A word without '=' becomes an item with an empty value. "a=b=c" gives item "a" the
            // value "b=c", and a repeated name keeps its last value.
            if (at < 0) pairs[words[i]] = "";
            else pairs[words[i].Substring(0, at)] = words[i].Substring(at + 1);
        }
        return pairs;
    }

    private static DriverEntityValue Value(string text)
    {
        double number;
        // Only lowercase "true" and "false" become bools; "True" fails both checks and stays text.
        if (text == "true" || text == "false") return new DriverEntityValue(text == "true");
        // Parsed with the invariant culture, so "1.5" is 1.5 whatever the machine's locale. Whole
        // numbers also become doubles, and "1e3" becomes 1000.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return new DriverEntityValue(number);
        return new DriverEntityValue(text);
    }

    // The UI definition's long text is shown by its length only.
    private static string Text(string propertyId, DriverEntityValue? value)
    {
        if (!value.HasValue) return "(none)";
        string text = value.Value.ToString();
        // The UI definition is printed only as its length.
        return propertyId == "extension:uiDefinition" ? "(" + text.Length + " characters)" : text;
    }

    private static void PrintErrors(IDictionary<string, string> errors)
    {
        // A missing or empty error map counts as success.
        if (errors == null || errors.Count == 0)
        {
            Console.WriteLine("ok");
            return;
        }
        foreach (KeyValuePair<string, string> error in errors) Console.WriteLine("error " + error.Key + ": " + error.Value);
    }

    // An exception in a handler or command is printed, never thrown.
    private static void Safe(Action action)
    {
        try { action(); }
        catch (Exception e) { Console.WriteLine("exception: " + e.GetType().Name + ": " + e.Message); }
    }

    // The host's logging: one component logger per prefix and name, debug switched from the console.
    private sealed class HostLogger : IDriverLogger
    {
        public IComponentLogger GetComponentLogger(string prefix, string name)
        {
            // The tag combines prefix and name with no separator: prefix "A" and name "B" give
            // "[AB] ".
            return new ComponentLogger("[" + prefix + name + "] ");
        }
    }

    private sealed class ComponentLogger : IComponentLogger
    {
        private readonly string _tag;

        public ComponentLogger(string tag)
        {
            _tag = tag;
        }

        public bool IsEnabled(LogEntryLevel level)
        {
            // Only debug-level entries depend on the console switch; every other level is always
            // enabled.
            return level != LogEntryLevel.Debug || _debug;
        }

        public void Debug(string format, params object[] args)
        {
            // string.Format runs only when arguments are given, so a message containing braces and
            // no arguments is printed as it is.
            Console.WriteLine(_tag + (args == null || args.Length == 0 ? format : string.Format(format, args)));
        }
    }
}
