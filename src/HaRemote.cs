/*
 * HaRemote shows one Home Assistant remote as a Crestron Home device with a power switch, its
 * current activity, up to ten activity buttons and a "Set activity" action over the whole list.
 * The activity list is read once, from the initial state's attributes, in the constructor. Later
 * states only log a changed list and otherwise repaint the switch, activity text, status and icon.
 * Every command goes through Call, which sends the service and then repushes the power switch
 * either after RecheckMs or, on failure, at once.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Linq;

/// <summary>One remote entity (remote.*) shown individually in the UX 360 app (power on/off and its activities).</summary>
public class HaRemote : HaMemberDevice, IHasCapabilities
{
    public const string Domain = "remote";

    /// <summary>
    /// The Crestron Home page: the power switch, the current activity and up to ten buttons that
    /// start an activity directly.
    /// </summary>
    public const string UiDefinitionFile = "Remote.xml";

    /// <summary>The supported_features flag for activities.</summary>
    private const long FeatureActivity = 4;

    /// <summary>The page's activity buttons.</summary>
    public const int MaxActivities = 10;

    /// <summary>
    /// How long after a request the power switch is pushed again.
    /// </summary>
    private const int RecheckMs = 5000;
    private const string IconOn = "icRemoteRegular";
    private const string IconOff = "icGenericDeviceOff";

    /// <summary>The events a program can subscribe to.</summary>
    public const string TurnedOnEvent = "turnedOn";
    public const string TurnedOffEvent = "turnedOff";

    private readonly RuntimeUi _ui;
    private readonly CapabilityTracker _capabilities;
    private readonly List<string> _activities;
    private readonly RestartableTimer _recheck;

    public HaRemote(string controllerId, string entityId, HaEntityState initialState, Func<string, JObject, bool> call,
                    string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, logger));

        _ui = new RuntimeUi(entityId, (id, p) => AddProperty(this, id, p), (id, c) => AddCommand(this, id, c),
                            (id, v) => NotifyPropertyChanged(id, v));
        _recheck = new RestartableTimer(RecheckMs, PushWritable);

        // The activity list is read once (activity_list); the page's buttons hold the first ten,
        // "Set activity" has the whole list as choices.
        JObject uiAttributes = initialState != null ? initialState.Attributes : null;
        _capabilities = new CapabilityTracker(HaAttributes.CapabilitiesOf(uiAttributes, CapabilityKeys));
        // The feature number arrives as a double and is truncated to long for the bit test; a
        // missing value counts as 0.
        long features = (long)(HaAttributes.NumberOf(uiAttributes, "supported_features") ?? 0);
        // The list is taken when supported_features has the activity bit (value & 4) or when the
        // attributes carry activity_list at all. Otherwise the page gets no activity buttons and
        // the action gets no choices.
        _activities = ((features & FeatureActivity) != 0 || (uiAttributes != null && uiAttributes["activity_list"] != null))
                      ? HaAttributes.ListOf(uiAttributes, "activity_list") : new List<string>();
        if (_activities.Count > MaxActivities)
        {
            Log.Info(entityId + ": " + _activities.Count + " activities, the Crestron Home page shows the first "
                     + MaxActivities + " (the Set activity action has them all)");
        }

        _ui.AddBool("isOn", false);                          // The power switch
        _ui.AddText("currentActivity", "");                  // The activity the remote is running
        _ui.AddBool("hasActivities", _activities.Count > 0);
        for (int i = 0; i < MaxActivities; i++)
        {
            string n = (i + 1).ToString();
            // Labels and visibility are fixed here; slots past the list stay blank and hidden for
            // the driver's lifetime.
            _ui.AddText("activity" + n + "Label", i < _activities.Count ? _activities[i] : "");
            _ui.AddBool("activity" + n + "Visible", i < _activities.Count);
            // A per-iteration copy, because a C# for loop shares i across closures, so every
            // button would otherwise see the final value 10.
            int index = i;                                   // One command per page button
            _ui.AddPageCommand("activity" + n, delegate() { StartActivity(index); });
        }
        _ui.AddSetter("isOn", DriverEntityValueType.Boolean, v => SetOn(RuntimeUi.BoolArg(v)));

        var activityChoices = new List<KeyValuePair<string, string>>();
        foreach (string activity in _activities)
        {
            activityChoices.Add(new KeyValuePair<string, string>(activity, activity));
        }
        // Each choice's key and label are both the activity name, so the chosen key is the name
        // sent to Home Assistant.
        _ui.AddChoiceAction("setActivity", "Set activity", "Activity", activityChoices, StartActivity);

        DeclareEvent(TurnedOnEvent, "Turned on");
        DeclareEvent(TurnedOffEvent, "Turned off");

        // Set directly here; later updates go through SetStatus so that notification happens only
        // on a real change.
        Status = StatusOf(initialState);                     // "On · Watch TV" while it runs one
        TileIcon = IconOf(initialState);

        PushValues(initialState);
        _ui.Registered = true;
    }

    public override GroupKind GroupKind { get { return global::GroupKind.Remotes; } }

    public override Definitions.DeviceUxCategory Category { get { return Definitions.DeviceUxCategory.Other; } }
    public override string Model { get { return "Remote"; } }

    // The attributes this page is built from.
    public string Capabilities { get { return _capabilities.Latest; } }

    public bool TakeCapabilitiesChanged() { return _capabilities.TakeChanged(); }

    /// <summary>The program commands.</summary>
    [EntityCommand(Id = "on"), EntityCommandMetadata(Programmable = true)]
    public void On() { SetOn(true); }

    [EntityCommand(Id = "off"), EntityCommandMetadata(Programmable = true)]
    public void Off() { SetOn(false); }

    [EntityCommand(Id = "toggle"), EntityCommandMetadata(Programmable = true)]
    public void Toggle() { Call("toggle", null); }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        if (fromHa && state != null && state.Attributes != null
            && _capabilities.Note(HaAttributes.CapabilitiesOf(state.Attributes, CapabilityKeys)))
        {
            Log.Info(EntityId + ": its activities changed in Home Assistant. The Crestron Home page and actions keep the old ones until the driver restarts.");
        }

        // Runs before the repaint, with "on" and "off" as the end states that map to the turnedOn
        // and turnedOff events.
        NoteEndState(state, fromHa, "on", "off", TurnedOnEvent, TurnedOffEvent);

        using (PropertyChangeTracker.StartBatchedUpdate())
        {
            PushValues(state);
        }

        // Only a status text change triggers NotifyChanged; an icon change alone does not.
        bool changed = SetStatus(StatusOf(state));
        SetTileIcon(IconOf(state));
        if (changed) { NotifyChanged(); }
    }

    private static readonly string[] CapabilityKeys = { "activity_list", "supported_features" };

    private static readonly string[] WritableIds = { "isOn" };

    private void PushValues(HaEntityState state)
    {
        // The switch is on only for the exact state "on"; a null, "unavailable" or any other state
        // reads as off.
        _ui.PushBool("isOn", state != null && state.State == "on");
        _ui.PushText("currentActivity", CurrentActivity(state) ?? "");
    }

    private void SetOn(bool on)
    {
        Call(on ? "turn_on" : "turn_off", null);
    }

    private void StartActivity(int index)
    {
        // An index past the list does nothing, so a hidden button slot cannot send a request.
        if (index < _activities.Count) { StartActivity(_activities[index]); }
    }

    private void StartActivity(string activity)
    {
        var data = new JObject();
        data["activity"] = activity;
        // An activity is started through turn_on with an activity field, for example
        // {"activity":"Watch TV"}, which also powers the remote on.
        Call("turn_on", data);
    }

    /// <summary>Sends a command and schedules the power switch's refresh.</summary>
    private void Call(string service, JObject data)
    {
        Log.Debug("CH -> " + EntityId + ": " + service + (data != null ? " " + data.ToString(Newtonsoft.Json.Formatting.None) : ""));
        // CallService's result decides whether the app's switch is trusted until the later recheck
        // or corrected straight away.
        if (CallService(service, data))
        {
            _recheck.Restart();                              // The power switch is pushed again later
        }
        else
        {
            // Repushed immediately so the app's switch does not keep a change that Home Assistant
            // never received.
            PushWritable();                                  // The request failed, the remote did not change
        }
    }

    /// <summary>Pushes the power switch again.</summary>
    private void PushWritable()
    {
        try
        {
            _ui.Repush(WritableIds);
        }
        catch (Exception exception)
        {
            Log.Error("Refreshing " + EntityId + " FAILED: " + exception.Message);
        }
    }

    private static string CurrentActivity(HaEntityState state)
    {
        string activity = state != null ? HaAttributes.TextOf(state.Attributes, "current_activity") : null;
        // An empty activity or "PowerOff" yields null, so the status shows the power text alone.
        return !string.IsNullOrEmpty(activity) && activity != "PowerOff" ? activity : null;   // The default when it's off
    }

    private static string StatusOf(HaEntityState state)
    {
        string power = HaMemberDevice.StatusText(state, new[] { "on", "off" });
        string activity = CurrentActivity(state);
        // For example, state "on" with current_activity "Watch TV" gives "On · Watch TV". State
        // "off" gives the power text alone even when an activity is still reported.
        return state != null && state.State == "on" && activity != null ? power + " · " + activity : power;
    }

    private static string IconOf(HaEntityState state)
    {
        // Any state but "on", including unavailable or a missing state, shows the off icon.
        return state != null && state.State == "on" ? IconOn : IconOff;
    }

}
