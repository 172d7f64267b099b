using System;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Linq;

/// <summary>One number entity (number.*, or an input_number helper) shown as a gauge in the UX 360 app.</summary>
public class HaNumber : HaMemberDevice, IHasCapabilities
{
    public const string Domain = "number";
    public const string HelperDomain = "input_number";

    /// <summary>The Crestron Home page.</summary>
    public const string UiDefinitionFile = "Number.xml";

    /// <summary>The tile's icon.</summary>
    public const string Icon = "icFineTuneRegular";

    /// <summary>
    /// Settling pause so a level that keeps moving is sent as one call.
    /// </summary>
    private const int SendDelayMs = 500;

    /// <summary>
    /// How long the app's level is shown after a request, over the Home Assistant feedback still
    /// reporting the level the request replaced.
    /// </summary>
    private const int FeedbackHoldMs = 2000;

    /// <summary>
    /// How long after a request the gauge and the switch are pushed again.
    /// </summary>
    private const int RecheckMs = 5000;

    private readonly RuntimeUi _ui;
    private readonly CapabilityTracker _capabilities;
    private readonly object _lock = new object();
    private readonly double _min, _max, _step;
    private readonly string _unit;
    private readonly int _decimals;

    /// <summary>The value last received (Home Assistant state or after a command), on the Home Assistant scale.</summary>
    private double? _value;

    // The entity's state -> shown as the tile's status.
    private string _state;

    // The last state Home Assistant reported -> shown again when a request fails.
    private HaEntityState _reported;

    /// <summary>A value waiting out the settling pause, on the Home Assistant scale.</summary>
    private double? _pending;
    private DateTime _holdUntil = DateTime.MinValue;
    private HaEntityState _heldState;
    private readonly RestartableTimer _sendTimer;
    private readonly RestartableTimer _heldTimer;
    private readonly RestartableTimer _recheck;

    /// <summary>
    /// Builds the whole page once from the first state: the range, step, unit and decimals are
    /// fixed for the object's life, and later attribute changes are only logged.
    /// </summary>
    public HaNumber(string controllerId, string entityId, HaEntityState initialState,
                    Func<string, JObject, bool> call, string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, logger));

        _ui = new RuntimeUi(entityId, (id, p) => AddProperty(this, id, p), (id, c) => AddCommand(this, id, c),
                            (id, v) => NotifyPropertyChanged(id, v));
        _sendTimer = new RestartableTimer(SendDelayMs, SendPending);
        _heldTimer = new RestartableTimer(FeedbackHoldMs, ApplyHeldState);
        _recheck = new RestartableTimer(RecheckMs, PushWritable);

        // The range, step and unit are read once (min, max, step, unit_of_measurement).
        JObject uiAttributes = initialState != null ? initialState.Attributes : null;
        _capabilities = new CapabilityTracker(HaAttributes.CapabilitiesOf(uiAttributes, CapabilityKeys));
        _min = HaAttributes.NumberOf(uiAttributes, "min") ?? 0;
        // Keeps the maximum above the minimum so the percent divisions never divide by zero; with
        // min 10 and max 10 the range becomes 10 to 10.000001.
        _max = Math.Max(HaAttributes.NumberOf(uiAttributes, "max") ?? 100, _min + 0.000001);
        double step = HaAttributes.NumberOf(uiAttributes, "step") ?? 1;
        // A zero or negative step would make Snap divide by it or loop badly, so it falls back to
        // 1.
        _step = step > 0 ? step : 1;
        _unit = HaAttributes.TextOf(uiAttributes, "unit_of_measurement") ?? "";
        _decimals = DecimalsOf(_step);

        _ui.AddText("valueText", "");                        // The segment-LED value
        _ui.AddNumber("percent", 0, 100, 1, 0);              // The gauge
        _ui.AddBool("isAboveMin", false);                    // The switch
        _ui.AddSetter("percent", DriverEntityValueType.Number, v => SetPercent(RuntimeUi.NumberArg(v)));
        _ui.AddSetter("isAboveMin", DriverEntityValueType.Boolean, v => SetOn(RuntimeUi.BoolArg(v)));
        _ui.AddNumberAction("setValue", "Set value", _unit.Length > 0 ? "Value (" + _unit + ")" : "Value",
                            _min, _max, _step, delegate(double v) { SetValue(v); });

        // The value is read straight away (no hold is running yet), so the gauge, text and switch
        // start from the first state.
        Read(initialState, true);
        PushValues();

        Status = StatusText();                               // "" until the first state arrives
        TileIcon = Icon;

        // Set last, after every property and command has been added.
        _ui.Registered = true;
    }

    public override GroupKind GroupKind { get { return global::GroupKind.Numbers; } }
    public override Definitions.DeviceUxCategory Category { get { return Definitions.DeviceUxCategory.Other; } }
    public override string Model { get { return "Number"; } }

    // The attributes this page is built from.
    public string Capabilities { get { return _capabilities.Latest; } }

    public bool TakeCapabilitiesChanged() { return _capabilities.TakeChanged(); }

    /// <summary>The gauge, 0-100.</summary>
    public double Percent
    {
        get { lock (_lock) { return PercentOf(_value); } }
    }

    public bool IsAboveMin
    {
        get { lock (_lock) { return _value.HasValue && _value.Value > _min; } }
    }

    /// <summary>Sets the level.</summary>
    public void SetValue(double value)
    {
        // Snapped before it is stored so the shown level, the pending send and the status all
        // agree on one value.
        double snapped = Snap(value);
        Log.Debug("CH -> " + EntityId + ": value " + Format(snapped));
        lock (_lock)
        {
            _pending = snapped;                              // The level waits out the settling pause
            _value = snapped;
            // The hold stops Home Assistant feedback with the old level from pulling the gauge
            // back while the user is still moving it.
            _holdUntil = DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }
        using (PropertyChangeTracker.StartBatchedUpdate())
        {
            PushValues();
        }

        Refresh();
        // Each new request restarts the pause, so a dragged gauge sends only the last level, 500
        // ms after it stops.
        _sendTimer.Restart();
    }

    public void SetPercent(double percent)
    {
        percent = Math.Max(0, Math.Min(100, percent));
        // Maps 0-100 onto the entity's range: with min 10, max 30, 25 percent is 15.
        SetValue(_min + (_max - _min) * percent / 100);
    }

    /// <summary>The switch: on is the top of the range, off is the bottom.</summary>
    public void SetOn(bool on)
    {
        SetValue(on ? _max : _min);
    }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        if (fromHa && state != null && state.Attributes != null
            && _capabilities.Note(HaAttributes.CapabilitiesOf(state.Attributes, CapabilityKeys)))
        {
            Log.Info(EntityId + ": its range, step or unit changed in Home Assistant. The Crestron "
                     + "Home page and actions keep the old ones until the driver restarts.");
        }

        bool applyValue;
        lock (_lock)
        {
            // During the hold only the state text is taken; the number is kept for ApplyHeldState,
            // and only the latest held state survives.
            applyValue = DateTime.UtcNow >= _holdUntil;
            _heldState = applyValue ? null : state;          // Shown once the hold ends; an applied state drops it
        }

        Apply(state, applyValue);
        if (!applyValue) { _heldTimer.Restart(); }
    }

    private void ApplyHeldState()
    {
        HaEntityState state;
        lock (_lock)
        {
            // A later request moved the hold on, so the check waits again rather than showing a
            // stale level.
            if (DateTime.UtcNow < _holdUntil) { _heldTimer.Restart(); return; }   // A request extended the hold
            state = _heldState;
            _heldState = null;
        }
        if (state != null) { Apply(state, true); }
    }

    private void Apply(HaEntityState state, bool value)
    {
        Read(state, value);

        using (PropertyChangeTracker.StartBatchedUpdate())
        {
            PushValues();
        }

        Refresh();
    }

    private void Read(HaEntityState state, bool value)
    {
        lock (_lock)
        {
            // The state text is always updated, so Unavailable shows even while a value is held.
            _reported = state;
            _state = state != null ? state.State : null;
            if (value)
            {
                double parsed;
                // A state that does not parse as an invariant-culture number (e.g. "unknown")
                // clears the value, so the gauge shows 0 and the switch off.
                _value = _state != null
                         && double.TryParse(_state, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                         ? (double?)parsed : null;
            }
        }
    }

    private static readonly string[] CapabilityKeys = { "min", "max", "step", "unit_of_measurement" };

    private static readonly string[] WritableIds = { "percent", "isAboveMin" };

    private void PushValues()
    {
        double? value;
        lock (_lock) { value = _value; }
        _ui.PushText("valueText", value.HasValue ? Format(value.Value) : "");
        _ui.PushNumber("percent", PercentOf(value));
        _ui.PushBool("isAboveMin", value.HasValue && value.Value > _min);
    }

    private void Refresh()
    {
        if (SetStatus(StatusText())) { Log.Debug(EntityId + " status: " + Status); }
        NotifyChanged();
    }

    private string StatusText()
    {
        string state;
        double? value;
        lock (_lock) { state = _state; value = _value; }

        if (state == null && !value.HasValue) { return ""; }                  // Not reported by Home Assistant yet
        if (state == "unavailable") { return "Unavailable"; }
        if (!value.HasValue) { return "Unknown"; }
        return Format(value.Value);
    }

    private void SendPending()
    {
        double? value;
        lock (_lock)
        {
            value = _pending;
            _pending = null;
            // The hold restarts at the send, covering Home Assistant's reply to this call as well.
            _holdUntil = DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }
        if (!value.HasValue) { return; }                     // No interaction since the last call
        var data = new JObject();
        data["value"] = value.Value;
        Call("set_value", data);
    }

    private void Call(string service, JObject data)
    {
        Log.Debug("CH -> " + EntityId + ": " + service + (data != null ? " " + data.ToString(Newtonsoft.Json.Formatting.None) : ""));
        if (CallService(service, data))
        {
            _recheck.Restart();                              // The gauge and the switch are pushed again later
        }
        else
        {
            // On failure the level Home Assistant last reported is taken back, and the gauge and
            // switch are pushed again straight away so the app drops the level the user set.
            Apply(_reported, true);
            PushWritable();                                  // The request failed, the level did not change
        }
    }

    /// <summary>Pushes the gauge and the switch again.</summary>
    private void PushWritable()
    {
        try
        {
            using (PropertyChangeTracker.StartBatchedUpdate())
            {
                _ui.Repush(WritableIds);
            }
        }
        catch (Exception exception)
        {
            Log.Error("Refreshing " + EntityId + " FAILED: " + exception.Message);
        }
    }

    private double PercentOf(double? value)
    {
        if (!value.HasValue) { return 0; }
        // Rounded to whole percent and clamped, since a state outside min and max would otherwise
        // run off the gauge.
        return Math.Max(0, Math.Min(100, Math.Round((value.Value - _min) * 100 / (_max - _min))));
    }

    /// <summary>Clamps a requested value and snaps it to the entity's step and decimals.</summary>
    private double Snap(double value)
    {
        value = Math.Max(_min, Math.Min(_max, value));
        // Steps are counted from the minimum: min 1, step 2, request 4.2 gives 1 + round(1.6) * 2
        // = 5.
        double stepped = _min + Math.Round((value - _min) / _step) * _step;
        // Clamped again because a rounded step can pass the maximum, then rounded to the step's
        // decimals to drop floating-point residue such as 0.30000000000000004.
        return Math.Round(Math.Max(_min, Math.Min(_max, stepped)), _decimals);
    }

    private string Format(double value)
    {
        string text = value.ToString("F" + _decimals, CultureInfo.InvariantCulture);
        return _unit.Length > 0 ? text + " " + _unit : text;
    }

    /// <summary>The decimals a step needs, up to four.</summary>
    private static int DecimalsOf(double step)
    {
        for (int i = 0; i <= 4; i++)
        {
            double scaled = step * Math.Pow(10, i);
            // A step of 0.25 gives 2 (25 is whole at i = 2); steps finer than four decimals stop
            // at 4.
            if (Math.Abs(scaled - Math.Round(scaled)) < 0.000000001)
            {
                return i;
            }
        }
        return 4;
    }
}
