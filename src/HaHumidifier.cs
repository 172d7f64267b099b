/*
 * Wraps one Home Assistant humidifier entity for a Crestron Home page. The constructor reads the
 * humidity range, modes and supported features from the initial attributes, and registers page
 * properties, setters and actions through RuntimeUi. Later states arrive through UpdateState,
 * which uses Apply and PushValues to set page values, status text and tile icon. Slider moves are
 * debounced: SetTarget stores a pending value, SendPending sends it, and a feedback hold keeps
 * Home Assistant's target off the slider meanwhile. Every service call goes through Call, which
 * re-pushes the page's settings after the call, at once if it fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Linq;

/// <summary>
/// A humidifier or dehumidifier. The page shows what it is doing now (Humidifying, Drying, On or Off)
/// and its current humidity, shows and sets the target humidity with a slider, shows and sets its mode
/// with a combo, and turns it on or off.
/// </summary>
public class HaHumidifier : HaMemberDevice, IHasCapabilities
{
    public const string Domain = "humidifier";
    public const string UiDefinitionFile = "Humidifier.xml";

    /// <summary>
    /// Bit in supported_features that marks mode support; without it the mode list stays empty.
    /// </summary>
    private const long FeatureModes = 1;

    /// <summary>
    /// Debounce before sending a slider value, how long Home Assistant's target is kept off the
    /// slider, and the wait before re-pushing settings after a call.
    /// </summary>
    private const int SendDelayMs = 700;
    private const int FeedbackHoldMs = 2500;
    private const int RecheckMs = 5000;
    private const string IconOn = "icHumidifying";
    private const string IconOff = "icGenericDeviceOff";

    public const string TurnedOnEvent = "turnedOn";
    public const string TurnedOffEvent = "turnedOff";

    private static readonly string[] CapabilityKeys =
    {
        "available_modes", "min_humidity", "max_humidity", "supported_features"
    };

    /// <summary>
    /// The properties the user can change from the page, re-pushed by PushWritable.
    /// </summary>
    private static readonly string[] WritableIds = { "isOn", "targetHumidity", "mode" };

    private readonly RuntimeUi _ui;
    private readonly CapabilityTracker _capabilities;

    /// <summary>
    /// Guards _pendingTarget, _holdUntil and _heldState, which SetTarget, SendPending, UpdateState
    /// and ApplyHeldState all touch.
    /// </summary>
    private readonly object _lock = new object();
    private readonly double _minHumidity;
    private readonly double _maxHumidity;
    /// <summary>
    /// Latest slider value not yet sent; SendPending takes it and sets it back to null.
    /// </summary>
    private double? _pendingTarget;
    /// <summary>
    /// Until this UTC time, incoming states do not move the target slider, so a value being dragged
    /// or just sent is not overwritten by an older one.
    /// </summary>
    private DateTime _holdUntil = DateTime.MinValue;
    /// <summary>
    /// Last state received during the hold, replayed with its target by ApplyHeldState once the
    /// hold ends.
    /// </summary>
    private HaEntityState _heldState;

    private readonly RestartableTimer _sendTimer;
    private readonly RestartableTimer _heldTimer;
    private readonly RestartableTimer _recheck;

    public HaHumidifier(
        string controllerId,
        string entityId,
        HaEntityState initialState,
        Func<string, JObject, bool> call,
        string uiDefinitionPath,
        IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, logger));
        _ui = new RuntimeUi(
            entityId,
            (id, p) => AddProperty(this, id, p),
            (id, c) => AddCommand(this, id, c),
            (id, v) => NotifyPropertyChanged(id, v));

        _sendTimer = new RestartableTimer(SendDelayMs, SendPending);
        _heldTimer = new RestartableTimer(FeedbackHoldMs, ApplyHeldState);

        // After a service call, re-push the page's settings once Home Assistant has had time to answer.
        _recheck = new RestartableTimer(RecheckMs, PushWritable);

        var attrs = initialState?.Attributes;
        _capabilities = new CapabilityTracker(HaAttributes.CapabilitiesOf(attrs, CapabilityKeys));

        _minHumidity = HaAttributes.NumberOf(attrs, "min_humidity") ?? 0;
        // Keeps the range at least 1 wide: min 80 with no max gives 100, while min 80 with max 60
        // gives 81.
        _maxHumidity = Math.Max(HaAttributes.NumberOf(attrs, "max_humidity") ?? 100, _minHumidity + 1);
        var features = HaAttributes.NumberOf(attrs, "supported_features") ?? 0;
        // For example, features 3 has bit 1 set, so available_modes is read; features 2 gives an
        // empty list, hasModes false and a mode default of "none".
        var modes = (((long)features & FeatureModes) != 0)
            ? HaAttributes.ListOf(attrs, "available_modes")
            : new List<string>();

        _ui.AddBool("isOn", false);
        _ui.AddNumber("targetHumidity", _minHumidity, _maxHumidity, 1, _minHumidity);
        _ui.AddText("powerStatus", "");
        _ui.AddText("currentHumidity", "");
        _ui.AddBool("hasCurrentHumidity", false);
        _ui.AddOptions("mode", HaAttributes.Options(modes), modes.Count > 0 ? modes[0] : "none");
        _ui.AddBool("hasModes", modes.Count > 0);

        _ui.AddSetter("isOn", DriverEntityValueType.Boolean, v => SetOn(RuntimeUi.BoolArg(v)));

        // Sends after 0.7 seconds once the slider stops.
        _ui.AddSetter("targetHumidity", DriverEntityValueType.Number, v => SetTarget(RuntimeUi.NumberArg(v)));
        _ui.AddSetter("mode", DriverEntityValueType.String, v => SetMode(RuntimeUi.TextArg(v)));

        _ui.AddNumberAction("setHumidity", "Set humidity", "Humidity", _minHumidity, _maxHumidity, 1,
            v => SetNumber("set_humidity", "humidity", Math.Round(v)));
        _ui.AddChoiceAction("setMode", "Set mode", "Mode", HaAttributes.Options(modes), SetMode);

        DeclareEvent(TurnedOnEvent, "Turned on");
        DeclareEvent(TurnedOffEvent, "Turned off");

        Status = StatusOf(initialState);
        TileIcon = IconOf(initialState);
        // No hold can exist yet, so the target is pushed too.
        PushValues(initialState, target: true);

        _ui.Registered = true;
    }

    public override GroupKind GroupKind => GroupKind.Humidifiers;
    public override Definitions.DeviceUxCategory Category => Definitions.DeviceUxCategory.Hvac;
    /// <summary>
    /// DeviceClass "dehumidifier" gives "Dehumidifier"; any other value, including none, gives
    /// "Humidifier".
    /// </summary>
    public override string Model => DeviceClass == "dehumidifier" ? "Dehumidifier" : "Humidifier";

    public string Capabilities => _capabilities.Latest;
    public bool TakeCapabilitiesChanged() => _capabilities.TakeChanged();

    /// <summary>Home Assistant's turn_on.</summary>
    [EntityCommand(Id = "on"), EntityCommandMetadata(Programmable = true)]
    public void On() => SetOn(true);

    /// <summary>Home Assistant's turn_off. See On.</summary>
    [EntityCommand(Id = "off"), EntityCommandMetadata(Programmable = true)]
    public void Off() => SetOn(false);

    /// <summary>
    /// Relays a toggle to Home Assistant, which switches according to the humidifier's current state.
    /// </summary>
    [EntityCommand(Id = "toggle"), EntityCommandMetadata(Programmable = true)]
    public void Toggle() => Call("toggle");

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        // Changed capabilities are only logged, because the range and modes were fixed when the
        // constructor registered the properties.
        if (fromHa && state?.Attributes != null
            && _capabilities.Note(HaAttributes.CapabilitiesOf(state.Attributes, CapabilityKeys)))
        {
            Log.Info($"{EntityId}: its modes or humidity range changed in Home Assistant. "
                + "The Crestron Home page and actions keep the old ones until the driver restarts.");
        }

        NoteEndState(state, fromHa, "on", "off", TurnedOnEvent, TurnedOffEvent);

        bool held;
        lock (_lock)
        {
            // A hold is open if a slider value was set or sent less than 2.5 seconds ago.
            held = DateTime.UtcNow < _holdUntil;
            // A state applied after the hold drops the held one, so the timer can't replay it.
            _heldState = held ? state : null;
        }

        // While held, everything except the target is pushed; restarting the held timer lets the
        // last held state land with its target after the hold.
        Apply(state, target: !held);
        if (held)
            _heldTimer.Restart();
    }

    private void ApplyHeldState()
    {
        HaEntityState state;
        lock (_lock)
        {
            // A newer slider move has pushed _holdUntil later, so wait another hold period before
            // replaying.
            if (DateTime.UtcNow < _holdUntil)
            {
                _heldTimer.Restart();
                return;
            }

            state = _heldState;
            _heldState = null;
        }

        if (state != null)
            Apply(state, target: true);
    }

    private void Apply(HaEntityState state, bool target)
    {
        using (PropertyChangeTracker.StartBatchedUpdate(false))
            PushValues(state, target);

        bool statusChanged = SetStatus(StatusOf(state));
        SetTileIcon(IconOf(state));
        // NotifyChanged is raised only when the status text actually changed.
        if (statusChanged)
            NotifyChanged();
    }

    private void PushValues(HaEntityState state, bool target)
    {
        JObject attrs = state?.Attributes;
        bool on = state != null && state.State == "on";

        _ui.PushBool("isOn", on);

        // Off while it is off; humidifying, drying or on while it is on.
        _ui.PushText("powerStatus", StateOf(state));
        double? targetHumidity = HaAttributes.NumberOf(attrs, "humidity");
        // Rounded and clamped to the slider range: with range 30 to 80, a humidity of 37.6 shows
        // 38 and 95 shows 80.
        if (target && targetHumidity.HasValue)
            _ui.PushNumber("targetHumidity",
                Math.Max(_minHumidity, Math.Min(_maxHumidity, Math.Round(targetHumidity.Value))));

        double? current = HaAttributes.NumberOf(attrs, "current_humidity");
        _ui.PushText("currentHumidity", current.HasValue ? Percent(current.Value) : "");
        _ui.PushBool("hasCurrentHumidity", current.HasValue);

        string mode = HaAttributes.TextOf(attrs, "mode");
        // The mode is pushed only when the attribute is present, so a missing one leaves the combo
        // as it was.
        if (mode != null)
            _ui.PushText("mode", mode);
    }

    private void SetOn(bool on) => Call(on ? "turn_on" : "turn_off");

    private void SetMode(string mode)
    {
        JObject data = new JObject();
        data["mode"] = mode;
        Call("set_mode", data);
    }

    private void SetNumber(string service, string field, double value)
    {
        JObject data = new JObject();
        data[field] = value;
        Call(service, data);
    }

    private void SetTarget(double value)
    {
        // Invariant culture keeps the decimal point as a dot in the log, whatever the system
        // locale.
        Log.Debug($"CH -> {EntityId}: target {value.ToString(CultureInfo.InvariantCulture)} %");

        lock (_lock)
        {
            // Each move overwrites the pending value and extends the hold; restarting the timer
            // means only the last value is sent, 0.7 seconds after the final move.
            _pendingTarget = value;
            _holdUntil = DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }

        _sendTimer.Restart();
    }

    private void SendPending()
    {
        double? target;
        lock (_lock)
        {
            target = _pendingTarget;
            _pendingTarget = null;
            // The hold is renewed from the moment of sending, so it also covers the time Home
            // Assistant takes to answer.
            _holdUntil = DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }

        if (target.HasValue)
            SetNumber("set_humidity", "humidity", Math.Round(target.Value));
    }

    private void Call(string service, JObject data = null)
    {
        Log.Debug($"CH -> {EntityId}: {service}{(data != null ? " " + data.ToString(Newtonsoft.Json.Formatting.None) : "")}");
        // On success the page is re-pushed after 5 seconds; on failure it is re-pushed at once so
        // it shows the last known values again.
        if (CallService(service, data))
            _recheck.Restart();
        else
            PushWritable();
    }

    // Re-pushes the page's settings so it drops a value Home Assistant did not take.
    private void PushWritable()
    {
        // Errors are logged rather than thrown, since this runs from a timer callback as well as
        // from Call.
        try
        {
            using (PropertyChangeTracker.StartBatchedUpdate(false))
                _ui.Repush(WritableIds);
        }
        catch (Exception ex)
        {
            Log.Error($"Refreshing {EntityId} FAILED: {ex.Message}");
        }
    }

    private static string StatusOf(HaEntityState state)
    {
        string value = state?.State;
        if (value == null)
            return "";
        // States other than on and off, such as unavailable, are shown as their label.
        if (value != "on" && value != "off")
            return HaAttributes.Label(value);

        JObject attrs = state.Attributes;
        double? current = HaAttributes.NumberOf(attrs, "current_humidity");
        // For example: state on, humidity 45, action humidifying and current_humidity 38.4 give
        // "Humidifying to 45 % · now 38 %"; on with no action and humidity 50 gives "On · 50 %".
        string now = current.HasValue ? " · now " + Percent(current.Value) : "";

        if (value == "off")
            return "Off" + now;

        double? target = HaAttributes.NumberOf(attrs, "humidity");
        string action = HaAttributes.TextOf(attrs, "action");
        string verb = action == "humidifying" ? "Humidifying to "
            : action == "drying" ? "Drying to "
            : "On · ";
        return (target.HasValue ? verb + Percent(target.Value) : "On") + now;
    }

    /// <summary>
    /// Gives the word alone, without percentages, for the powerStatus text.
    /// </summary>
    private static string StateOf(HaEntityState state)
    {
        string value = state?.State;
        if (value == null)
            return "";
        if (value == "off")
            return "Off";
        if (value != "on")
            return HaAttributes.Label(value);

        string action = HaAttributes.TextOf(state.Attributes, "action");
        return action == "humidifying" ? "Humidifying"
            : action == "drying" ? "Drying"
            : "On";
    }

    private static string IconOf(HaEntityState state)
        => state != null && state.State == "on" ? IconOn : IconOff;

    /// <summary>
    /// Formats to a whole number: 38.4 becomes "38 %".
    /// </summary>
    private static string Percent(double value)
        => value.ToString("0", CultureInfo.InvariantCulture) + " %";
}
