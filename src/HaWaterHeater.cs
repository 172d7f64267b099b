/*
 * Connects a Home Assistant water_heater entity to a Crestron Home page and to programmer actions.
 * The constructor reads the entity's attributes once to fix the feature mask, the mode list and
 * the temperature range. It then registers the page values, setters and actions and pushes the
 * first state. Dial moves are debounced by a send timer and start a hold during which reports
 * update everything but the dial; a second timer replays the last held report once the hold ends.
 * A recheck timer repushes writable values after each successful call, and a failed call repushes
 * them at once, with _lock guarding the state these timers share.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json.Linq;
using System.Globalization;
   /// <summary>
   /// A water heater: an appliance you set a temperature and a heating
   /// mode on, such as an electric or tankless one.
   /// </summary>
public class HaWaterHeater : HaMemberDevice, IHasCapabilities
{
    public const string Domain = "water_heater";

    public const string UiDefinitionFile = "WaterHeater.xml";

    /// <summary>
    /// Bits of the supported_features mask, each tested with &amp; so a heater may report any
    /// combination; for example, a mask of 3 means a target temperature and operation modes but no
    /// away mode or on/off switch.
    /// </summary>
    private const long FeatureTargetTemperature = 1;
    private const long FeatureOperationMode = 2;
    private const long FeatureAwayMode = 4;
    private const long FeatureOnOff = 8;

    // Matches the cadence the UI uses for touch changes.
    private const int SendDelayMs = 700;

    // How long our own change stands before a report may replace it.
    // A heater takes seconds to turn on and reports its temperature
    // throughout, so a report mid-change is normal, not a rejection.
    private const int FeedbackHoldMs = 2500;
    /// <summary>
    /// Delay after a successful call before the writable values are repushed; each new call
    /// restarts it.
    /// </summary>
    private const int RecheckMs = 5000;

    private const string IconOn = "icFireOn";
    private const string IconOff = "icFireOffDisabled";

    /// <summary>
    /// Read on every push, so the unit label follows the current setting, while the range defaults
    /// below use only the value seen at construction.
    /// </summary>
    private readonly Func<bool> _fahrenheit;
    private readonly RuntimeUi _ui;
    private readonly CapabilityTracker _capabilities;
    private readonly object _lock = new object();

    /// <summary>
    /// Read once at construction; later capability changes are only logged, so this mask and the
    /// fields below keep their first values.
    /// </summary>
    private readonly long _features;
    private readonly List<string> _modes; // HA's own names, in HA's order
    private readonly double _minTemp;
    private readonly double _maxTemp;
    private readonly double _step;
    private readonly double _heatMax;
    private readonly double _coolMax;

    /// <summary>
    /// The latest dial value not yet sent, set by SetTarget and cleared by SendPending under _lock,
    /// so rapid moves collapse into one call.
    /// </summary>
    private double? _pendingTarget;
    /// <summary>
    /// Until this UTC time, incoming reports do not move the setpoint dial; each dial move and each
    /// send pushes it FeedbackHoldMs further out.
    /// </summary>
    private DateTime _holdUntil = DateTime.MinValue;
    /// <summary>
    /// The newest report received during the hold, waiting for _heldTimer to replay it; null when
    /// nothing is waiting.
    /// </summary>
    private HaEntityState _heldState;

    private readonly RestartableTimer _sendTimer;
    private readonly RestartableTimer _heldTimer;
    private readonly RestartableTimer _recheck;

    public HaWaterHeater(string controllerId, string entityId, HaEntityState initialState,
        Func<string, JObject, bool> call, Func<bool> fahrenheit, string uiDefinitionPath,
        Crestron.DeviceDrivers.SDK.IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        _fahrenheit = fahrenheit;

        AddCommand(this, "extension:setPropertyValue",
            new ExtensionSetPropertyValueExecutor(GetCommand, logger));

        _ui = new RuntimeUi(entityId,
            (id, p) => AddProperty(this, id, p),
            (id, c) => AddCommand(this, id, c),
            (id, v) => NotifyPropertyChanged(id, v));

        _sendTimer = new RestartableTimer(SendDelayMs, SendPending);
        _heldTimer = new RestartableTimer(FeedbackHoldMs, ApplyHeldState);
        _recheck = new RestartableTimer(RecheckMs, PushWritable);

        // A null initial state leaves the attributes null; the ?? fallbacks below then supply the
        // feature mask and the range.
        JObject attributes = initialState != null ? initialState.Attributes : null;
        _capabilities = new CapabilityTracker(
            HaAttributes.CapabilitiesOf(attributes, CapabilityKeys));
        _features = (long)(HaAttributes.NumberOf(attributes, "supported_features") ?? 0);
        // Modes are read only when the operation-mode bit is set, so a heater that lists modes
        // without that bit gets no mode choices and cannot be turned off through an off mode.
        _modes = (_features & FeatureOperationMode) != 0
            ? HaAttributes.ListOf(attributes, "operation_list")
            : new List<string>();

        // Hass's own defaults for a water heater when it gives no range:
        // 110-140 Fahrenheit, 43-60 Celsius.
        bool useFahrenheit = fahrenheit();
        _minTemp = HaAttributes.NumberOf(attributes, "min_temp")
            ?? (useFahrenheit ? 110 : 43);
        _maxTemp = HaAttributes.NumberOf(attributes, "max_temp")
            ?? (useFahrenheit ? 140 : 60);
        _step = HaAttributes.NumberOf(attributes, "target_temp_step")
            ?? (useFahrenheit ? 1 : 0.5);
        // Example: min 43, step 0.5 and max 44 give 44 <= 43 + 1, so max becomes 63.
        if (_maxTemp <= _minTemp + 2 * _step)
        {
            // A range too narrow for the dial is widened.
            _maxTemp = _minTemp + 20;
        }

        _ui.AddText("temperatureUnits", "Celsius");
        _ui.AddText("modeIcon", IconOff);
        _ui.AddText("currentTemperatureLabel", "Water");
        _ui.AddNumber("currentTemperature", null, 0);
        _ui.AddBool("heatModeEnabled", false);
        _ui.AddBool("coolModeEnabled", false);
        _ui.AddBool("autoModeEnabled", false);
        // The cool dial starts and ends one step above the heat dial, so with a 110-140 Fahrenheit
        // range and step 1, heat tops out at 140 and cool ends at 141.
        double heatMin = HaClimate.DialMinimum(_minTemp, useFahrenheit);
        _heatMax = _maxTemp;
        _coolMax = _maxTemp + _step;
        _ui.AddNumber("setpointHeat", heatMin, _heatMax, _step, _minTemp);
        _ui.AddNumber("setpointCool", heatMin + _step, _coolMax, _step, _coolMax);
        _ui.AddNumber("setpointAuto", heatMin, _maxTemp, _step, _minTemp);
        Log.Debug(entityId + ": dial heat " + Range(heatMin, _heatMax, _step) + ", cool "
            + Range(heatMin + _step, _coolMax, _step) + " (HA " + Range(_minTemp, _maxTemp, _step) + ")");
        _ui.AddBool("isOn", false);
        _ui.AddBool("hasOnOff", (_features & FeatureOnOff) != 0);
        _ui.AddOptions("operationMode", HaAttributes.Options(_modes),
            _modes.Count > 0 ? _modes[0] : "none");

        _ui.AddBool("hasOperationModes", _modes.Count > 0);
        _ui.AddBool("awayMode", false);
        _ui.AddBool("hasAwayMode", (_features & FeatureAwayMode) != 0);

        _ui.AddSetter("setpointHeat", DriverEntityValueType.Number, v => SetTarget(RuntimeUi.NumberArg(v)));
        // The cool and auto dials exist for the page, but their setters drop the value; only
        // setpointHeat leads to a call.
        _ui.AddSetter("setpointCool", DriverEntityValueType.Number, v => { });
        _ui.AddSetter("setpointAuto", DriverEntityValueType.Number, v => { });
        _ui.AddSetter("isOn", DriverEntityValueType.Boolean, v => SetOn(RuntimeUi.BoolArg(v)));
        _ui.AddSetter("operationMode", DriverEntityValueType.String, v => SetMode(RuntimeUi.TextArg(v)));
        _ui.AddSetter("awayMode", DriverEntityValueType.Boolean, v => SetAway(RuntimeUi.BoolArg(v)));

        RegisterActions();

        // Uses the initial report with the setpoint pushed, since no hold can be active yet.
        Status = StatusOf(initialState);
        TileIcon = IconOf(initialState);
        PushValues(initialState, setpoint: true);
        _ui.Registered = true;
    }

    public override GroupKind GroupKind { get { return GroupKind.WaterHeaters; } }
    public override Definitions.DeviceUxCategory Category { get { return Definitions.DeviceUxCategory.Hvac; } }
    public override string Model { get { return "Water Heater"; } }
    public override string SavedKind { get { return "WaterHeater"; } }

    /// <summary>
    /// The capabilities this heater had when its panel page was drawn;
    /// <see cref="IHasCapabilities"/>.
    /// </summary>
    public string Capabilities { get { return _capabilities.Latest; } }

    /// <summary>
    /// Reports a changed capabilities mask once.
    /// </summary>
    public bool TakeCapabilitiesChanged()
    {
        return _capabilities.TakeChanged();
    }

    // A heater with an "off" mode but no on/off switch can still be
    // turned off through its mode list.
    private bool CanTurnOnOff
    {
        get { return (_features & FeatureOnOff) != 0 || _modes.Contains("off"); }
    }

    /// <summary>
    /// Actions for the programmer. Power, temperature and away actions are
    /// registered only for what HA reports the water heater supports.
    /// </summary>
    private void RegisterActions()
    {
        // True with a switch bit or with an "off" mode, so SetOn has a path in both cases.
        if (CanTurnOnOff)
        {
            _ui.AddAction("turnOn", "Turn on", null, a => SetOn(true));
            _ui.AddAction("turnOff", "Turn off", null, a => SetOn(false));
        }
        if ((_features & FeatureTargetTemperature) != 0)
        {
            _ui.AddNumberAction("setTemperature", "Set temperature", "Temperature",
                _minTemp, _maxTemp, _step, v => SetNumber("set_temperature", "temperature", v));
        }
        // Registered even when the mode list is empty, in which case it offers no choices.
        _ui.AddChoiceAction("setMode", "Set mode", "Mode",
            HaAttributes.Options(_modes), SetMode);
        if ((_features & FeatureAwayMode) != 0)
        {
            _ui.AddAction("awayOn", "Turn away mode on", null, a => SetAway(true));
            _ui.AddAction("awayOff", "Turn away mode off", null, a => SetAway(false));
        }
    }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        // A changed capability set is only logged; the fields fixed in the constructor keep their
        // construction values.
        if (fromHa && state != null && state.Attributes != null
            && _capabilities.Note(HaAttributes.CapabilitiesOf(state.Attributes, CapabilityKeys)))
        {
            Log.Info(EntityId + ": its modes or temperature range changed in Home Assistant. "
                + "The Crestron Home page and actions keep the old ones until the driver restarts.");
        }
        bool held;
        lock (_lock)
        {
            // Example: a dial move at t=0 sets the hold to t=2.5 s. A report at t=1 s is then
            // applied without the setpoint, stored as held, and the held timer is restarted.
            held = DateTime.UtcNow < _holdUntil;
            // A report applied after the hold drops the held one, so the timer can't replay an
            // older setpoint over it.
            _heldState = held ? state : null;
        }
        // Status, icon and every other value update at once even while held; only the dial waits.
        Apply(state, !held);
        if (held)
        {
            _heldTimer.Restart();
        }
    }

    private void ApplyHeldState()
    {
        HaEntityState state;
        lock (_lock)
        {
            // A dial move or send during the wait has pushed the hold out, so the replay is put
            // off again rather than overwriting the newer setpoint.
            if (DateTime.UtcNow < _holdUntil)
            {
                _heldTimer.Restart();
                return;
            }
            state = _heldState;
            _heldState = null;
        }
        if (state != null)
        {
            Apply(state, setpoint: true);
        }
    }

    private void Apply(HaEntityState state, bool setpoint)
    {
        // Values are batched without sending; status and icon are set outside the batch, and
        // NotifyChanged runs only when the status text changed.
        using (PropertyChangeTracker.StartBatchedUpdate(sendUpdate: false))
        {
            PushValues(state, setpoint);
        }
        bool changed = SetStatus(StatusOf(state));
        SetTileIcon(IconOf(state));
        if (changed) NotifyChanged();
    }

    private void PushValues(HaEntityState state, bool setpoint)
    {
        JObject attributes = state != null ? state.Attributes : null;
        string text = state != null ? state.State : null;
        bool on = IsOn(text);

        _ui.PushText("temperatureUnits", _fahrenheit()
            ? "Fahrenheit" : "Celsius");
        _ui.PushText("modeIcon", IconOf(state));
        // Either value may be missing; when both are, the label and reading keep what was last
        // pushed.
        double? current = HaAttributes.NumberOf(attributes, "current_temperature");
        double? target = HaAttributes.NumberOf(attributes, "temperature");
        // The live temperature when it is known, otherwise the target,
        // labelled as such.
        if (current.HasValue)
        {
            _ui.PushText("currentTemperatureLabel", "Water");
            _ui.PushNumber("currentTemperature", current.Value);
        }
        else if (target.HasValue)
        {
            _ui.PushText("currentTemperatureLabel", "Set");
            _ui.PushNumber("currentTemperature", target.Value);
        }
        // Heat shows as enabled only when the heater is on, a target is known and the
        // target-temperature bit is set.
        _ui.PushBool("heatModeEnabled", on && target.HasValue && (_features & FeatureTargetTemperature) != 0);
        // Not pushed while held, so a report does not move the dial under
        // the user's own change.
        if (setpoint && target.HasValue)
        {
            // Clamped into the dial range; for example, a target of 150 on a 110-140 range shows
            // as 140.
            _ui.PushNumber("setpointHeat", Math.Max(_minTemp, Math.Min(_heatMax, target.Value)));
        }
        _ui.PushBool("isOn", on);
        // Falls back to the state text when there is no operation_mode attribute, and pushes only
        // names in the mode list, so an unknown mode leaves the last choice shown.
        string mode = HaAttributes.TextOf(attributes, "operation_mode") ?? text;
        if (mode != null && _modes.Contains(mode))
        {
            _ui.PushText("operationMode", mode);
        }
        string away = HaAttributes.TextOf(attributes, "away_mode");
        if (away != null)
        {
            // Any away_mode text other than "on" shows away as off.
            _ui.PushBool("awayMode", away == "on");
        }
    }

    private void SetOn(bool on)
    {
        // A real switch is preferred; otherwise off maps to the "off" mode and on maps to the
        // first other mode.
        if ((_features & FeatureOnOff) != 0)
        {
            Call(on ? "turn_on" : "turn_off", null);
        }
        else if (!on && _modes.Contains("off"))
        {
            SetMode("off");
        }
        else if (on)
        {
            // No power call: turning on picks the first mode other than off.
            foreach (string mode in _modes)
            {
                // With an empty list, or one holding only "off", turning on sends nothing.
                if (mode != "off") { SetMode(mode); break; }
            }
        }
    }

    private void SetMode(string mode)
    {
        JObject data = new JObject();
        data["operation_mode"] = mode;
        Call("set_operation_mode", data);
    }

    private void SetAway(bool away)
    {
        JObject data = new JObject();
        data["away_mode"] = away;
        Call("set_away_mode", data);
    }

    private void SetNumber(string service, string field, double value)
    {
        JObject data = new JObject();
        data[field] = value;
        Call(service, data);
    }

    private void SetTarget(double value)
    {
        Log.Debug("CH -> " + EntityId + ": target " + value.ToString(CultureInfo.InvariantCulture));
        lock (_lock)
        {
            // Each move overwrites the pending value and extends the hold, and restarting the
            // timer means only the last move within 700 ms is sent.
            _pendingTarget = value;
            _holdUntil = DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }
        _sendTimer.Restart();
    }

    private void SendPending()
    {
        double? value;
        lock (_lock)
        {
            value = _pendingTarget;
            _pendingTarget = null;
            // The hold restarts at send time, so the 2.5 s window covers the heater's response to
            // this call rather than just the first touch.
            _holdUntil = DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }
        if (value.HasValue)
        {
            // Only the lower bound is enforced here; for example, a dial value of 41 with a
            // minimum of 43 sends 43.
            double sent = Math.Max(_minTemp, value.Value);
            SetNumber("set_temperature", "temperature", sent);
            // A target below the minimum is sent as the minimum, and the
            // dial is moved to match.
            if (sent != value.Value && !_ui.PushNumber("setpointHeat", sent))
            {
                // When the push of the clamped value returns false, the dial value is repushed
                // instead.
                _ui.Repush(new[] { "setpointHeat" });
            }
        }
    }

    private void Call(string service, JObject data)
    {
        Log.Debug("CH -> " + EntityId + ": " + service + (data != null ? " " + data.ToString(Newtonsoft.Json.Formatting.None) : ""));
        // On success, the recheck timer repushes the writable values 5 s later; on failure, they
        // are repushed right away.
        if (CallService(service, data))
        {
            _recheck.Restart();
        }
        else
        {
            PushWritable();
        }
    }

    private void PushWritable()
    {
        try
        {
            // Every writable value again, in one batched push.
            using (PropertyChangeTracker.StartBatchedUpdate(sendUpdate: false))
            {
                _ui.Repush(WritableIds);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged rather than thrown, since this also runs from the recheck timer.
            Log.Error("Refreshing " + EntityId + " FAILED: " + ex.Message);
        }
    }

    private static bool IsOn(string state)
    {
        // Any state other than null, off, unavailable or unknown counts as on, so an
        // operation-mode name such as eco reads as on.
        return state != null && state != "off" && state != "unavailable" && state != "unknown";
    }

    private static string StatusOf(HaEntityState state)
    {
        string text = state != null ? state.State : null;
        // A null state or null state text gives an empty status.
        if (text == null) return "";
        if (text == "unavailable" || text == "unknown") return HaAttributes.Label(text);
        JObject attributes = state.Attributes;
        double? current = HaAttributes.NumberOf(attributes, "current_temperature");
        string now = current.HasValue ? " · now " + Degrees(current.Value) : "";
        // When off, the status carries only the live reading; for example, "Off · now 48°".
        if (text == "off") return "Off" + now;
        double? target = HaAttributes.NumberOf(attributes, "temperature");
        string away = HaAttributes.TextOf(attributes, "away_mode") == "on" ? " · away" : "";
        // Example: state eco, target 50, away on and current 48 give the label for eco followed by
        // " · 50° · away · now 48°".
        return HaAttributes.Label(text) + (target.HasValue ? " · " + Degrees(target.Value) : "") + away + now;
    }

    private static string IconOf(HaEntityState state)
    {
        return IsOn(state != null ? state.State : null) ? IconOn : IconOff;
    }

    internal static string Range(double min, double max, double step)
    {
        // Uses the invariant culture with up to three decimals, so a step of 0.5 prints as "0.5"
        // and 110 prints as "110".
        return min.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            + "-" + max.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            + " step " + step.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Degrees(double value)
    {
        // Uses at most one decimal, so 48.0 prints as "48°" and 48.5 as "48.5°".
        return value.ToString("0.#", CultureInfo.InvariantCulture) + "°";
    }

    // The attributes that make up this heater's capabilities.
    private static readonly string[] CapabilityKeys =
    {
        "operation_list", "min_temp", "max_temp", "target_temp_step", "supported_features",
    };

    // The values pushed again after a call, or when a call fails.
    private static readonly string[] WritableIds =
    {
        "isOn", "operationMode", "awayMode", "setpointHeat",
    };
}
