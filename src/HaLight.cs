using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;

/// <summary>
/// A Home Assistant light. Depending on the colour modes it supports it is
/// presented as one of these kinds:
/// <list type="bullet">
///   <item><description>Switched: on and off only;</description></item>
///   <item><description>Dimmable: brightness;</description></item>
///   <item><description>Tunable white: brightness and a colour temperature slider;</description></item>
///   <item><description>Color: brightness, hue and saturation;</description></item>
///   <item><description>Color + white: brightness, hue, saturation and a colour
///   temperature slider.</description></item>
/// </list>
/// Changes from CH are collected briefly and sent as one service call, and
/// HA's feedback is held back for a while after a command.
/// </summary>
public class HaLight : HaDevice
{
    public const string Domain = "light";
    /// <summary>Default lower limit of the colour temperature range.</summary>
    public const long DefaultMinKelvin = 2000;
    /// <summary>Default upper limit of the colour temperature range.</summary>
    public const long DefaultMaxKelvin = 6500;
    /// <summary>Degrees a full hue level maps to: CH uses 0-1.</summary>
    private const double HueMaxDegrees = 359.0;

    /// <summary>How long colour changes are held back to be sent as one command.</summary>
    private const int CollectMs = 100;
    /// <summary>Minimum gap between two light commands.</summary>
    private const int SendIntervalMs = 250;
    /// <summary>How long feedback is held back after a command, so the old level
    /// does not snap the touch screen back under your finger.</summary>
    private const int FeedbackHoldMs = 1500;
    /// <summary>How long after the first real state of a light that was found on
    /// suspiciously low levels are ignored.</summary>
    private const int StartupReplayGuardMs = 5000;
    /// <summary>Levels below this are ignored while the startup guard runs.</summary>
    private const double StartupReplaySuspectLevel = 0.02;

    private readonly object _lock = new object();
    private readonly OnOffMembers _onOff;
    private readonly DimmerMembers _dimmer;
    private readonly ColorMembers _color;
    private readonly IColorTemperature _colorTemp;

    /// <summary>Whether the light is on, as last reported or commanded.</summary>
    private bool _isOn;
    /// <summary>Values waiting to be sent with the next command.</summary>
    private double? _pendingLevel;
    private double? _pendingHue;
    private double? _pendingSaturation;
    private long? _pendingKelvin;
    /// <summary>True when hue or saturation was set after the colour temperature;
    /// decides which of them a command carries.</summary>
    private bool _colorTouchedLast;
    /// <summary>Colour to send with the next command that turns the light on.</summary>
    private LightCommand _deferredColor;
    private CTimer _sendTimer;
    private DateTime _lastSent = DateTime.MinValue;
    /// <summary>Time of the last command from CH; feedback is held back for a
    /// while after it.</summary>
    private DateTime _lastCommand = DateTime.MinValue;

    /// <summary>Colour and temperature as HA last reported them while on.</summary>
    private string _haColorMode;
    private double? _haHueDegrees;
    private double? _haSaturationPercent;
    private long? _haKelvin;
    private HaEntityState _heldState;
    private CTimer _feedbackTimer;

    /// <summary>Suppresses notifications while the members are being set up.</summary>
    private bool _constructing = true;

    /// <summary>Set once HA has delivered a state of its own.</summary>
    private bool _hadRealState;
    /// <summary>Startup replay guard, but only for a light that was found on.</summary>
    private DateTime _replayGuardUntil = DateTime.MinValue;

    public HaLight(
        string controllerId,
        string entityId,
        HaLightKind kind,
        long minKelvin,
        long maxKelvin,
        HaEntityState initialState,
        bool fromHa,
        Func<string, JObject, bool> call)
        : base(controllerId, entityId, initialState, call)
    {
        Kind = kind;
        MinKelvin = minKelvin;
        MaxKelvin = maxKelvin;
        _isOn = IsOn(initialState);

        if (kind == HaLightKind.Switched)
        {
            _onOff = new OnOffMembers(this, _isOn);
            RegisterObjectWithAttributes(_onOff);
        }
        else
        {
            _dimmer = new DimmerMembers(this, LevelOf(initialState));
            RegisterObjectWithAttributes(_dimmer);
        }

        if (kind == HaLightKind.Color || kind == HaLightKind.ColorAndWhite)
        {
            _color = new ColorMembers(this);
            RegisterObjectWithAttributes(_color);
        }

        if (kind == HaLightKind.TunableWhite)
        {
            var colorTemp = new ColorTemperatureMembers(this, minKelvin, maxKelvin);
            RegisterObjectWithAttributes(colorTemp);
            _colorTemp = colorTemp;
        }
        else if (kind == HaLightKind.ColorAndWhite)
        {
            var emulated = new EmulatedColorTemperatureMembers(this, minKelvin, maxKelvin);
            RegisterObjectWithAttributes(emulated);
            _colorTemp = emulated;
        }

        // Members are filled from the initial state while _constructing still suppresses
        // notifications.
        ApplyColor(initialState);
        _constructing = false;

        // Only a state from HA starts the startup guard; a stored initial state does not.
        if (fromHa)
            NoteRealState(initialState);
    }

    public HaLightKind Kind { get; private set; }

    /// <summary>The colour temperature range the members were registered with.</summary>
    public long MinKelvin { get; private set; }
    public long MaxKelvin { get; private set; }

    public override Definitions.DeviceUxCategory Category
    {
        get { return Definitions.DeviceUxCategory.Light; }
    }

    public override string Model
    {
        get
        {
            switch (Kind)
            {
                case HaLightKind.Switched: return "Switched Light";
                case HaLightKind.TunableWhite: return "Tunable White Light";
                case HaLightKind.Color: return "Color Light";
                case HaLightKind.ColorAndWhite: return "Color + White Light";
                default: return "Dimmable Light";
            }
        }
    }

    public override string SavedKind
    {
        get { return Kind.ToString(); }
    }

    /// <summary>The light's type, derived from the colour modes it advertises:
    /// plain onoff is a switched light, colour modes make a colour light (with
    /// white when colour temperature is advertised too), colour temperature
    /// alone a tunable white light and anything else a dimmer.</summary>
    public static HaLightKind KindOf(HaEntityState state)
    {
        // A light advertising no modes is treated as dimmable.
        var modes = state.SupportedColorModes;
        if (modes == null || modes.Count == 0)
            return HaLightKind.Dimmable;

        var onlyOnOff = true;
        var colour = false;
        var temperature = false;
        foreach (var mode in modes)
        {
            // Any mode besides onoff, even brightness, makes the light at least dimmable.
            if (mode != "onoff")
                onlyOnOff = false;
            if (mode == "hs" || mode == "xy" || mode == "rgb" || mode == "rgbw" || mode == "rgbww")
                colour = true;
            else if (mode == "color_temp")
                temperature = true;
        }

        if (onlyOnOff)
            return HaLightKind.Switched;
        if (colour)
        {
            if (!temperature)
                return HaLightKind.Color;
            return HaLightKind.ColorAndWhite;
        }
        return temperature ? HaLightKind.TunableWhite : HaLightKind.Dimmable;
    }

    /// <summary>The colour modes a light of the given kind works with.</summary>
    public static List<string> ModesFor(HaLightKind kind)
    {
        switch (kind)
        {
            case HaLightKind.Switched:
                return new List<string> { "onoff" };
            case HaLightKind.TunableWhite:
                return new List<string> { "color_temp" };
            case HaLightKind.Color:
                return new List<string> { "hs" };
            case HaLightKind.ColorAndWhite:
                return new List<string> { "hs", "color_temp" };
            default:
                return new List<string> { "brightness" };
        }
    }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        if (fromHa)
            NoteRealState(state);

        lock (_lock)
        {
            _isOn = IsOn(state);
        }

        // A switched light has no dimmer, so on/off is shown at once and is never held back after
        // a command.
        if (_dimmer == null)
        {
            _onOff.Set(IsOn(state));
            return;
        }

        lock (_lock)
        {
            // Time left in the hold, e.g. a command 400 ms ago leaves 1500 - 400 = 1100 ms. Only
            // the newest state is kept; an existing timer is reused, so several reports during the
            // hold end in one Apply.
            var left = FeedbackHoldMs - (int)(DateTime.UtcNow - _lastCommand).TotalMilliseconds;
            if (left > 0)
            {
                _heldState = state;
                if (_feedbackTimer == null)
                    _feedbackTimer = new CTimer(o => ApplyHeldState(), left);
                return;
            }
            // A state applied after the hold drops the held one, so the timer can't replay it.
            _heldState = null;
        }

        Apply(state);
    }

    protected override void ShowNoState()
    {
        lock (_lock)
        {
            _isOn = false;
        }

        if (_dimmer == null)
        {
            _onOff.Set(false);
            return;
        }

        _dimmer.Set(0);
    }

    internal void Notify(string propertyId, DriverEntityValue value)
    {
        if (!_constructing)
            NotifyPropertyChanged(propertyId, value);
    }

    /// <summary>Brightness, then colour and colour temperature.</summary>
    private void Apply(HaEntityState state)
    {
        _dimmer.Set(LevelOf(state));
        ApplyColor(state);
    }

    /// <summary>Copies HA's colour and colour temperature into the members while
    /// the light is on. The colour temperature follows only in color_temp mode
    /// or on a tunable white light.</summary>
    private void ApplyColor(HaEntityState state)
    {
        // Nothing is copied while the light is off, so the last colour seen while on stays in both
        // the members and the _ha fields.
        if (state == null || !IsOn(state))
            return;

        // Hue and saturation count only outside color_temp mode.
        var temperatureMode = state.ColorMode == "color_temp";
        lock (_lock)
        {
            if (state.ColorMode != null)
                _haColorMode = state.ColorMode;

            // Hue and saturation are only taken together.
            if (!temperatureMode && state.HueDegrees != null && state.SaturationPercent != null)
            {
                _haHueDegrees = state.HueDegrees;
                _haSaturationPercent = state.SaturationPercent;
            }
            // On a colour + white light the temperature counts only in color_temp mode; a tunable
            // white light always takes it.
            if (state.ColorTempKelvin != null
                && (temperatureMode || Kind == HaLightKind.TunableWhite))
            {
                _haKelvin = state.ColorTempKelvin;
            }
        }

        if (_color != null && !temperatureMode
            && state.HueDegrees != null && state.SaturationPercent != null)
        {
            _color.Set(Clamp01((double)state.HueDegrees / HueMaxDegrees),
                Clamp01((double)state.SaturationPercent / 100.0));
        }

        if (_colorTemp != null && state.ColorTempKelvin != null
            && (temperatureMode || Kind == HaLightKind.TunableWhite))
        {
            // HA's value is clamped to the registered range, which the member's range property
            // also declares.
            _colorTemp.Set(Math.Max(MinKelvin, Math.Min(MaxKelvin, (long)state.ColorTempKelvin)));
        }
    }

    private void NoteRealState(HaEntityState state)
    {
        // The guard starts only on the first real state and only if the light is on; a light found
        // off is never guarded.
        if (!_hadRealState)
        {
            _hadRealState = true;
            if (IsOn(state))
                _replayGuardUntil = DateTime.UtcNow.AddMilliseconds(StartupReplayGuardMs);
        }
    }

    private void ApplyHeldState()
    {
        HaEntityState state;
        lock (_lock)
        {
            state = _heldState;
            _heldState = null;
            Timers.Stop(ref _feedbackTimer);
            // The hold is measured again because a new command may have moved _lastCommand while
            // the timer ran; if time is still left, the held state is kept and the timer restarted
            // for the rest.
            var left = FeedbackHoldMs - (int)(DateTime.UtcNow - _lastCommand).TotalMilliseconds;
            if (state != null && left > 0)
            {
                _heldState = state;
                _feedbackTimer = new CTimer(o => ApplyHeldState(), left);
                return;
            }
        }
        if (state != null)
            Apply(state);
    }

    private void SetOn(bool on)
    {
        LogCommand(on ? "on" : "off");
        Send(new LightCommand { On = on });
    }

    private void SetLevel(double level)
    {
        LogCommand("setLevel " + level);
        level = Clamp01(level);

        // Right after startup a very low level is taken for a stale value
        // replayed by CH and ignored.
        if (level < StartupReplaySuspectLevel
            && DateTime.UtcNow < _replayGuardUntil)
        {
            Log.Info("Ignored level " + level + " for " + EntityId
                + " right after startup (stale value replayed by CH)");
            return;
        }

        lock (_lock)
        {
            _pendingLevel = level;
        }
        ScheduleSend();
    }

    private void SetHue(double hue)
    {
        LogCommand("setHue " + hue + " (" + Math.Round(hue * HueMaxDegrees) + " deg)");
        hue = Clamp01(hue);
        lock (_lock)
        {
            _pendingHue = hue;
            _colorTouchedLast = true;
        }
        // Update the members at once rather than waiting for HA's report.
        _color.Set(hue, _color.LightColorSaturation);
        ScheduleSend();
    }

    private void SetSaturation(double saturation)
    {
        LogCommand("setSaturation " + saturation);
        saturation = Clamp01(saturation);
        lock (_lock)
        {
            _pendingSaturation = saturation;
            _colorTouchedLast = true;
        }
        _color.Set(_color.LightColorHue, saturation);
        ScheduleSend();
    }

    private void SetKelvin(long kelvin)
    {
        LogCommand("setColorTemperature " + kelvin + " K");
        // Clamped to the range the members were registered with, e.g. 9000 K in 2000-6500 becomes
        // 6500.
        kelvin = Math.Max(MinKelvin, Math.Min(MaxKelvin, kelvin));
        lock (_lock)
        {
            _pendingKelvin = kelvin;
            _colorTouchedLast = false;
        }
        // The member follows at once, as for colour.
        _colorTemp.Set(kelvin);
        ScheduleSend();
    }

    private void ScheduleSend()
    {
        lock (_lock)
        {
            // Every change from CH restarts the feedback hold, even if the send itself is still
            // waiting.
            _lastCommand = DateTime.UtcNow;
            if (_sendTimer != null)
                return;

            // Waits at least CollectMs so a burst of slider changes goes out as one call, and
            // longer if the last send was under SendIntervalMs ago, e.g. a send 50 ms ago gives
            // 250 - 50 = 200 ms. A running timer is left alone, so later changes join the pending
            // command.
            var wait = SendIntervalMs - (int)(DateTime.UtcNow - _lastSent).TotalMilliseconds;
            _sendTimer = new CTimer(o => SendPending(), Math.Max(CollectMs, wait));
        }
    }

    private void SendPending()
    {
        LightCommand cmd = null;
        lock (_lock)
        {
            // The timer is cleared under the lock first, so a change arriving while this runs
            // schedules a fresh send instead of being lost.
            Timers.Stop(ref _sendTimer);
            _lastSent = DateTime.UtcNow;

            var touchedColor = _pendingHue != null || _pendingSaturation != null;
            var touchedTemp = _pendingKelvin != null;

            LightCommand color = null;
            // When both colour and temperature are pending, the one touched last wins; the command
            // never carries both.
            if (touchedColor && (_colorTouchedLast || !touchedTemp))
            {
                // Hue and saturation are always sent together.
                color = new LightCommand
                {
                    HueDegrees = Math.Round((_pendingHue != null ? (double)_pendingHue : _color.LightColorHue) * HueMaxDegrees, 1),
                    SaturationPercent = Math.Round((_pendingSaturation != null ? (double)_pendingSaturation : _color.LightColorSaturation) * 100.0, 1),
                };
            }
            else if (touchedTemp)
            {
                color = new LightCommand { ColorTempKelvin = (long)_pendingKelvin };
            }

            // All pending values are cleared whether or not a command is built, so a dropped
            // colour is not sent later.
            var level = _pendingLevel;
            _pendingLevel = null;
            _pendingHue = null;
            _pendingSaturation = null;
            _pendingKelvin = null;

            // While the light is off, a colour that is only a default or
            // matches what HA already has is dropped.
            if (color != null && !_isOn && LooksLikeChDefault(color))
            {
                Log.Debug("Ignored CH colour for " + EntityId + " while off (" + Describe(color)
                    + "), HA keeps its last colour");
                color = null;
            }

            // A level of zero turns the light off; any colour waits for the
            // next turn on.
            if (level != null && level <= 0)
            {
                cmd = new LightCommand { On = false };
                if (color != null)
                    _deferredColor = color;
            }
            else if (level != null || _isOn)
            {
                // An explicit colour wins over a deferred one; the deferred colour is used once
                // and then dropped.
                cmd = color ?? _deferredColor ?? new LightCommand();
                _deferredColor = null;
                cmd.On = true;
                if (level != null)
                    cmd.Brightness = Math.Max(1, (int)Math.Round((double)level * 255.0));
            }
            else if (color != null)
            {
                // Off and no level: keep the colour for the next turn on.
                _deferredColor = color;
            }
        }

        if (cmd != null)
        {
            lock (_lock)
            {
                // _isOn follows the command at once, so the next send sees the commanded state
                // before HA reports it.
                _isOn = cmd.On;
            }
            Send(cmd);
        }
    }

    private void Send(LightCommand cmd)
    {
        // Turning off carries no data; brightness and colour in the same command are not sent.
        if (!cmd.On)
        {
            CallService("turn_off", null);
            return;
        }

        var data = new JObject();
        if (cmd.Brightness != null)
            data["brightness"] = (int)cmd.Brightness;
        // hs_color needs both values; hue and saturation take precedence over colour temperature.
        if (cmd.HueDegrees != null && cmd.SaturationPercent != null)
            data["hs_color"] = new JArray((double)cmd.HueDegrees, (double)cmd.SaturationPercent);
        else if (cmd.ColorTempKelvin != null)
            data["color_temp_kelvin"] = (long)cmd.ColorTempKelvin;

        // A plain turn_on with no data is sent when there is nothing to set.
        CallService("turn_on", data.Count > 0 ? data : null);
    }

    /// <summary>Whether a colour CH sent while the light is off is only a default
    /// or what HA already has: no saturation, HA's last hue and saturation, or
    /// HA's last colour temperature (within 10 K). A colour temperature for a
    /// colour + white light that HA reports in a colour mode counts too.</summary>
    private bool LooksLikeChDefault(LightCommand color)
    {
        if (color.SaturationPercent != null)
        {
            // Saturation under 1 percent is taken as a default and ignored while off.
            if ((double)color.SaturationPercent < 1.0)
                return true;
            if (_haHueDegrees != null && _haSaturationPercent != null)
            {
                // Within 1.5 degrees and 1.5 percent of HA's last colour, the change is treated as
                // a repeat.
                return Math.Abs((double)color.HueDegrees - (double)_haHueDegrees) < 1.5
                    && Math.Abs((double)color.SaturationPercent - (double)_haSaturationPercent) < 1.5;
            }
            return false;
        }

        if (color.ColorTempKelvin != null)
        {
            // A colour + white light that HA last reported in a colour mode ignores a temperature
            // sent while off, so it does not leave that mode.
            if (Kind == HaLightKind.ColorAndWhite && _haColorMode != null
                && _haColorMode != "color_temp")
            {
                return true;
            }
            return _haKelvin != null
                && Math.Abs((long)color.ColorTempKelvin - (long)_haKelvin) <= 10;
        }

        return false;
    }

    private static string Describe(LightCommand color)
    {
        var hue = color.HueDegrees;
        var sat = color.SaturationPercent;
        if (sat != null)
            return "hue " + hue + " deg, saturation " + sat + " %";
        return color.ColorTempKelvin + " K";
    }

    private void LogCommand(string what)
    {
        Log.Debug("CH -> " + EntityId + ": " + what);
    }

    private sealed class LightCommand
    {
        public bool On;
        public int? Brightness;        // 1-255
        public double? HueDegrees;     // 0-359
        public double? SaturationPercent; // 0-100
        public long? ColorTempKelvin;  // Kelvin
    }

    private static bool IsOn(HaEntityState state)
    {
        return state != null && state.State == "on";
    }

    private static double LevelOf(HaEntityState state)
    {
        if (!IsOn(state))
            return 0;

        // No brightness to report (e.g. a plain onoff light): full while on.
        return state.Brightness == null ? 1 : Clamp01((double)state.Brightness / 255.0);
    }

    private static double Clamp01(double value)
    {
        return Math.Max(0, Math.Min(1, value));
    }

    /// <summary>Plain on/off light.</summary>
    private sealed class OnOffMembers
    {
        private readonly HaLight _owner;

        public OnOffMembers(HaLight owner, bool isOn)
        {
            _owner = owner;
            LightIsOn = isOn;
        }

        [EntityProperty(Id = "light:isOn")]
        public bool LightIsOn { get; private set; }

        [EntityCommand(Id = "light:on")]
        public void LightOn()
        {
            _owner.SetOn(true);
        }

        [EntityCommand(Id = "light:off")]
        public void LightOff()
        {
            _owner.SetOn(false);
        }

        internal void Set(bool isOn)
        {
            if (LightIsOn == isOn)
                return;

            LightIsOn = isOn;
            _owner.Notify("light:isOn", new DriverEntityValue(isOn));
        }
    }

    /// <summary>Dimmable brightness.</summary>
    private sealed class DimmerMembers
    {
        private readonly HaLight _owner;

        public DimmerMembers(HaLight owner, double level)
        {
            _owner = owner;
            LightDimmerLevelRange = new DriverEntityValueRelativeRange(0.01);
            LightDimmerLevel = level;
        }

        [EntityProperty(Id = "lightDimmer:levelRange")]
        public DriverEntityValueRelativeRange LightDimmerLevelRange { get; private set; }

        [EntityProperty(Id = "lightDimmer:level", RelativeRangeProperty = "lightDimmer:levelRange")]
        public double LightDimmerLevel { get; private set; }

        [EntityCommand(Id = "lightDimmer:setLevel")]
        public void LightDimmerSetLevel(
            [EntityParameter(RangeMinimum = 0, RangeMaximum = 1, RangeStepSize = 0.01)] double level)
        {
            _owner.SetLevel(level);
        }

        internal void Set(double level)
        {
            // Small differences under 0.005 between two nonzero levels are not reported, which
            // avoids flicker from rounding through 0-255; 0 is always compared exactly so on/off
            // changes go through.
            if (level == LightDimmerLevel
                || (level > 0 && LightDimmerLevel > 0 && Math.Abs(LightDimmerLevel - level) < 0.005))
                return;

            LightDimmerLevel = level;
            _owner.Notify("lightDimmer:level", new DriverEntityValue(level));
        }
    }

    /// <summary>Hue and saturation together.</summary>
    private sealed class ColorMembers
    {
        private readonly HaLight _owner;

        public ColorMembers(HaLight owner)
        {
            _owner = owner;
            // One degree of hue per step.
            LightColorHueRange = new DriverEntityValueRelativeRange(1.0 / HueMaxDegrees);
            LightColorSaturationRange = new DriverEntityValueRelativeRange(0.01);
        }

        [EntityProperty(Id = "lightColor:hueRange")]
        public DriverEntityValueRelativeRange LightColorHueRange { get; private set; }

        [EntityProperty(Id = "lightColor:hue", RelativeRangeProperty = "lightColor:hueRange")]
        public double LightColorHue { get; private set; }

        [EntityProperty(Id = "lightColor:saturationRange")]
        public DriverEntityValueRelativeRange LightColorSaturationRange { get; private set; }

        [EntityProperty(Id = "lightColor:saturation", RelativeRangeProperty = "lightColor:saturationRange")]
        public double LightColorSaturation { get; private set; }

        [EntityCommand(Id = "lightColor:setHue")]
        public void LightColorSetHue(
            [EntityParameter(RelativeRangeProperty = "lightColor:hueRange")] double level)
        {
            _owner.SetHue(level);
        }

        [EntityCommand(Id = "lightColor:setSaturation")]
        public void LightColorSetSaturation(
            // 1 percent, 100 steps.
            [EntityParameter(RelativeRangeProperty = "lightColor:saturationRange")] double level)
        {
            _owner.SetSaturation(level);
        }

        internal void Set(double hue, double saturation)
        {
            // Changes under 0.001 are not reported.
            if (Math.Abs(LightColorHue - hue) >= 0.001)
            {
                LightColorHue = hue;
                _owner.Notify("lightColor:hue", new DriverEntityValue(hue));
            }
            if (Math.Abs(LightColorSaturation - saturation) >= 0.001)
            {
                LightColorSaturation = saturation;
                _owner.Notify("lightColor:saturation", new DriverEntityValue(saturation));
            }
        }
    }

    /// <summary>The colour temperature of a tunable white light, in Kelvin
    /// within the light's own limits.</summary>
    private sealed class ColorTemperatureMembers : IColorTemperature
    {
        private readonly HaLight _owner;

        public ColorTemperatureMembers(HaLight owner, long minKelvin, long maxKelvin)
        {
            _owner = owner;
            LightColorTemperatureRange = new DriverEntityValueRange(minKelvin, maxKelvin, 1);
            // The level starts at the lower limit until HA reports a temperature while on.
            LightColorTemperatureLevel = minKelvin;
        }

        [EntityProperty(Id = "lightColorTemperature:range", Units = "Kelvin")]
        public DriverEntityValueRange LightColorTemperatureRange { get; private set; }

        [EntityProperty(Id = "lightColorTemperature:level",
            RangeProperty = "lightColorTemperature:range", Units = "Kelvin")]
        public long LightColorTemperatureLevel { get; private set; }

        [EntityCommand(Id = "lightColorTemperature:setLevel")]
        public void SetColorTemperatureLevel(
            [EntityParameter(RangeProperty = "lightColorTemperature:range", Units = "Kelvin")] long level)
        {
            _owner.SetKelvin(level);
        }

        public void Set(long kelvin)
        {
            if (LightColorTemperatureLevel == kelvin)
                return;

            LightColorTemperatureLevel = kelvin;
            _owner.Notify("lightColorTemperature:level", new DriverEntityValue(kelvin));
        }
    }

    /// <summary>The colour temperature of a colour + white light, in Kelvin
    /// within the light's own limits.</summary>
    private sealed class EmulatedColorTemperatureMembers : IColorTemperature
    {
        private readonly HaLight _owner;

        public EmulatedColorTemperatureMembers(HaLight owner, long minKelvin, long maxKelvin)
        {
            _owner = owner;
            LightEmulatedColorTemperatureRange = new DriverEntityValueRange(minKelvin, maxKelvin, 1);
            LightEmulatedColorTemperatureLevel = minKelvin;
        }

        [EntityProperty(Id = "lightEmulatedColorTemperature:range", Units = "Kelvin")]
        public DriverEntityValueRange LightEmulatedColorTemperatureRange { get; private set; }

        /// <summary>
        /// Same range and behaviour as the tunable white members, under separate property ids for a
        /// colour + white light.
        /// </summary>
        [EntityProperty(Id = "lightEmulatedColorTemperature:level",
            RangeProperty = "lightEmulatedColorTemperature:range", Units = "Kelvin")]
        public long LightEmulatedColorTemperatureLevel { get; private set; }

        [EntityCommand(Id = "lightEmulatedColorTemperature:setLevel")]
        public void SetColorTemperatureLevel(
            [EntityParameter(RangeProperty = "lightEmulatedColorTemperature:range", Units = "Kelvin")] long level)
        {
            _owner.SetKelvin(level);
        }

        public void Set(long kelvin)
        {
            if (LightEmulatedColorTemperatureLevel == kelvin)
                return;

            LightEmulatedColorTemperatureLevel = kelvin;
            _owner.Notify("lightEmulatedColorTemperature:level", new DriverEntityValue(kelvin));
        }
    }

    private interface IColorTemperature
    {
        void Set(long kelvin);
    }
}
