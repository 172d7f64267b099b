/*
 * Presents a Home Assistant climate entity as a Crestron HVAC device, sorting it into an air
 * conditioner or a heating thermostat. The constructor reads the entity's modes, ranges and
 * feature bits once and builds the runtime properties, setters and actions from them. Each
 * incoming state goes through UpdateState to Apply, which stores the values under one lock, pushes
 * them to the screen in a batch, and refreshes the status text and tile icon. A setpoint from the
 * screen is clamped and stored as pending by SetSetpoint, and a hold begins; SendPending later
 * sends it to Home Assistant. While the hold lasts, incoming setpoints are parked, and
 * ApplyHeldState applies them once the hold ends. Call restarts a recheck after each successful
 * call, or restores the last reported state when the call fails.
 */
using System.Collections.Generic;
using System.Globalization;

using global::Crestron.DeviceDrivers.EntityModel.Data;

using global::Crestron.DeviceDrivers.SDK;
using global::Crestron.DeviceDrivers.SDK.EntityModel;
using global::Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

using global::Newtonsoft.Json.Linq;

/// <summary>
/// A Home Assistant climate entity.
///
/// Two kinds, and the kind comes from the entity's own HVAC modes.
///
/// <b>Air conditioner</b> (any of cool, dry, fan_only or heat_cool): a heat / cool / fan
/// controller with mode, fan, swing and preset pickers, heat / cool / auto setpoints and
/// a humidity target.
///
/// <b>Heating</b> (heat / auto / off alone): a thermostat.
/// </summary>
public class HaClimate : HaMemberDevice, IHasCapabilities
{
    public const string Domain = "climate";
    public const string AcUiFile = "ClimateAc.xml";
    public const string HeatingUiFile = "ClimateHeating.xml";

    /// <summary>
    /// Attributes watched for changes. They are read at construction and compared again on each
    /// state from Home Assistant in UpdateState.
    /// </summary>
    private static readonly string[] CapabilityKeys = new[]
    {
        "hvac_modes", "fan_modes", "swing_modes", "swing_horizontal_modes", "preset_modes",
        "min_temp", "max_temp", "target_temp_step", "min_humidity", "max_humidity",
        "target_humidity_step", "supported_features",
    };
    /// <summary>
    /// Every property id that has a setter in RegisterSetters; PushWritable re-pushes these nine so
    /// the screen falls back to the held values.
    /// </summary>
    private static readonly string[] WritableIds = new[]
    {
        "hvacMode", "fanMode", "swingMode", "swingHorizontalMode", "presetMode",
        "setpointHeat", "setpointCool", "setpointAuto", "targetHumidity",
    };

    // climate.const.ClimateEntityFeature
    private const long FeatureTargetTemperatureRange = 2;
    /// <summary>
    /// Bits of supported_features, tested with a bitwise AND; a missing attribute gives 0, so every
    /// bit reads as unsupported.
    /// </summary>
    private const long FeatureTargetHumidity = 4;
    private const long FeatureTurnOff = 128;
    private const long FeatureTurnOn = 256;

    /// <summary>
    /// SendDelayMs is the send timer's delay, FeedbackHoldMs is how long a sent setpoint outranks
    /// incoming ones, and RecheckMs is the wait before the writable values are re-pushed after a
    /// successful call.
    /// </summary>
    private const int SendDelayMs = 700;
    private const int FeedbackHoldMs = 2500;
    private const int RecheckMs = 5000;

    private readonly HaClimateKind _kind;
    private readonly System.Func<bool> _fahrenheit;
    private readonly RuntimeUi _ui;
    private readonly object _lock = new object();
    private readonly CapabilityTracker _capabilities;
    private readonly List<string> _hvacModes;
    private readonly long _features;
    private readonly double _minTemp;
    private readonly double _maxTemp;
    private readonly double _step;
    // The dial's own range, which is not the entity's: for heating the dial may start
    // below the entity's floor (see DialMinimum).
    private readonly double _dialMin;
    /// <summary>
    /// Upper ends of the heat and cool dials. For an air conditioner they sit one step apart so
    /// heat stays below cool; for heating, cool reaches one step past the entity's maximum.
    /// </summary>
    private readonly double _heatMax;
    private readonly double _coolMax;
    private readonly double _minHumidity;
    private readonly double _maxHumidity;
    private readonly double _humidityStep;

    /// <summary>
    /// The last applied state, read and written only under _lock because timer callbacks and
    /// setters touch it too.
    /// </summary>
    private string _mode;
    private string _action;
    private double? _current;
    private double? _target;
    private double? _low;
    private double? _high;

    /// <summary>
    /// Values from the screen that are still waiting for SendPending; null means nothing is
    /// waiting. Only the newest value of each kind is kept.
    /// </summary>
    private double? _pendingTarget;
    private double? _pendingLow;
    private double? _pendingHigh;
    private double? _pendingHumidity;
    /// <summary>
    /// Set when SetSetpoint had to limit a value, so SendPending re-pushes the dials and the screen
    /// drops the out-of-range value.
    /// </summary>
    private bool _clamped;
    /// <summary>
    /// Setpoints from Home Assistant are parked until this moment; SetSetpoint and SendPending push
    /// it FeedbackHoldMs ahead.
    /// </summary>
    private System.DateTime _holdUntil = System.DateTime.MinValue;
    private HaEntityState _heldState;
    // The last state Home Assistant reported, taken back when a call fails.
    private HaEntityState _reported;

    private readonly RestartableTimer _sendTimer;
    private readonly RestartableTimer _heldTimer;
    private readonly RestartableTimer _recheck;

    public HaClimate(string controllerId, string entityId, HaEntityState initialState, HaClimateKind kind,
        System.Func<string, JObject, bool> call, System.Func<bool> fahrenheit, string uiDefinitionPath,
        IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        _kind = kind;
        _fahrenheit = fahrenheit;

        // The property-value extension command; the runtime properties below are set through it.
        AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, logger));

        // RuntimeUi registers properties and commands on this device through these delegates and
        // reports changes through NotifyPropertyChanged.
        _ui = new RuntimeUi(entityId,
            (id, p) => AddProperty(this, id, p),
            (id, c) => AddCommand(this, id, c),
            (id, v) => NotifyPropertyChanged(id, v));
        _sendTimer = new RestartableTimer(SendDelayMs, SendPending);
        _heldTimer = new RestartableTimer(FeedbackHoldMs, ApplyHeldState);
        _recheck = new RestartableTimer(RecheckMs, PushWritable);

        // With no initial state the attributes are null, so every range below takes its default.
        var a = initialState != null ? initialState.Attributes : null;
        _capabilities = new CapabilityTracker(HaAttributes.CapabilitiesOf(a, CapabilityKeys));
        _hvacModes = HaAttributes.ListOf(a, "hvac_modes");
        _features = (long)(HaAttributes.NumberOf(a, "supported_features") ?? 0);
        var fahr = fahrenheit();
        // Defaults follow the unit: 7–35 °C in steps of 0.5, or 45–95 °F in steps of 1.
        _minTemp = HaAttributes.NumberOf(a, "min_temp") ?? (fahr ? 45 : 7);
        _maxTemp = HaAttributes.NumberOf(a, "max_temp") ?? (fahr ? 95 : 35);
        _step = HaAttributes.NumberOf(a, "target_temp_step") ?? (fahr ? 1 : 0.5);
        // For example, min 16, step 0.5 and a reported max of 17 fail the 17-degree check (17 is
        // not above 16 + 1), so the max becomes 36.
        if (_maxTemp <= _minTemp + 2 * _step)
        {
            // The dial needs a real span even when HA's range is unknown or too narrow.
            _maxTemp = _minTemp + 20;
        }
        // Heating in Celsius with min 7 and max 35 gives dial 5–35 for heat and 5–35.5 for cool.
        // An air conditioner with 16–30, step 0.5, gives heat 16–29.5 and cool 16.5–30.
        _dialMin = kind == HaClimateKind.Heating ? DialMinimum(_minTemp, fahr) : _minTemp;
        _heatMax = kind == HaClimateKind.Heating ? _maxTemp : _maxTemp - _step;
        _coolMax = kind == HaClimateKind.Heating ? _maxTemp + _step : _maxTemp;
        _minHumidity = HaAttributes.NumberOf(a, "min_humidity") ?? 30;
        _humidityStep = HaAttributes.NumberOf(a, "target_humidity_step") ?? 1;
        // The humidity range always spans at least one step: with min 30, step 1 and a reported
        // max of 20, the max becomes 31.
        _maxHumidity = System.Math.Max(HaAttributes.NumberOf(a, "max_humidity") ?? 99,
            _minHumidity + _humidityStep);

        BuildProperties(a);
        RegisterSetters();
        RegisterActions(a);

        // Status and icon get plain values first; Apply then fills them in, and it assigns them
        // directly while _ui.Registered is still false.
        Status = "";
        TileIcon = IconOf(null, null);
        Apply(initialState, true);
        _ui.Registered = true;
    }

    /// <summary>
    /// Any cooling-type mode makes an air conditioner: [off, heat, auto] is Heating, but [off,
    /// heat, cool] is AirConditioner. With no modes listed, the device class decides.
    /// </summary>
    public static HaClimateKind KindOf(HaEntityState state)
    {
        var modes = HaAttributes.ListOf(state.Attributes, "hvac_modes");
        if (modes.Count == 0)
        {
            return state.DeviceClass == "heating" ? HaClimateKind.Heating : HaClimateKind.AirConditioner;
        }
        foreach (var m in modes)
        {
            if (m == "cool" || m == "dry" || m == "fan_only" || m == "heat_cool")
            {
                return HaClimateKind.AirConditioner;
            }
        }
        // heat / auto / off alone: a boiler, thermostat or radiator.
        return HaClimateKind.Heating;
    }

    public static string UiFileFor(HaClimateKind kind)
    {
        return kind == HaClimateKind.Heating ? HeatingUiFile : AcUiFile;
    }

    public override GroupKind GroupKind { get { return GroupKind.Climate; } }
    public override Definitions.DeviceUxCategory Category { get { return Definitions.DeviceUxCategory.Hvac; } }
    public override string Model { get { return _kind == HaClimateKind.Heating ? "Heating" : "Air Conditioner"; } }
    public override string SavedKind { get { return _kind.ToString(); } }
    /// <summary>
    /// The capabilities first seen and later changes are both handled by the tracker; this class
    /// only reports them.
    /// </summary>
    public string Capabilities { get { return _capabilities.Latest; } }
    public bool TakeCapabilitiesChanged() { return _capabilities.TakeChanged(); }

    [EntityCommand(Id = "turnOn"), EntityCommandMetadata(Programmable = true)]
    public void TurnOn()
    {
        SetOn(true);
    }

    [EntityCommand(Id = "turnOff"), EntityCommandMetadata(Programmable = true)]
    public void TurnOff()
    {
        SetOn(false);
    }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        // The modes and ranges are read once; a change in HA is only reported. While a
        // setpoint the user just sent is held, the state's setpoints wait for the hold to end.
        if (fromHa && state != null && state.Attributes != null &&
            _capabilities.Note(HaAttributes.CapabilitiesOf(state.Attributes, CapabilityKeys)))
        {
            Log.Error(EntityId + ": its modes or ranges changed in Home Assistant. The Crestron " +
                "Home page keeps the old ones until the driver restarts.");
        }

        // The hold is checked under the lock because SetSetpoint and SendPending move _holdUntil
        // from other threads.
        bool held;
        lock (_lock)
        {
            held = System.DateTime.UtcNow < _holdUntil;
            // Only the newest held state is kept; earlier ones are overwritten and never applied,
            // and a state applied after the hold drops it, so the timer can't replay it.
            _heldState = held ? state : null;
        }
        if (held)
        {
            // During a hold, everything but the setpoints and target humidity (mode, action, room
            // temperature, pickers) still updates. The timer then brings the full state in later.
            Apply(state, false);
            _heldTimer.Restart();
        }
        else
        {
            Apply(state, true);
        }
    }

    private void ApplyHeldState()
    {
        HaEntityState held;
        lock (_lock)
        {
            // A newer setpoint renewed the hold after this timer started, so wait another round
            // instead of overwriting the dial.
            if (System.DateTime.UtcNow < _holdUntil)
            {
                _heldTimer.Restart();
                return;
            }
            held = _heldState;
            _heldState = null;
        }
        // Null when a state arrived after the hold ended and was already applied in full.
        if (held != null)
        {
            Apply(held, true);
        }
    }

    private void Apply(HaEntityState state, bool setpoints)
    {
        var a = state != null ? state.Attributes : null;
        var mode = state != null ? state.State : null;
        // Unavailable or unknown becomes null: the status is then "", the icon shows off (heating)
        // or the default (AC), and the mode picker is not pushed.
        if (mode == "unavailable" || mode == "unknown")
        {
            mode = null;
        }
        lock (_lock)
        {
            // Kept even when setpoints are skipped, so a failed call in Call restores the newest
            // report.
            _reported = state;
            _mode = mode;
            _action = HaAttributes.TextOf(a, "hvac_action");
            _current = HaAttributes.NumberOf(a, "current_temperature");
            if (setpoints)
            {
                _target = HaAttributes.NumberOf(a, "temperature");
                _low = HaAttributes.NumberOf(a, "target_temp_low");
                _high = HaAttributes.NumberOf(a, "target_temp_high");
            }
        }

        // One batch for all of it, so a repeated state costs one repaint, not one per property.
        using (PropertyChangeTracker.StartBatchedUpdate(false))
        {
            _ui.PushText("temperatureUnits", _fahrenheit() ? "Fahrenheit" : "Celsius");
            _ui.PushText("modeIcon", IconOf(_mode, _action));
            // With no room temperature the setpoint stands in, labelled "Set": current null and
            // temperature 21 shows 21 under "Set".
            double? fallback = HaAttributes.NumberOf(a, "temperature")
                               ?? HaAttributes.NumberOf(a, "target_temp_low");
            double? current = _current ?? fallback;
            if (current.HasValue)
            {
                _ui.PushText("currentTemperatureLabel", _current.HasValue ? "Room" : "Set");
                _ui.PushNumber("currentTemperature", current.Value);
            }
            // A null mode is not pushed, so the picker keeps its last choice.
            if (mode != null)
            {
                _ui.PushText("hvacMode", mode);
            }
            PushOption("fanMode", HaAttributes.TextOf(a, "fan_mode"));
            PushOption("swingMode", HaAttributes.TextOf(a, "swing_mode"));
            PushOption("swingHorizontalMode", HaAttributes.TextOf(a, "swing_horizontal_mode"));
            PushOption("presetMode", HaAttributes.TextOf(a, "preset_mode"));
            double? humidity = HaAttributes.NumberOf(a, "humidity");
            // Target humidity is held like the temperature dials, so it waits for the same hold.
            if (humidity.HasValue && setpoints)
            {
                _ui.PushNumber("targetHumidity", humidity.Value);
            }
            if (setpoints)
            {
                PushSetpoints();
            }
        }

        if (!_ui.Registered)
        {
            // Apply runs from the constructor, before our own properties are registered.
            Status = StatusText();
            TileIcon = IconOf(_mode, _action);
            return;
        }
        // NotifyChanged runs only when SetStatus reports that the text changed; the icon alone
        // does not trigger it.
        var changed = SetStatus(StatusText());
        SetTileIcon(IconOf(_mode, _action));
        if (changed)
        {
            NotifyChanged();
        }
    }

    /// <summary>
    /// Missing attributes are skipped so the picker keeps its previous choice.
    /// </summary>
    private void PushOption(string id, string value)
    {
        if (value != null)
        {
            _ui.PushText(id, value);
        }
    }

    // The dials and their visibility come from the same values, so one decides both.
    private void PushSetpoints()
    {
        string mode;
        double? target, low, high;
        lock (_lock)
        {
            mode = _mode;
            target = _target;
            low = _low;
            high = _high;
        }
        // Off and fan_only never enable a dial, even when the state still carries a setpoint.
        bool active = mode != null && mode != "off" && mode != "fan_only";
        // Mode heat_cool with low 20, high 24 and no temperature is a band: Heat and Cool are
        // enabled and show 20 and 24. Mode heat with temperature 21 enables only Heat. Mode auto
        // with 21 enables only Auto.
        bool band = active && low.HasValue && high.HasValue && !target.HasValue;
        bool singleTarget = active && !band && target.HasValue;

        // A band (low and high, no single target) enables Heat and Cool; a single target
        // enables the dial of its mode, or Auto for any mode other than heat and cool.
        bool heating = band || (singleTarget && mode == "heat");
        bool cooling = band || (singleTarget && mode == "cool");
        bool auto = singleTarget && mode != "heat" && mode != "cool";
        _ui.PushBool("heatModeEnabled", heating);
        _ui.PushBool("coolModeEnabled", cooling);
        _ui.PushBool("autoModeEnabled", auto);

        if (band)
        {
            _ui.PushNumber("setpointHeat", ClampHeat(low.Value));
            _ui.PushNumber("setpointCool", ClampCool(high.Value));
        }
        else if (target.HasValue)
        {
            // All three dials get the single target, so whichever one becomes enabled already
            // shows it. Each is clamped to its own range.
            _ui.PushNumber("setpointHeat", ClampHeat(target.Value));
            _ui.PushNumber("setpointCool", ClampCool(target.Value));
            _ui.PushNumber("setpointAuto", Clamp(target.Value));
        }
    }

    /// <summary>
    /// The live details of the entity: what it is doing, its setpoint when it is on, and
    /// the room temperature. Returns "" while the mode is not known.
    /// </summary>
    private string StatusText()
    {
        string mode, action;
        double? current, target, low, high;
        lock (_lock)
        {
            mode = _mode;
            action = _action;
            current = _current;
            target = _target;
            low = _low;
            high = _high;
        }
        if (mode == null)
        {
            return "";
        }
        // For example, heating with action heating, target 21 and room 19.5 gives "Heating to 21°
        // · now 19.5°".
        var room = current.HasValue ? " · now " + Degrees(current.Value) : "";
        if (mode == "off")
        {
            return "Off" + room;
        }
        // A band of 20 and 24 shows as "20–24°": the first degree sign is trimmed so the unit
        // appears once.
        var set = low.HasValue && high.HasValue && !target.HasValue
            ? Degrees(low.Value).TrimEnd('°') + "–" + Degrees(high.Value)
            : target.HasValue ? Degrees(target.Value) : "";
        if (_kind == HaClimateKind.Heating)
        {
            var heat = action == "heating" ? "Heating to " : "Set to ";
            return (set.Length > 0 ? heat + set : HaAttributes.Label(mode)) + room;
        }
        // Fan_only shows only the mode label, because a setpoint there has no effect on the dials
        // either.
        return HaAttributes.Label(mode) + (set.Length > 0 && mode != "fan_only" ? " " + set : "") + room;
    }

    // The tile icon: for heating, on or off; for an air conditioner, by its mode.
    private string IconOf(string mode, string action)
    {
        // Heating shows only on or off. An air conditioner in heat_cool, auto or an unknown mode
        // gets the general climate icon.
        if (_kind == HaClimateKind.Heating)
        {
            return mode == null || mode == "off" ? "icFireOffDisabled" : "icFireOn";
        }
        switch (mode)
        {
            case "cool":
            case "dry":
                return "icCoolingRegular";
            case "heat":
                return "icHeatingRegular";
            case "fan_only":
                return "icFanOn";
            case "off":
                return "icFanOff";
            default:
                return "icClimateRegular";
        }
    }

    // ---------- commands ----------

    private void SetOn(bool on)
    {
        Log.Debug("CH -> " + EntityId + ": " + (on ? "on" : "off"));
        if (on)
        {
            // Uses the entity's own on and off services when its feature bits list them; otherwise
            // it falls back to an HVAC mode.
            if ((_features & FeatureTurnOn) != 0)
            {
                Call("turn_on", null);
            }
            else
            {
                // No "on" service of its own: heat for heating, else the first mode that is not off.
                SetMode(_hvacModes.Contains("heat") && _kind == HaClimateKind.Heating
                    ? "heat" : FirstOnMode());
            }
        }
        else if ((_features & FeatureTurnOff) != 0)
        {
            Call("turn_off", null);
        }
        else
        {
            SetMode("off");
        }
    }

    private string FirstOnMode()
    {
        foreach (var mode in _hvacModes)
        {
            if (mode != "off")
            {
                return mode;
            }
        }
        // Used even when heat is not among the entity's modes, for example when no modes were
        // reported.
        return "heat";
    }

    private void SetMode(string mode)
    {
        SetOption("set_hvac_mode", "hvac_mode", mode);
    }

    private void SetOption(string service, string field, string value)
    {
        var data = new JObject();
        data[field] = value;
        Call(service, data);
    }

    private void SetNumber(string service, string field, double value)
    {
        var data = new JObject();
        data[field] = value;
        Call(service, data);
    }

    private void SetSetpoint(string which, double value)
    {
        Log.Debug("CH -> " + EntityId + ": " + which + " " + value.ToString(CultureInfo.InvariantCulture));
        lock (_lock)
        {
            // The band test uses the applied state, so a heat or cool dial without a band writes
            // the single target, just as Auto does.
            var band = _low.HasValue && _high.HasValue && !_target.HasValue;
            if (which != "humidity")
            {
                // Limits use the entity's range, not the dial's. With min 16 and step 0.5, a cool
                // value of 15 in a band becomes 16.5 and marks _clamped. Humidity is not limited
                // here.
                var limited = System.Math.Max(which == "cool" && band ? _minTemp + _step : _minTemp,
                    System.Math.Min(_maxTemp, value));
                if (limited != value)
                {
                    value = limited;
                    _clamped = true;
                }
            }
            if (which == "heat" && band)
            {
                _pendingLow = value;
                // The applied band is updated too, so the status and a later SendPending see the
                // new value before Home Assistant confirms it.
                _low = value;
            }
            else if (which == "cool" && band)
            {
                _pendingHigh = value;
                _high = value;
            }
            else if (which == "humidity")
            {
                _pendingHumidity = value;
            }
            else
            {
                _pendingTarget = value;
                _target = value;
            }
            // Each change renews the hold, so states arriving while the user is still turning the
            // dial don't pull it back.
            _holdUntil = System.DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }
        // Each change restarts the send timer, and SendPending sends whatever is pending when it
        // runs.
        _sendTimer.Restart();
    }

    private void SendPending()
    {
        double? target, low, high, humidity, bandLow, bandHigh;
        bool clamped;
        lock (_lock)
        {
            // Pending values are taken and cleared in one locked step, so a setpoint arriving
            // during the calls waits for the next send.
            target = _pendingTarget;
            low = _pendingLow;
            high = _pendingHigh;
            humidity = _pendingHumidity;
            bandLow = _low;
            bandHigh = _high;
            clamped = _clamped;
            _clamped = false;
            _pendingTarget = null;
            _pendingLow = null;
            _pendingHigh = null;
            _pendingHumidity = null;
            // The hold is renewed from the send itself, giving Home Assistant time to report the
            // new setpoint before parked states are applied.
            _holdUntil = System.DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }
        if (target.HasValue)
        {
            SetNumber("set_temperature", "temperature", target.Value);
        }
        if (low.HasValue || high.HasValue)
        {
            // A range call needs both ends. The missing side comes from the applied band: moving
            // heat to 19 in a 20–24 band sends 19 and 24. With no band known, the pending ends are
            // dropped.
            if (bandLow.HasValue && bandHigh.HasValue)
            {
                SetRange(low ?? bandLow.Value, high ?? bandHigh.Value);
            }
        }
        if (humidity.HasValue)
        {
            SetNumber("set_humidity", "humidity", humidity.Value);
        }
        using (PropertyChangeTracker.StartBatchedUpdate(false))
        {
            PushSetpoints();
            if (clamped)
            {
                // After clamping, the dials are re-pushed so the screen shows the limited value,
                // not the one dragged.
                _ui.Repush(new[] { "setpointHeat", "setpointCool", "setpointAuto" });
            }
        }
        if (SetStatus(StatusText()))
        {
            NotifyChanged();
        }
    }

    private void SetRange(double low, double high)
    {
        var data = new JObject();
        data["target_temp_low"] = low;
        data["target_temp_high"] = high;
        Call("set_temperature", data);
    }

    private void Call(string service, JObject data)
    {
        Log.Debug("CH -> " + EntityId + ": " + service + (data != null ? " " + data.ToString(Newtonsoft.Json.Formatting.None) : ""));
        // CallService reports success as a bool; nothing is retried.
        if (CallService(service, data))
        {
            // A successful call restarts a 5 s recheck that re-pushes the writable values; a
            // failed call takes back the last reported state and re-pushes at once so the screen
            // drops the unsent choice.
            _recheck.Restart();
        }
        else
        {
            Apply(_reported, true);
            PushWritable();
        }
    }

    private void PushWritable()
    {
        // Re-push the writable values, so the screen shows what the entity holds again.
        try
        {
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                // Batched so the nine re-pushes cost one repaint.
                _ui.Repush(WritableIds);
            }
        }
        catch (System.Exception e)
        {
            Log.Error("Refreshing " + EntityId + " FAILED: " + e.Message);
        }
    }

    // ---------- properties, setters and actions ----------

    private void BuildProperties(JObject a)
    {
        _ui.AddText("temperatureUnits", "Celsius");
        _ui.AddText("modeIcon", IconOf(null, null));
        _ui.AddText("currentTemperatureLabel", "Room");
        _ui.AddNumber("currentTemperature", null, 0);
        foreach (var p in new[] { "heatModeEnabled", "coolModeEnabled", "autoModeEnabled" })
        {
            _ui.AddBool(p, false);
        }
        // Heat starts at the entity floor and cool at the top of its range; Apply replaces both
        // once a state arrives.
        _ui.AddNumber("setpointHeat", _dialMin, _heatMax, _step, _minTemp);
        _ui.AddNumber("setpointCool", _dialMin + _step, _coolMax, _step, _coolMax);
        Log.Debug(EntityId + ": dial heat " + HaWaterHeater.Range(_dialMin, _heatMax, _step) +
            ", cool " + HaWaterHeater.Range(_dialMin + _step, _coolMax, _step) +
            " (HA " + HaWaterHeater.Range(_minTemp, _maxTemp, _step) + ")");
        _ui.AddNumber("setpointAuto", _dialMin, _maxTemp, _step, _minTemp);
        _ui.AddNumber("targetHumidity", _minHumidity, _maxHumidity, _humidityStep, _minHumidity);
        // The humidity dial is always registered; this flag, from the feature bit, tells the
        // screen whether to show it.
        _ui.AddBool("hasHumidity", (_features & FeatureTargetHumidity) != 0);
        AddPicker("hvacMode", _hvacModes);
        AddPicker("fanMode", HaAttributes.ListOf(a, "fan_modes"));
        AddPicker("swingMode", HaAttributes.ListOf(a, "swing_modes"));
        AddPicker("swingHorizontalMode", HaAttributes.ListOf(a, "swing_horizontal_modes"));
        AddPicker("presetMode", HaAttributes.ListOf(a, "preset_modes"));
    }

    private void AddPicker(string id, List<string> options)
    {
        // An empty list gets the default "none" and a false flag. The flag's id is built from the
        // picker id, so fanMode becomes hasFanModes.
        _ui.AddOptions(id, HaAttributes.Options(options), options.Count > 0 ? options[0] : "none");
        _ui.AddBool("has" + char.ToUpperInvariant(id[0]) + id.Substring(1) + "s", options.Count > 0);
    }

    private void RegisterSetters()
    {
        _ui.AddSetter("setpointHeat", DriverEntityValueType.Number,
            v => SetSetpoint("heat", RuntimeUi.NumberArg(v)));
        _ui.AddSetter("setpointCool", DriverEntityValueType.Number,
            v => SetSetpoint("cool", RuntimeUi.NumberArg(v)));
        // Auto writes the single target; in SetSetpoint, "target" also takes the final branch.
        _ui.AddSetter("setpointAuto", DriverEntityValueType.Number,
            v => SetSetpoint("target", RuntimeUi.NumberArg(v)));
        _ui.AddSetter("targetHumidity", DriverEntityValueType.Number,
            v => SetSetpoint("humidity", RuntimeUi.NumberArg(v)));
        _ui.AddSetter("hvacMode", DriverEntityValueType.String, v => SetMode(RuntimeUi.TextArg(v)));
        _ui.AddSetter("fanMode", DriverEntityValueType.String,
            v => SetOption("set_fan_mode", "fan_mode", RuntimeUi.TextArg(v)));
        _ui.AddSetter("swingMode", DriverEntityValueType.String,
            v => SetOption("set_swing_mode", "swing_mode", RuntimeUi.TextArg(v)));
        _ui.AddSetter("swingHorizontalMode", DriverEntityValueType.String,
            v => SetOption("set_swing_horizontal_mode", "swing_horizontal_mode", RuntimeUi.TextArg(v)));
        _ui.AddSetter("presetMode", DriverEntityValueType.String,
            v => SetOption("set_preset_mode", "preset_mode", RuntimeUi.TextArg(v)));
    }

    private void RegisterActions(JObject a)
    {
        // Option lists come from the attributes at construction, matching the pickers; later
        // changes in Home Assistant are not picked up.
        _ui.AddChoiceAction("setMode", "Set mode", "Mode", HaAttributes.Options(_hvacModes),
            v => SetMode(v));
        _ui.AddChoiceAction("setFanSpeed", "Set fan speed", "Fan speed",
            HaAttributes.Options(HaAttributes.ListOf(a, "fan_modes")), v => SetOption("set_fan_mode", "fan_mode", v));
        _ui.AddChoiceAction("setSwing", "Set swing", "Swing",
            HaAttributes.Options(HaAttributes.ListOf(a, "swing_modes")), v => SetOption("set_swing_mode", "swing_mode", v));
        _ui.AddChoiceAction("setHorizontalSwing", "Set horizontal swing", "Horizontal swing",
            HaAttributes.Options(HaAttributes.ListOf(a, "swing_horizontal_modes")),
            v => SetOption("set_swing_horizontal_mode", "swing_horizontal_mode", v));
        _ui.AddChoiceAction("setPreset", "Set preset", "Preset",
            HaAttributes.Options(HaAttributes.ListOf(a, "preset_modes")), v => SetOption("set_preset_mode", "preset_mode", v));
        // This action calls the service directly, with no hold or pending step; its range is the
        // entity's, not the dial's.
        _ui.AddNumberAction("setTemperature", "Set temperature", "Temperature", _minTemp, _maxTemp, _step, v => SetNumber("set_temperature", "temperature", v));
        if ((_features & FeatureTargetTemperatureRange) != 0)
        {
            var args = new Dictionary<string, DriverEntityParameterDefinition>();
            // Heat runs up to one step below the maximum and cool from one step above the minimum,
            // so the two ranges allow low below high.
            args["low"] = RuntimeUi.NumberParameter("Heat to", _minTemp, _maxTemp - _step, _step);
            args["high"] = RuntimeUi.NumberParameter("Cool to", _minTemp + _step, _maxTemp, _step);
            _ui.AddAction("setTemperatureRange", "Set heat / cool temperatures", args,
                parameters =>
                {
                    DriverEntityValue low, high;
                    // When either parameter is missing, nothing is sent.
                    if (parameters != null && parameters.TryGetValue("low", out low) &&
                        parameters.TryGetValue("high", out high))
                    {
                        SetRange(ClampHeat(RuntimeUi.NumberArg(low)), ClampCool(RuntimeUi.NumberArg(high)));
                    }
                });
        }
        if ((_features & FeatureTargetHumidity) != 0)
        {
            _ui.AddNumberAction("setHumidity", "Set humidity", "Humidity", _minHumidity, _maxHumidity, _humidityStep,
                v => SetNumber("set_humidity", "humidity", v));
        }
    }

    /// <summary>
    /// The floor of a temperature dial, in the unit the entity reports: the entity's own
    /// floor, or 41 F / 5 C when that is lower.
    /// </summary>
    public static double DialMinimum(double min, bool fahrenheit)
    {
        // For example, Celsius min 7 gives a dial from 5, while min 4 keeps 4; Fahrenheit min 45
        // gives 41.
        return System.Math.Min(min, fahrenheit ? 41 : 5);
    }

    private double Clamp(double value)
    {
        return System.Math.Max(_minTemp, System.Math.Min(_maxTemp, value));
    }

    private double ClampHeat(double value)
    {
        return System.Math.Max(_minTemp, System.Math.Min(_heatMax, value));
    }

    private double ClampCool(double value)
    {
        // Cool never goes below one step over the floor: with min 16, step 0.5 and max 30, a value
        // of 10 becomes 16.5 and 31 becomes 30.
        return System.Math.Max(_minTemp + _step, System.Math.Min(_coolMax, value));
    }

    private static string Degrees(double value)
    {
        // At most one decimal, in invariant culture: 21.0 becomes "21°" and 22.5 becomes "22.5°".
        return value.ToString("0.#", CultureInfo.InvariantCulture) + "°";
    }
}
