using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;
using Newtonsoft.Json.Linq;

/// <summary>
/// A Home Assistant select helper (input_select), shown in the driver's Selects
/// group. The page's option list follows the helper; the Select option action
/// keeps the options it was built with.
/// </summary>
public class HaSelect : HaMemberDevice, IHasCapabilities
{
    public const string Domain = "select";
    public const string HelperDomain = "input_select";
    public const string UiDefinitionFile = "Select.xml";
    public const string Icon = "icSettings";
    readonly RuntimeUi _ui;
    readonly CapabilityTracker _capabilities;
    static readonly string[] CapabilityKeys =
        { "options" };

    readonly object _lock = new object();
    string _state;
    List<string> _options = new List<string>();

    public HaSelect(string controllerId, string entityId, HaEntityState initialState,
        Func<string, JObject, bool> call, string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        _ui = new RuntimeUi(entityId,
            (id, p) => AddProperty(this, id, p),
            (id, c) => AddCommand(this, id, c),
            (id, v) => NotifyPropertyChanged(id, v));
        // A missing initial state leaves attributes null, which the capability and option reads
        // below receive as is.
        var attributes = initialState != null ? initialState.Attributes : null;
        _capabilities = new CapabilityTracker(
            HaAttributes.CapabilitiesOf(attributes, CapabilityKeys));
        _options = HaAttributes.ListOf(attributes, "options");
        Options = ToItems(_options);

        _ui.AddText("currentOption", "");
        _ui.AddBool("hasOptions", _options.Count > 0);
        var items = new List<KeyValuePair<string, string>>();
        foreach (var option in _options) items.Add(new KeyValuePair<string, string>(option, option));
        // The action's choices are fixed here from the constructor's options; later changes reach
        // only the Options property and hasOptions, not this list.
        _ui.AddChoiceAction("setOption", "Select option",
            "Option", items, SelectOption);
        _ui.AddAction("previous", "Previous option", null, args => Previous());
        _ui.AddAction("next", "Next option", null, args => Next());

        _state = initialState != null ? initialState.State : null;
        _ui.PushText("currentOption", CurrentOption(_state));
        Status = StatusText(_state);
        TileIcon = Icon;
        // Registration is set only after every property and action has been added and the first
        // values pushed.
        _ui.Registered = true;
    }

    public override GroupKind GroupKind { get { return GroupKind.Selects; } }
    public override Definitions.DeviceUxCategory Category { get { return Definitions.DeviceUxCategory.Other; } }
    public override string Model { get { return "Select"; } }

    public string Capabilities { get { return _capabilities.Latest; } }

    public bool TakeCapabilitiesChanged() { return _capabilities.TakeChanged(); }

    /// <summary>Fed to the page so the Select option dropdown lists the helper's options now.</summary>
    [EntityProperty]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Options { get; private set; }

    /// <summary>Selects the named option.</summary>
    [EntityCommand(Id = "selectOption")]
    public void SelectOptionCommand(string option) { SelectOption(option); }

    /// <summary>Set the helper to the named option.</summary>
    public void SelectOption(string option)
    {
        // Null or empty options are ignored so that no select_option call goes out without an
        // option.
        if (string.IsNullOrEmpty(option)) return;
        var data = new JObject();
        data["option"] = option;
        Call("select_option", data);
    }

    /// <summary>Step to the option before the current one (the helper's select_previous).</summary>
    public void Previous() { Call("select_previous", null); }

    /// <summary>Step to the option after the current one (the helper's select_next).</summary>
    public void Next() { Call("select_next", null); }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        var attributes = state != null ? state.Attributes : null;
        // Capability changes are noted only for updates that come from Home Assistant, so local
        // echoes never flag the options as changed.
        if (fromHa && attributes != null &&
            _capabilities.Note(HaAttributes.CapabilitiesOf(attributes, CapabilityKeys)))
        {
            Log.Info(EntityId + ": its options changed in Home Assistant. The page's list follows at once; the Select option action keeps the old ones until the driver restarts.");
        }

        // A null list means the update carried no "options" attribute; the known list is then kept
        // rather than cleared, so a state-only update never empties the dropdown.
        var options = attributes != null && attributes["options"] != null
            ? HaAttributes.ListOf(attributes, "options")
            : null;
        var optionsChanged = false;
        lock (_lock)
        {
            // State and options are written under the lock so a concurrent update cannot
            // interleave them.
            _state = state != null ? state.State : null;
            // The list is replaced and announced only when its content or order differs, so an
            // identical list in every state update does not re-push the page's dropdown.
            if (options != null && !SameList(options, _options))
            {
                _options = options;
                optionsChanged = true;
            }
        }

        // The current option, option list and hasOptions are batched so the page sees them change
        // together.
        using (PropertyChangeTracker.StartBatchedUpdate(false))
        {
            _ui.PushText("currentOption", CurrentOption(_state));
            if (optionsChanged)
            {
                // The local list is used rather than _options, which another update may have
                // replaced since the lock was released.
                Options = ToItems(options);
                NotifyPropertyChanged("options", OptionsValue(Options));
                _ui.PushBool("hasOptions", options.Count > 0);
            }
        }

        if (SetStatus(StatusText(_state))) Log.Debug(EntityId + " status: " + Status);
        NotifyChanged();
    }

    void Call(string service, JObject data)
    {
        // Data is written compactly on one line; calls without data log the service name alone.
        Log.Debug("CH -> " + EntityId + ": " + service + (data != null
            ? " " + data.ToString(Newtonsoft.Json.Formatting.None) : ""));
        CallService(service, data);
    }

    /// <summary>The helper's current option, or "" when it does not hold one of its options yet.</summary>
    static string CurrentOption(string state)
    {
        // "unknown" and "unavailable" are Home Assistant placeholders rather than options, so the
        // page shows nothing for them.
        return state == null || state == "unknown" || state == "unavailable"
            ? "" : state;
    }

    /// <summary>The helper's current option; an unavailable or unheld one is shown plainly instead.</summary>
    static string StatusText(string state)
    {
        // Null gives an empty status, while the two placeholders are capitalised for display; any
        // other state is the option itself.
        if (state == null) return "";
        if (state == "unavailable") return "Unavailable";
        return state == "unknown" ? "Unknown" : state;
    }

    static SelectOptionItem[] ToItems(List<string> options)
    {
        // The item array has the same length and order as the list, one item per option.
        var items = new SelectOptionItem[options.Count];
        for (var i = 0; i < options.Count; i++) items[i] = new SelectOptionItem(options[i]);
        return items;
    }

    /// <summary>
    /// The option list as a driver value: an array of { name } objects.
    /// </summary>
    public static DriverEntityValue OptionsValue(SelectOptionItem[] options)
    {
        var items = new DriverEntityValue[options.Length];
        for (var i = 0; i < options.Length; i++)
            items[i] = new DriverEntityValue(new[]
            {
                new KeyValuePair<string, DriverEntityValue>(
                    "name", new DriverEntityValue(options[i].Name ?? ""))
            });
        return new DriverEntityValue(items);
    }

    static bool SameList(List<string> a, List<string> b)
    {
        // The comparison is ordinal and order-sensitive; the same options reordered count as a
        // change.
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
}

/// <summary>
/// An entry of an entity's option list, with a name (the option).
/// </summary>
public class SelectOptionItem : ExtensionObject
{
    public SelectOptionItem(string name) { Name = name; }

    [EntityProperty]
    public string Name { get; set; }
}
