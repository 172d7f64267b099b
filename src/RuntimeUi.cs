using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Helpers;

//================================================================================================
//  File:    RuntimeUi.cs
//  Purpose: One place for everything a driver adds at run time.
//================================================================================================
// Every driver ends up doing the same handful of things: register a read-only value, register an
// editable value and a setter for it, register a button, register an action that takes a value,
// and push a new value onto one that is already there.  The ceremony is the same every time:
//
//     cached property: property bag id, definition, metadata, value
//     delegate command: command id, definition, metadata, method, parameter ids
//
// ...plus a lock and a "did anything change" check so the gateway does not get spammed.  With
// this class each of those is one line, and there is only one copy of the casing and parsing
// detail that commands and actions agree on.
//
// Until the host has registered the properties (Registered), pushed values are only cached;
// after that every change is also announced to the host.
//*************************************************************************************************
public class RuntimeUi
{
    private readonly Action<string, CachedPropertyInstance> _addProperty;
    private readonly Action<string, DelegateCommandInstance> _addCommand;
    private readonly Action<string, DriverEntityValue> _notify;
    private readonly string _owner;

    private readonly Dictionary<string, CachedPropertyInstance> _props = new Dictionary<string, CachedPropertyInstance>();
    private readonly Dictionary<string, string> _last = new Dictionary<string, string>();
    private readonly object _lock = new object();

    //-------------------------------------------------------------------------------------------
    public RuntimeUi(string owner,
                     Action<string, CachedPropertyInstance> addProperty,
                     Action<string, DelegateCommandInstance> addCommand,
                     Action<string, DriverEntityValue> notify)
    {
        _owner      = owner;
        _addProperty = addProperty;
        _addCommand  = addCommand;
        _notify      = notify;
    }

    //-------------------------------------------------------------------------------------------
    // True once the host has registered the properties; until then there is nothing to push to.
    public bool Registered { get; set; }

    //*************************************************************************************************
    // Properties of each type.
    //*************************************************************************************************
    public void AddText(string id, string value)
    {
        // The key carries a type prefix so that a text "True" and a Boolean true never compare
        // equal when a later push checks for a change.
        Add(id, new DriverEntityTypeDefinition(DriverEntityValueType.String), new DriverEntityValue(value), "s:" + value);
    }

    public void AddBool(string id, bool value)
    {
        Add(id, new DriverEntityTypeDefinition(DriverEntityValueType.Boolean), new DriverEntityValue(value), "b:" + value);
    }

    public void AddNumber(string id, double min, double max, double step, double value)
    {
        AddNumber(id, new DriverEntityValueRange(min, max, step), value);
    }

    public void AddNumber(string id, DriverEntityValueRange range, double value)
    {
        Add(id, new DriverEntityTypeDefinition(DriverEntityValueType.Number, default(DriverEntityValueType), null, range),
            new DriverEntityValue(value), NumberKey(value));
    }

    // The same options are both what the value has to be one of and what the dropdown shows.
    public void AddOptions(string id, IList<KeyValuePair<string, string>> options, string value)
    {
        List<DriverEntityAvailableValue> available = new List<DriverEntityAvailableValue>();
        foreach (KeyValuePair<string, string> option in options)
        {
            available.Add(new DriverEntityAvailableValue(option.Key, new DriverEntityLocalizedString(option.Value, option.Value)));
        }
        // An empty option list still yields a valid dropdown: a single "none" entry, which also
        // becomes the value, since the value has to be one of the options.
        if (available.Count == 0)
        {
            available.Add(new DriverEntityAvailableValue("none", new DriverEntityLocalizedString("-"), true));
            value = "none";
        }

        Add(id, new DriverEntityTypeDefinition(DriverEntityValueType.String, default(DriverEntityValueType), null, null, null, available),
            new DriverEntityValue(value), "s:" + value);
    }

    // A command that sets a property: "setLevel" for "level", with a single "value" parameter.
    public void AddSetter(string propertyId, DriverEntityValueType type, Action<DriverEntityValue> action)
    {
        // The command ID is "set" plus the property ID with its first letter upper-cased, so
        // "level" gives "setLevel"; an empty property ID throws here.
        string commandId = "set" + char.ToUpperInvariant(propertyId[0]) + propertyId.Substring(1);
        DriverEntityParameterDefinition parameter = new DriverEntityParameterDefinition(
            new DriverEntityLocalizedString("Value"), null, new DriverEntityTypeDefinition(type));
        DriverEntityCommandDefinition definition = new DriverEntityCommandDefinition(
            new Dictionary<string, DriverEntityParameterDefinition> { { "value", parameter } },
            null, null, new DriverEntityLocalizedString("Set " + propertyId));

        // Exceptions from the setter are logged, not rethrown, and the host is always told the
        // command finished, so one bad value cannot leave the host waiting.
        DelegateCommandInstance.ExecuteMethod execute = delegate(string id, object instance, IDictionary<string, DriverEntityValue> args,
            EntityTypeLookup lookup, Action<DriverEntityCommandResult> done)
        {
            try
            {
                DriverEntityValue value;
                // A call without a "value" argument does nothing and still reports completion.
                if (args != null && args.TryGetValue("value", out value))
                {
                    action(value);
                }
            }
            catch (Exception e)
            {
                Log.Error(_owner + ": " + id + " FAILED: " + e.Message);
            }
            // The result is the same whether or not the action threw; failures show only in the
            // log.
            if (done != null) { done(new DriverEntityCommandResult(false)); }
        };
        // The parameter ID list has to match the "value" key in the definition above, or the
        // argument is not handed through.
        _addCommand(commandId, new DelegateCommandInstance(commandId, definition, new DriverEntityCommandMetadata(false, false), execute, new[] { "value" }));
    }

    //*************************************************************************************************
    // Commands and actions.
    //*************************************************************************************************
    public void AddPageCommand(string commandId, Action action)
    {
        DriverEntityCommandDefinition definition = new DriverEntityCommandDefinition(
            new Dictionary<string, DriverEntityParameterDefinition>(), null, null, new DriverEntityLocalizedString(commandId));

        DelegateCommandInstance.ExecuteMethod execute = delegate(string id, object instance, IDictionary<string, DriverEntityValue> args,
            EntityTypeLookup lookup, Action<DriverEntityCommandResult> done)
        {
            try { action(); }
            catch (Exception e) { Log.Error(_owner + ": " + id + " FAILED: " + e.Message); }
            if (done != null) { done(new DriverEntityCommandResult(false)); }
        };
        _addCommand(commandId, new DelegateCommandInstance(commandId, definition, new DriverEntityCommandMetadata(false, false), execute, new string[0]));
    }

    public void AddAction(string commandId, string name,
                          Dictionary<string, DriverEntityParameterDefinition> parameters,
                          Action<IDictionary<string, DriverEntityValue>> action)
    {
        DriverEntityCommandDefinition definition = new DriverEntityCommandDefinition(
            parameters ?? new Dictionary<string, DriverEntityParameterDefinition>(), null, null, new DriverEntityLocalizedString(name));

        DelegateCommandInstance.ExecuteMethod execute = delegate(string id, object instance, IDictionary<string, DriverEntityValue> args,
            EntityTypeLookup lookup, Action<DriverEntityCommandResult> done)
        {
            try
            {
                Log.Debug("CH -> " + _owner + ": action " + id);
                action(args);
            }
            catch (Exception e)
            {
                Log.Error(_owner + ": " + id + " FAILED: " + e.Message);
            }
            if (done != null) { done(new DriverEntityCommandResult(false)); }
        };

        string[] ids = parameters != null ? new List<string>(parameters.Keys).ToArray() : new string[0];
        // Actions get different metadata from setters and page commands; the parameter IDs passed
        // are taken from the same dictionary as the definition, so they always agree.
        _addCommand(commandId, new DelegateCommandInstance(commandId, definition, new DriverEntityCommandMetadata(true, false), execute, ids));
    }

    public void AddNumberAction(string commandId, string name, string valueName, double min, double max, double step, Action<double> send)
    {
        Dictionary<string, DriverEntityParameterDefinition> parameters = new Dictionary<string, DriverEntityParameterDefinition>();
        parameters["value"] = NumberParameter(valueName, min, max, step);

        AddAction(commandId, name, parameters, delegate(IDictionary<string, DriverEntityValue> args)
        {
            DriverEntityValue value;
            if (args != null && args.TryGetValue("value", out value))
            {
                // The value is clamped to the range whatever the host sends, e.g. min 0, max 100
                // and 150 arriving gives 100; step is not enforced here.
                send(Math.Max(min, Math.Min(max, NumberArg(value))));
            }
        });
    }

    // The parameter on its own, for actions with more than just a value.
    public static DriverEntityParameterDefinition NumberParameter(string name, double min, double max, double step)
    {
        return new DriverEntityParameterDefinition(new DriverEntityLocalizedString(name), null,
            new DriverEntityTypeDefinition(DriverEntityValueType.Number, default(DriverEntityValueType), null,
                new DriverEntityValueRange(min, max, step)));
    }

    // An action whose value is one of the given options, shown as a dropdown.  A value that does
    // not match one of the options is logged and ignored.
    public void AddChoiceAction(string commandId, string name, string valueName,
                                IList<KeyValuePair<string, string>> options,
                                Action<string> send)
    {
        // With no options the action is not registered at all, unlike AddOptions, which falls back
        // to "none".
        if (options.Count == 0)
        {
            return;
        }

        List<DriverEntityAvailableValue> available = new List<DriverEntityAvailableValue>();
        foreach (KeyValuePair<string, string> option in options)
        {
            available.Add(new DriverEntityAvailableValue(option.Key, new DriverEntityLocalizedString(option.Value, option.Value)));
        }

        DriverEntityParameterDefinition parameter = new DriverEntityParameterDefinition(new DriverEntityLocalizedString(valueName), null,
            new DriverEntityTypeDefinition(DriverEntityValueType.String, default(DriverEntityValueType), null, null, null, available));

        Dictionary<string, DriverEntityParameterDefinition> parameters = new Dictionary<string, DriverEntityParameterDefinition>();
        parameters["value"] = parameter;

        // A copy is taken so later changes to the caller's list do not alter what the action
        // accepts.
        List<KeyValuePair<string, string>> known = new List<KeyValuePair<string, string>>(options);
        AddAction(commandId, name, parameters, delegate(IDictionary<string, DriverEntityValue> args)
        {
            DriverEntityValue value;
            // A missing or non-text argument becomes "", which MatchOption always rejects, so it
            // is logged as not one of the options.
            string text = args != null && args.TryGetValue("value", out value) ? TextArg(value) : "";
            string chosen = MatchOption(known, text);
            if (chosen == null)
            {
                List<string> labels = new List<string>();
                foreach (KeyValuePair<string, string> option in known) { labels.Add(option.Value); }
                Log.Error(_owner + ": " + name + " \"" + text + "\" is not one of: " + string.Join(", ", labels.ToArray()));
                return;
            }
            send(chosen);
        });
    }

    // Matches on the ID or the label, ignoring case and anything that is not a letter or a digit,
    // so "enter-driveway", "Enter driveway" and "ENTERDRIVEWAY" all find "enter_driveway".
    private static string MatchOption(List<KeyValuePair<string, string>> options, string text)
    {
        string wanted = Simplify(text);
        // Text with no letters or digits never matches, even an option whose ID would also
        // simplify to empty.
        if (wanted.Length == 0)
        {
            return null;
        }
        foreach (KeyValuePair<string, string> option in options)
        {
            if (Simplify(option.Key) == wanted || Simplify(option.Value) == wanted)
            {
                // The ID is returned even when the match was on the label, so send always receives
                // an option ID.
                return option.Key;
            }
        }
        return null;
    }

    private static string Simplify(string text)
    {
        System.Text.StringBuilder result = new System.Text.StringBuilder();
        string source = text ?? "";
        for (int i = 0; i < source.Length; i++)
        {
            char current = source[i];
            if (char.IsLetterOrDigit(current))
            {
                result.Append(char.ToLowerInvariant(current));
            }
        }
        return result.ToString();
    }

    //*************************************************************************************************
    // Pushing a new value.  Returns false when the property is unknown or its value has not
    // changed.
    //*************************************************************************************************
    public bool PushText(string id, string value)
    {
        // Null is stored as "", so pushing null after "" counts as no change.
        value = value ?? "";
        return Push(id, new DriverEntityValue(value), "s:" + value);
    }

    public bool PushBool(string id, bool value)
    {
        return Push(id, new DriverEntityValue(value), "b:" + value);
    }

    public bool PushNumber(string id, double value)
    {
        return Push(id, new DriverEntityValue(value), NumberKey(value));
    }

    // After an import that replaced the whole device, every registered property has to be
    // re-announced or the host believes what it believed before the import.
    public void Repush(IEnumerable<string> ids)
    {
        if (!Registered)
        {
            return;
        }
        foreach (string id in ids)
        {
            CachedPropertyInstance property;
            // IDs that were never added, or whose value is empty, are skipped; the change-check
            // keys are left as they are.
            if (_props.TryGetValue(id, out property) && property.Value.HasValue)
            {
                _notify(id, property.Value.Value);
            }
        }
    }

    //*************************************************************************************************
    // Reading an argument, whatever type it arrives as.
    //*************************************************************************************************
    public static double NumberArg(DriverEntityValue value)
    {
        // Each type is tried in turn and a failed conversion is swallowed; anything unreadable
        // ends up as 0.
        try { return value.GetValue<double>(); } catch { }
        try { return value.GetValue<long>(); } catch { }
        double result;
        return double.TryParse(TextArg(value), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
    }

    public static string TextArg(DriverEntityValue value)
    {
        try { return value.GetValue<string>(); } catch { return ""; }
    }

    // A Boolean, or else the text "true".
    public static bool BoolArg(DriverEntityValue value)
    {
        try { return value.GetValue<bool>(); } catch { }
        // Only the exact lower-case text "true" counts; "True" or "1" as text gives false.
        return TextArg(value) == "true";
    }

    //*************************************************************************************************
    private void Add(string id, DriverEntityTypeDefinition type, DriverEntityValue initial, string key)
    {
        // Every property is registered read-only from the host's side; changes come through setter
        // commands.
        CachedPropertyInstance property = new CachedPropertyInstance(
            new DriverEntityPropertyDefinition(new DriverEntityLocalizedString(id), null, type, null, null, null, null),
            new DriverEntityPropertyMetadata(false, true, false));
        property.Value = initial;

        _addProperty(id, property);
        // Adding the same ID again replaces the cached instance and its change key, so the next
        // push compares with the new initial value.
        _props[id] = property;
        _last[id] = key;
    }

    private bool Push(string id, DriverEntityValue value, string key)
    {
        CachedPropertyInstance property;
        // The lookup is outside the lock, so properties should all be added before pushes can
        // arrive from other threads.
        if (!_props.TryGetValue(id, out property))
        {
            return false;
        }

        lock (_lock)
        {
            string previous;
            // Only the key is compared, so a push equal to the last one, including the initial
            // value, sends nothing and returns false.
            if (_last.TryGetValue(id, out previous) && previous == key)
            {
                return false;
            }
            _last[id] = key;
            property.Value = value;
        }

        // The notify call is made outside the lock so a slow host does not hold up other pushes;
        // before registration the value is only cached.
        if (Registered)
        {
            _notify(id, value);
        }
        return true;
    }

    private static string NumberKey(double value)
    {
        // "R" round-trips the double, so values that differ in any bit get different keys and
        // count as a change.
        return "n:" + value.ToString("R", CultureInfo.InvariantCulture);
    }
}
