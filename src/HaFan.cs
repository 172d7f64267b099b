using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Linq;

/// <summary>A Home Assistant fan.</summary>
public class HaFan : HaMemberDevice, IHasCapabilities
{
    public const string Domain = "fan";
    public const string UiDefinitionFile = "Fan.xml";
    public const string IconOn = "icFanOn";
    public const string IconOff = "icFanOffDisabled";
    public const int MaxSegmentedSpeeds = 4;
    public const int MinSegments = 2;
    /// <summary>
    /// Five cells at most: Off plus MaxSegmentedSpeeds speeds, matching the showSpeed2 to
    /// showSpeed5 properties.
    /// </summary>
    public const int MaxSegments = 5;                        // Off, then this many - 1 speeds

    public const string TurnedOnEvent = "turnedOn";
    public const string TurnedOffEvent = "turnedOff";

    /// <summary>
    /// Bit flags tested against HA's supported_features with a bitwise AND; several can be set
    /// together.
    /// </summary>
    private const long FeatureSetSpeed = 1;
    private const long FeatureOscillate = 2;
    private const long FeatureDirection = 4;
    private const long FeaturePresetMode = 8;

    /// <summary>
    /// SetPercentage restarts the send timer on every change, so a dragged slider sends only the
    /// value it settles on.
    /// </summary>
    private const int SendDelayMs = 300;                      // a percentage is sent once it has stopped changing this long
    private const int FeedbackHoldMs = 1500;                  // keep showing what was just sent until HA agrees
    public const int RecheckMs = 5000;                        // the writable properties are re-pushed this long after a call

    private readonly RuntimeUi _ui;
    private readonly object _lock = new object();
    private readonly CapabilityTracker _capabilities;
    private string _state;
    private bool _on;
    private double? _percentage;
    private int _speedCount;
    private long _features;
    private string _preset;
    private bool _oscillating;
    private string _direction;
    private double? _pendingPercentage;
    private DateTime _holdUntil = DateTime.MinValue;
    private HaEntityState _heldState;
    private HaEntityState _reported;                          // the last state Home Assistant reported, shown again when a call is declined

    private readonly RestartableTimer _sendTimer;
    private readonly RestartableTimer _heldTimer;
    private readonly RestartableTimer _recheck;

    public HaFan(string controllerId, string entityId, HaEntityState initialState, Func<string, JObject, bool> call, string uiDefinitionPath,
                 IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        // Property writes from the page arrive through this command and are routed to the setters
        // added in RegisterSetters.
        AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, logger));
        _ui = new RuntimeUi(entityId, delegate(string id, CachedPropertyInstance p) { AddProperty(this, id, p); },
                            delegate(string id, DelegateCommandInstance c) { AddCommand(this, id, c); },
                            delegate(string id, DriverEntityValue v) { NotifyPropertyChanged(id, v); });
        _sendTimer = new RestartableTimer(SendDelayMs, SendPending);
        _heldTimer = new RestartableTimer(FeedbackHoldMs, ApplyHeldState);
        _recheck = new RestartableTimer(RecheckMs, PushWritable);

        // A fan created without a state gets null attributes, which builds it as having no speeds,
        // features or presets.
        var attributes = initialState != null ? initialState.Attributes : null;
        _capabilities = new CapabilityTracker(HaAttributes.CapabilitiesOf(attributes, CapabilityKeys));
        BuildProperties(attributes);
        RegisterSetters();
        RegisterActions(attributes);
        DeclareEvent(TurnedOnEvent, "Turned on");
        DeclareEvent(TurnedOffEvent, "Turned off");

        // Status and icon get plain values first, since Apply pushes properties before the real
        // status text can be worked out.
        Status = "";
        TileIcon = IconOff;
        // Speed is taken from the first state, since no hold can be running yet.
        Apply(initialState, true);
        Status = StatusText();
        TileIcon = _on ? IconOn : IconOff;
        // Set only once every property, setter and action has been added and given its first
        // value.
        _ui.Registered = true;
    }

    public override GroupKind GroupKind { get { return GroupKind.Fans; } }
    public override Definitions.DeviceUxCategory Category { get { return Definitions.DeviceUxCategory.Fan; } }
    public override string Model { get { return "Fan"; } }
    public string Capabilities { get { return _capabilities.Latest; } }
    public bool TakeCapabilitiesChanged() { return _capabilities.TakeChanged(); }
    public bool IsOn { get { lock (_lock) return _on; } }
    public double Percentage { get { lock (_lock) return (_on && _percentage.HasValue) ? _percentage.Value : 0.0; } }
    public int SpeedCount { get { lock (_lock) return _speedCount; } }

    [EntityCommand(Id = "on"), EntityCommandMetadata(Programmable = true)]
    public void On() { SetOn(true); }

    [EntityCommand(Id = "off"), EntityCommandMetadata(Programmable = true)]
    public void Off() { SetOn(false); }

    [EntityCommand(Id = "toggle"), EntityCommandMetadata(Programmable = true)]
    public void Toggle() { Call("toggle", null); }

    /// <summary>
    /// How many segments the fan's Crestron Home control shows: Off, then one for each speed, up to
    /// <see cref="MaxSegmentedSpeeds"/> speeds. Zero means a fan with more speeds, which gets the slider instead.
    /// </summary>
    public static int SegmentsFor(int speedCount)
    {
        // For example, 0 speeds gives 2 cells (Off and On), 3 speeds gives 4 cells, and 5 or more
        // gives 0, meaning the slider.
        return speedCount > MaxSegmentedSpeeds ? 0 : Math.Max(MinSegments, speedCount + 1);
    }

    /// <summary>The choices for a segmented control of <paramref name="segments"/> cells: Off, then 1 through the rest.</summary>
    /// <remarks>
    /// A two-cell control has one speed, so its only speed cell reads On.
    /// </remarks>
    public static List<KeyValuePair<string, string>> SegmentOptions(int segments)
    {
        var options = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("0", "Off") };
        for (int i = 1; i < segments; i++)
            options.Add(new KeyValuePair<string, string>(i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                segments == MinSegments ? "On" : i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return options;
    }

    /// <summary>
    /// The segment a state lights: 0 when off, otherwise the lowest speed whose percentage the value does not exceed.
    /// A fan with no speeds lights segment 1.
    /// </summary>
    public static int SegmentOf(bool on, double percentage, int speedCount)
    {
        if (!on) return 0;
        if (speedCount <= 0) return 1;
        // The tiny subtraction keeps a value that lands on a boundary but comes out a hair above
        // it in floating point from moving up a cell. With 3 speeds, 66 % gives 1.98 and so speed
        // 2, and 34 % gives 1.02 and so speed 2 as well.
        var speed = (int)Math.Ceiling(percentage * speedCount / 100.0 - 1e-9);
        // An on fan at 0 % still lights speed 1, and a value above 100 never lights more than the
        // top speed.
        return Math.Max(1, Math.Min(speedCount, speed));
    }

    /// <summary>
    /// Turns the fan on at a speed's percentage, or off for speed 0. Speed N of M is sent as N * 100 / M rounded down,
    /// the top speed as 100.
    /// </summary>
    public bool SetSegment(int segment)
    {
        int speedCount = SpeedCount;
        Log.Debug("CH -> " + EntityId + ": speed " + segment + (speedCount > 0 ? " of " + speedCount : ""));
        if (segment <= 0) return Call("turn_off", null);
        if (speedCount <= 0) return Call("turn_on", null);
        // With 3 speeds, speed 2 is sent as 66 and speed 3 as 100; SegmentOf reads 66 back as
        // speed 2, so the cell stays where it was pressed.
        int percentage = segment >= speedCount ? 100 : (int)Math.Floor(segment * 100.0 / speedCount);
        // The new speed is shown before the call goes out, and HA's older reports are kept back
        // for FeedbackHoldMs.
        Hold(percentage);
        var data = new JObject();
        data["percentage"] = percentage;
        return Call("set_percentage", data);
    }

    /// <summary>Speed by percentage. Zero turns it off.</summary>
    public void SetPercentage(double value)
    {
        // Rounded and kept between 0 and 100, so the later integer cast in SendPending loses
        // nothing.
        value = Math.Max(0.0, Math.Min(100.0, Math.Round(value)));
        Log.Debug("CH -> " + EntityId + ": " + value + " %");
        // Only the latest value is kept; earlier ones that never got sent are dropped.
        lock (_lock) _pendingPercentage = value;
        Hold(value);
        _sendTimer.Restart();
    }

    /// <summary>Turns the fan on or off. No percentage is sent.</summary>
    public bool SetOn(bool on)
    {
        return Call(on ? "turn_on" : "turn_off", null);
    }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        var a = state == null ? null : state.Attributes;
        if (fromHa && state != null && a != null && _capabilities.Note(HaAttributes.CapabilitiesOf(a, CapabilityKeys)))
        {
            // The page and actions were built from the capabilities at startup and are not rebuilt here.
            Log.Info(EntityId + ": its speeds, features or presets changed in Home Assistant. The Crestron Home page and actions keep the old ones until the driver restarts.");
        }
        // HA's "on" and "off" raise the turned on and turned off events.
        NoteEndState(state, fromHa, "on", "off", TurnedOnEvent, TurnedOffEvent);
        bool held;
        lock (_lock)
        {
            // A state that arrives while a hold is running is kept and applied once the hold has
            // ended, so the control does not jump back to the value from before the write. A state
            // applied after the hold drops the held one, so the timer can't replay it over this one.
            held = DateTime.UtcNow < _holdUntil;
            _heldState = held ? state : null;
        }
        Apply(state, !held);
        // Restarting the timer means only the last state received during a hold is applied.
        if (held) _heldTimer.Restart();
        Refresh();
    }

    // Applies the state that arrived during a hold, once the hold has ended.
    private void ApplyHeldState()
    {
        HaEntityState state;
        lock (_lock)
        {
            // A later write has pushed the hold further out, so the timer is set again rather than
            // the held state being applied early.
            if (DateTime.UtcNow < _holdUntil) { _heldTimer.Restart(); return; }
            state = _heldState;
            _heldState = null;
        }
        if (state != null) { Apply(state, true); Refresh(); }
    }

    /// <remarks>
    /// Reads a state and pushes its values. Speed and on/off are taken only when <paramref name="speed"/> is set.
    /// </remarks>
    private void Apply(HaEntityState state, bool speed)
    {
        var a = state == null ? null : state.Attributes;
        lock (_lock)
        {
            _reported = state;
            _state = state == null ? null : state.State;
            // A missing supported_features counts as 0, meaning no optional features.
            _features = (long)(HaAttributes.NumberOf(a, "supported_features") ?? 0.0);
            _speedCount = SpeedCountOf(a);
            _preset = HaAttributes.TextOf(a, "preset_mode");
            var o = a == null ? null : a["oscillating"];
            // Only a JSON true sets oscillating; a missing value, or one of any other type, reads
            // as false.
            _oscillating = o != null && o.Type == JTokenType.Boolean && (bool)o;
            _direction = HaAttributes.TextOf(a, "direction");
            if (speed)
            {
                // A state that arrives during a hold is not allowed to change speed and on/off.
                _on = _state == "on";
                _percentage = HaAttributes.NumberOf(a, "percentage");
            }
        }
        using (PropertyChangeTracker.StartBatchedUpdate(false))
        {
            PushValues();
        }
    }

    private void PushValues()
    {
        bool isOn;
        double percentage;
        int speeds;
        long features;
        string preset, direction;
        bool oscillating;
        lock (_lock)
        {
            isOn = _on;
            // An off fan shows 0 %, whatever percentage HA last reported.
            percentage = (_on && _percentage.HasValue) ? _percentage.Value : 0.0;
            speeds = _speedCount;
            features = _features;
            preset = _preset;
            direction = _direction;
            oscillating = _oscillating;
        }
        int segments = SegmentsFor(speeds);
        _ui.PushBool("showSlider", segments == 0);
        // At most one showSpeed flag is true, so the page shows one segmented control, or none
        // when the slider is shown.
        for (int n = MinSegments; n <= MaxSegments; n++) _ui.PushBool("showSpeed" + n, segments == n);
        _ui.PushBool("isOn", isOn);
        _ui.PushNumber("percentage", percentage);
        if (segments > 0)
        {
            // The cell the current speed is in, Off when the fan is off.
            _ui.PushText("speed" + segments, SegmentOf(isOn, percentage, speeds).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        _ui.PushBool("canOscillate", (features & FeatureOscillate) != 0);
        _ui.PushBool("oscillating", oscillating);
        // Direction is offered only when the feature bit is set and HA actually reports a
        // direction.
        _ui.PushBool("canSetDirection", (features & FeatureDirection) != 0 && direction != null);
        if (direction != null) _ui.PushText("direction", direction);
        if (preset != null) _ui.PushText("presetMode", preset);
    }

    private void Refresh()
    {
        bool isOn;
        lock (_lock)
        {
            isOn = _on;
        }
        bool changed = SetStatus(StatusText());
        SetTileIcon(isOn ? IconOn : IconOff);
        NotifyChanged();
        if (changed) Log.Debug(EntityId + " status: " + Status);
    }

    private string StatusText()
    {
        string st, preset;
        bool on;
        double? percentage;
        int speeds;
        lock (_lock)
        {
            st = _state; on = _on; percentage = _percentage; speeds = _speedCount; preset = _preset;
        }
        if (st == null) return "";
        if (st == "unavailable") return "Unavailable";
        if (st != "on" && st != "off") return "Unknown";
        if (!on) return "Off";
        string text = "On";
        if (preset != null) text += " · " + HaAttributes.Label(preset);
        else if (percentage.HasValue && speeds > MaxSegmentedSpeeds) text += " · " + percentage.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " %";
        else if (percentage.HasValue && speeds > 0) text += " · Speed " + SegmentOf(true, percentage.Value, speeds);
        return text;
    }

    // Home Assistant's state arrives later, so what was just written is shown until HA agrees, rather than an
    // older state moving the control back.
    private void Hold(double percentage)
    {
        lock (_lock)
        {
            _holdUntil = DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
            _on = percentage > 0.0;
            // Sending 0 turns the fan off but keeps the last percentage rather than storing 0.
            _percentage = percentage > 0.0 ? percentage : _percentage;
        }
        using (PropertyChangeTracker.StartBatchedUpdate(false))
        {
            PushValues();
        }
        Refresh();
    }

    // Sends the last percentage once the value has stopped changing.
    private void SendPending()
    {
        double? percentage;
        lock (_lock)
        {
            percentage = _pendingPercentage;
            _pendingPercentage = null;
            // The hold is extended at the moment of sending, so it runs FeedbackHoldMs from the
            // call and not from the last slider move.
            _holdUntil = DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }
        if (!percentage.HasValue) return;
        if (percentage.Value <= 0.0) Call("turn_off", null);
        else
        {
            var data = new JObject();
            // A value of 0 was sent as turn_off above, so set_percentage only ever gets 1 to 100.
            data["percentage"] = (int)percentage.Value;
            Call("set_percentage", data);
        }
    }

    /// <summary>
    /// Calls a service on the fan. When the call is accepted, the writable properties are re-pushed after
    /// <see cref="RecheckMs"/>; when it is declined, they are re-pushed at once, so the control shows the last known values again.
    /// </summary>
    private bool Call(string service, JObject data)
    {
        Log.Debug("CH -> " + EntityId + ": " + service + (data != null ? " " + data.ToString(Newtonsoft.Json.Formatting.None) : ""));
        if (CallService(service, data))
        {
            // If HA never reports the change, the control goes back to the last known values after
            // RecheckMs.
            _recheck.Restart();
            return true;
        }
        // A declined call puts back the last reported state and re-pushes at once, so a control the
        // user moved, or a speed held for the call, does not keep showing a value that was never
        // applied.
        Apply(_reported, true);
        Refresh();
        PushWritable();
        return false;
    }

    /// <summary>
    /// Re-publishes the writable properties, rather than every property on the device.
    /// </summary>
    private void PushWritable()
    {
        try { using (PropertyChangeTracker.StartBatchedUpdate(false)) { _ui.Repush(WritableIds); } }
        catch (Exception ex) { Log.Error("Refreshing " + EntityId + " FAILED: " + ex.Message); }
    }

    /// <summary>Adds every property the fan's page uses.</summary>
    private void BuildProperties(JObject attributes)
    {
        _ui.AddBool("isOn", false);
        _ui.AddNumber("percentage", 0, 100, 1, 0);
        _ui.AddBool("showSlider", false);
        for (int n = MinSegments; n <= MaxSegments; n++)
        {
            _ui.AddOptions("speed" + n, SegmentOptions(n), "0");
            _ui.AddBool("showSpeed" + n, false);
        }
        _ui.AddBool("canOscillate", false);
        _ui.AddBool("oscillating", false);
        _ui.AddBool("canSetDirection", false);
        _ui.AddOptions("direction", Directions, "forward");
        var presets = HaAttributes.ListOf(attributes, "preset_modes");
        // With no presets the default is "none", and hasPresetModes tells the page to hide the
        // preset control.
        _ui.AddOptions("presetMode", HaAttributes.Options(presets), presets.Count > 0 ? presets[0] : "none");
        _ui.AddBool("hasPresetModes", presets.Count > 0);
    }

    private void RegisterSetters()
    {
        _ui.AddSetter("isOn", DriverEntityValueType.Boolean, delegate (DriverEntityValue v) { SetOn(RuntimeUi.BoolArg(v)); });
        _ui.AddSetter("percentage", DriverEntityValueType.Number, delegate (DriverEntityValue v) { SetPercentage(RuntimeUi.NumberArg(v)); });
        for (int n = MinSegments; n <= MaxSegments; n++)
            _ui.AddSetter("speed" + n, DriverEntityValueType.String, delegate (DriverEntityValue v) { SetSegment(SegmentArg(v)); });
        _ui.AddSetter("oscillating", DriverEntityValueType.Boolean, delegate (DriverEntityValue v)
        {
            var data = new JObject();
            data["oscillating"] = RuntimeUi.BoolArg(v);
            Call("oscillate", data);
        });
        _ui.AddSetter("direction", DriverEntityValueType.String, delegate (DriverEntityValue v)
        {
            var data = new JObject();
            data["direction"] = RuntimeUi.TextArg(v);
            Call("set_direction", data);
        });
        _ui.AddSetter("presetMode", DriverEntityValueType.String, delegate (DriverEntityValue v)
        {
            var data = new JObject();
            data["preset_mode"] = RuntimeUi.TextArg(v);
            Call("set_preset_mode", data);
        });
    }

    /// <summary>The actions the device supports, for the commands Crestron Home can send to it.</summary>
    private void RegisterActions(JObject attributes)
    {
        long features = (long)(HaAttributes.NumberOf(attributes, "supported_features") ?? 0.0);
        if ((features & FeatureSetSpeed) != 0)
        {
            // Speed actions are fixed from the startup attributes; UpdateState only logs later
            // changes.
            int segments = SegmentsFor(SpeedCountOf(attributes));
            if (segments > 0)
            {
                _ui.AddChoiceAction("setSpeed", "Set speed", "Speed", SegmentOptions(segments),
                    delegate (string v) { int n; if (int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n)) SetSegment(n); });
            }
            else
            {
                _ui.AddNumberAction("setSpeed", "Set speed", "Speed (%)", 0, 100, 1, delegate (double v) { SetPercentage(v); });
            }
        }
        if ((features & FeatureOscillate) != 0)
        {
            var options = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("on", "On"),
                new KeyValuePair<string, string>("off", "Off")
            };
            _ui.AddChoiceAction("setOscillation", "Set oscillation", "Oscillation", options, delegate (string v)
            {
                var data = new JObject();
                data["oscillating"] = (v == "on");
                Call("oscillate", data);
            });
        }
        if ((features & FeatureDirection) != 0)
        {
            _ui.AddChoiceAction("setDirection", "Set direction", "Direction", Directions, delegate (string v)
            {
                var data = new JObject();
                data["direction"] = v;
                Call("set_direction", data);
            });
        }
        // Registered even when HA lists no presets; it then offers no choices.
        _ui.AddChoiceAction("setPreset", "Set preset", "Preset", HaAttributes.Options(HaAttributes.ListOf(attributes, "preset_modes")), delegate (string v)
        {
            var data = new JObject();
            data["preset_mode"] = v;
            Call("set_preset_mode", data);
        });
    }

    /// <summary>A segment arrives as the text the command's options are in, and is read back to a number.</summary>
    public static int SegmentArg(DriverEntityValue value)
    {
        int segment;
        // Text that is not a number reads as 0, and SetSegment treats 0 as turn off.
        return int.TryParse(RuntimeUi.TextArg(value), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out segment) ? segment : 0;
    }

    /// <summary>100 over <c>percentage_step</c>: how many speeds HA says the fan has, but only when it supports speed changes.</summary>
    private static int SpeedCountOf(JObject attributes)
    {
        if (((long)(HaAttributes.NumberOf(attributes, "supported_features") ?? 0.0) & FeatureSetSpeed) == 0) return 0;
        double? step = HaAttributes.NumberOf(attributes, "percentage_step");
        // For example, a step of 33.33 gives 3 speeds. A missing or zero step gives 100, which
        // SegmentsFor turns into the slider.
        return (step.HasValue && step.Value > 0) ? (int)Math.Round(100.0 / step.Value) : 100;
    }

private static readonly string[] CapabilityKeys = new string[] { "preset_modes", "percentage_step", "supported_features" };
    /// <summary>
    /// speed2 to speed5 match the segment properties built for MinSegments to MaxSegments.
    /// </summary>
    private static readonly string[] WritableIds = new string[] { "isOn", "percentage", "speed2", "speed3", "speed4", "speed5", "oscillating", "direction", "presetMode" };
    private static readonly List<KeyValuePair<string, string>> Directions = new List<KeyValuePair<string, string>>
    {
        new KeyValuePair<string, string>("forward", "Forward"),
        new KeyValuePair<string, string>("reverse", "Reverse")
    };
}
