using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Linq;

// Home Assistant shades and valves, on one driver class.
//
// Cover domain: open, close and stop go to the cover services.
//
// Valve domain: a valve with SET_POSITION takes a position as well and gets
// runtime controls for it; one without it is a binary valve.
public class HaShade : HaMemberDevice, IHasCapabilities
{
    public const string Domain = "cover";
    public const string ValveDomain = "valve";
    public const string UiDefinitionFile = "Shade.xml";
    public const string ValveUiDefinitionFile = "Valve.xml";
    public const string ValvePositionUiDefinitionFile = "ValvePosition.xml";
    const long FeatureStop = 8;
    const long FeatureSetPosition = 4;
    // The position never leaves 0 to 100, a newer entry replaces the pending
    // one rather than adding to it, and our own send is held against the state
    // HA reports back.
    const int SendDelayMs = 300;
    const int FeedbackHoldMs = 3000;
    const int RecheckMs = 5000;
    public const string OpenedEvent = "opened";
    public const string ClosedEvent = "closed";
    public const string IconOpen = "icShadesOpen";
    public const string IconClosed = "icShadesClosed";
    public const string ValveIconOpen = "icGenericDeviceOn";
    public const string ValveIconClosed = "icGenericDeviceOff";
    public const string WaterValveIconOpen = "icSprinklersOn";
    public const string WaterValveIconClosed = "icSprinklersOff";
    public const string WaterValveTileIconClosed = "icSprinklersOffDisabled";

    readonly bool _valve;
    readonly bool _analog;
    readonly CapabilityTracker _capabilities;
    readonly RuntimeUi _ui;
    readonly object _lock = new object();

    int? _position;
    int? _reported;   // the position Home Assistant last reported, taken back when a send fails
    int? _pending;
    DateTime _holdUntil = DateTime.MinValue;
    HaEntityState _heldState;
    readonly RestartableTimer _sendTimer;
    readonly RestartableTimer _heldTimer;
    readonly RestartableTimer _recheck;

    public HaShade(string controllerId, string entityId, HaEntityState initialState,
        Func<string, JObject, bool> call, string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        _valve = entityId.StartsWith(ValveDomain + ".");
        _analog = IsAnalogValve(initialState);
        Status = StatusOf(initialState);
        CanStop = CanStopOf(initialState);
        TileIcon = TileIconOf(Status);
        OpenIcon = IconOf(false);
        CloseIcon = IconOf(true);
        DeclareEvent(OpenedEvent, "Opened");
        DeclareEvent(ClosedEvent, "Closed");
        if (_valve)
        {
            _capabilities = new CapabilityTracker(
                HaAttributes.CapabilitiesOf(initialState?.Attributes, CapabilityKeys));
        }
        // Only a valve with SET_POSITION gets runtime controls and timers; for everything else _ui
        // and the timers stay null, and every method using them returns early on !_analog.
        if (!_analog)
        {
            return;
        }
        AddCommand(this, "extension:setPropertyValue",
            new ExtensionSetPropertyValueExecutor(GetCommand, logger));
        _ui = new RuntimeUi(entityId,
            (id, p) => AddProperty(this, id, p),
            (id, c) => AddCommand(this, id, c),
            (id, v) => NotifyPropertyChanged(id, v));
        _sendTimer = new RestartableTimer(SendDelayMs, SendPending);
        _heldTimer = new RestartableTimer(FeedbackHoldMs, ApplyHeldState);
        _recheck = new RestartableTimer(RecheckMs, PushWritable);

        _ui.AddText("positionText", "");
        _ui.AddNumber("position", 0, 100, 1, 0);
        _ui.AddBool("isOpen", false);
        _ui.AddSetter("position", DriverEntityValueType.Number,
            v => SetPosition(RuntimeUi.NumberArg(v)));
        _ui.AddSetter("isOpen", DriverEntityValueType.Boolean,
            v => SetOpen(RuntimeUi.BoolArg(v)));
        _ui.AddNumberAction("setPosition", "Set position", "Position (%)",
            0, 100, 1, v => SetPosition(v));

        // An entity without a current position starts with a null position, which shows as 0 and
        // leaves IsOpen to the status.
        _position = _reported = initialState?.CurrentPosition;
        PushPosition();
        // Set last, after every property, command and initial value has been added.
        _ui.Registered = true;
    }

    /// <summary>
    /// Whether Home Assistant will take a position for this valve:
    /// SET_POSITION is 4 in supported_features. Read from the state snapshot
    /// rather than from <see cref="_analog"/>.
    /// </summary>
    public static bool IsAnalogValve(HaEntityState state)
    {
        if (state == null || !state.EntityId.StartsWith(ValveDomain + "."))
        {
            return false;
        }
        // The typed field wins; the attribute is the fallback, and 0 when neither is there, which
        // means no position.
        var supported = state.SupportedFeatures ??
            (long?)HaAttributes.NumberOf(state.Attributes, "supported_features") ?? 0;
        // A valve advertising 12 (STOP 8 plus SET_POSITION 4) is analog; one advertising 8 is
        // binary.
        return (supported & FeatureSetPosition) != 0;
    }

    public override GroupKind GroupKind =>
        _valve ? GroupKind.Valves : GroupKind.Shades;

    public override Definitions.DeviceUxCategory Category =>
        _valve || DeviceClass == "door" || DeviceClass == "damper"
            ? Definitions.DeviceUxCategory.Other
            : Definitions.DeviceUxCategory.Shade;

    public override string Model
    {
        get
        {
            if (_valve)
            {
                // A class equal to "valve" counts as no class, so it gives "Valve", not "Valve
                // Valve".
                return HasClass ? Capitalised(DeviceClass) + " Valve" : "Valve";
            }
            return !string.IsNullOrEmpty(DeviceClass) ? Capitalised(DeviceClass) : "Shade";
        }
    }

    public override string SavedKind =>
        _valve ? (HasClass ? Capitalised(DeviceClass) : "Valve") : Model;

    /// <summary>
    /// Capitalised reads the first character, so this check keeps it from an empty class.
    /// </summary>
    bool HasClass =>
        !string.IsNullOrEmpty(DeviceClass) && DeviceClass != ValveDomain;

    static readonly string[] CapabilityKeys = { "supported_features" };
    public string Capabilities => _capabilities?.Latest;
    public bool TakeCapabilitiesChanged() => _capabilities != null && _capabilities.TakeChanged();

    public bool IsAnalog => _analog;

    public int Position
    {
        get { lock (_lock) return _position ?? 0; }
    }

    public bool IsOpen
    {
        get { lock (_lock) return IsOpenOf(_position); }
    }

    public string PositionText
    {
        get
        {
            int? position;
            lock (_lock) { position = _position; }
            if (position == null)
            {
                // Without a position only the status shows, or nothing when there is no status
                // either.
                return Status ?? "";
            }
            return string.IsNullOrEmpty(Status)
                ? $"{position.Value} %"
                : $"{Status} · {position.Value} %";
        }
    }

    [EntityProperty]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool CanStop { get; private set; }

    [EntityProperty]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string OpenIcon { get; private set; }

    [EntityProperty]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string CloseIcon { get; private set; }

    // A valve with a water class, or with no class at all.
    public bool IsSprinklerValve =>
        _valve && (DeviceClass == "water" || !HasClass);

    [EntityCommand(Id = "open")]
    [EntityCommandMetadata(Programmable = true)]
    public void Open() => Send(Service("open"));

    [EntityCommand(Id = "close")]
    [EntityCommandMetadata(Programmable = true)]
    public void Close() => Send(Service("close"));

    [EntityCommand(Id = "stop")]
    [EntityCommandMetadata(Programmable = true)]
    public void Stop() => Send(Service("stop"));

    public void SetPosition(double percent)
    {
        // A valve with no SET_POSITION takes no position.
        if (!_analog)
        {
            return;
        }
        // Clamps to 0..100 before rounding, so 150.4 sends 100 and -3 sends 0, and a fraction like
        // 42.5 rounds to even (42).
        int position = (int)Math.Round(Math.Max(0, Math.Min(100, percent)));
        Log.Debug($"CH -> {EntityId}: position {position} pct");
        lock (_lock)
        {
            // A newer entry overwrites the pending value rather than queuing, so only the latest
            // position reaches Home Assistant once the send timer fires.
            _pending = position;
            _position = position;
            // Holds HA feedback so a state still carrying the old position cannot pull the slider
            // back before this entry is sent.
            _holdUntil = DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }
        using (PropertyChangeTracker.StartBatchedUpdate())
        {
            PushPosition();
        }
        NotifyChanged();
        // Restarting the timer debounces repeated entries: the send goes out 300 ms after the last
        // one.
        _sendTimer.Restart();
    }

    public void SetOpen(bool open)
    {
        if (!_analog)
        {
            return;
        }
        // On success the page is refreshed after 5000 ms; the open or close itself is not held
        // against HA feedback the way a position is.
        if (Send(Service(open ? "open" : "close")))
        {
            _recheck.Restart();
            return;
        }
        // The call failed, so the page is put back.
        PushWritable();
    }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        // _capabilities is only created for valves, and the _valve check comes first, so it is
        // never dereferenced when null.
        if (_valve && fromHa && state?.Attributes != null &&
            _capabilities.Note(HaAttributes.CapabilitiesOf(state.Attributes, CapabilityKeys)) &&
            IsAnalogValve(state) != _analog)
        {
            // The page only follows a change in supported_features after a
            // driver restart.
            Log.Info($"{EntityId}: Home Assistant {(_analog ? "can no longer" : "can now")} set its position. Its Crestron " +
                "Home page changes when the driver restarts.");
        }
        // StatusOf runs first because the tile icon below is derived from the new status.
        bool changed = SetStatus(StatusOf(state));
        SetTileIcon(TileIconOf(Status));
        NoteEndState(state, fromHa, "open", "closed", OpenedEvent, ClosedEvent);
        bool canStop = CanStopOf(state);
        if (CanStop != canStop)
        {
            CanStop = canStop;
            NotifyPropertyChanged("canStop", new DriverEntityValue(canStop));
            changed = true;
        }
        if (_analog)
        {
            // ApplyPosition reports whether the position moved, so a change in position alone
            // still notifies.
            changed |= ApplyPosition(state);
        }
        if (changed)
        {
            NotifyChanged();
        }
    }

    protected override void ShowNoState()
    {
        // An 'unavailable' or 'unknown' cover has nothing to show, and a
        // position kept from before would leave the tile and the slider at a
        // level that no longer describes anything.
        base.ShowNoState();
        SetTileIcon(TileIconOf(Status));
        if (!_analog)
        {
            return;
        }
        // Cleared under the lock so the text, slider and isOpen all show the no-position form
        // together, and a failed send has no older position to take back.
        lock (_lock) { _position = _reported = null; }
        PushPosition();
    }

    // Returns true when _position changed, and holds fed-back HA state ahead of
    // a fresh client entry.
    bool ApplyPosition(HaEntityState state)
    {
        bool held;
        int? before;
        lock (_lock)
        {
            before = _position;
            _reported = state?.CurrentPosition;
            // While the hold runs, the incoming state is kept rather than applied; only the newest
            // held state survives, since each one replaces the last.
            held = DateTime.UtcNow < _holdUntil;
            if (held)
            {
                _heldState = state;
            }
            else
            {
                // A state applied after the hold drops the held one, so the timer can't replay it.
                _heldState = null;
                _position = state?.CurrentPosition;
            }
        }
        if (held)
        {
            // The held state is applied once the hold ends.
            _heldTimer.Restart();
        }
        using (PropertyChangeTracker.StartBatchedUpdate())
        {
            PushPosition();
        }
        // Compared under the lock so a concurrent entry changing _position is seen consistently
        // with the value read before.
        lock (_lock)
        {
            return _position != before;
        }
    }

    void ApplyHeldState()
    {
        HaEntityState state;
        lock (_lock)
        {
            // A send or entry may have pushed the hold further out since the timer started, so the
            // held state waits again rather than overriding a fresher entry.
            if (DateTime.UtcNow < _holdUntil)
            {
                _heldTimer.Restart();
                return;
            }
            state = _heldState;
            // Cleared so a later timer run with nothing new held does nothing.
            _heldState = null;
        }
        if (state != null && ApplyPosition(state))
        {
            NotifyChanged();
        }
    }

    void PushPosition()
    {
        int? position;
        lock (_lock) { position = _position; }
        _ui.PushText("positionText", PositionText);
        // A null position shows as 0.
        _ui.PushNumber("position", position ?? 0);
        _ui.PushBool("isOpen", IsOpenOf(position));
    }

    void SendPending()
    {
        int? pending;
        lock (_lock)
        {
            // Taking and clearing the pending value together means a second timer run without a
            // fresh entry sends nothing.
            pending = _pending;
            _pending = null;
            // Keep the hold running from the latest send, so HA does not pull
            // the display back first.
            _holdUntil = DateTime.UtcNow.AddMilliseconds(FeedbackHoldMs);
        }
        if (pending == null)
        {
            return;
        }
        var arg = new JObject();
        arg["position"] = pending.Value;
        Log.Debug($"CH -> {EntityId}: set_valve_position {pending.Value} pct");
        // On success the page is refreshed again after 5000 ms, so it reflects what Home Assistant
        // settled on.
        if (CallService("set_valve_position", arg))
        {
            _recheck.Restart();
            return;
        }
        // The call failed, so the position Home Assistant last reported is taken back and the
        // writable controls are put back from it.
        lock (_lock) { _position = _reported; }
        using (PropertyChangeTracker.StartBatchedUpdate())
        {
            PushPosition();
        }
        NotifyChanged();
        PushWritable();
    }

    void PushWritable()
    {
        try
        {
            // Batched so the position and isOpen repush reach the page as one update.
            using (PropertyChangeTracker.StartBatchedUpdate())
            {
                _ui.Repush(WritableIds);
            }
        }
        catch (Exception e)
        {
            Log.Error($"Refreshing {EntityId} FAILED: {e.Message}");
        }
    }

    // Any opening counts as open; without a position the status decides.
    bool IsOpenOf(int? position) =>
        position == null ? Status == "Open" || Status == "Opening" : position.Value > 0;

    /// <summary>
    /// Open becomes open_valve on a valve and open_cover on a cover, and the same for close and
    /// stop.
    /// </summary>
    string Service(string action) => action + (_valve ? "_valve" : "_cover");

    /// <summary>
    /// A closed sprinkler tile gets its own disabled icon; otherwise the tile uses the same icon as
    /// the close or open button.
    /// </summary>
    string TileIconOf(string status) =>
        status == "Closed" && IsSprinklerValve ? WaterValveTileIconClosed : IconOf(status == "Closed");

    string IconOf(bool closed)
    {
        if (!_valve)
        {
            return closed ? IconClosed : IconOpen;
        }
        return IsSprinklerValve
            ? (closed ? WaterValveIconClosed : WaterValveIconOpen)
            : (closed ? ValveIconClosed : ValveIconOpen);
    }

    /// <summary>
    /// Expects a non-empty string; every caller checks first.
    /// </summary>
    static string Capitalised(string text) => char.ToUpperInvariant(text[0]) + text.Substring(1);

    // Stop is assumed when the state omits supported_features.
    static bool CanStopOf(HaEntityState state) =>
        state?.SupportedFeatures is long supported ? (supported & FeatureStop) != 0 : true;

    static string StatusOf(HaEntityState state) => StatusText(state, "closed", "open", "opening", "closing");

    // Only this list is repushed to put the page back.
    static readonly string[] WritableIds = { "position", "isOpen" };
}
