using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;

public class HaLock : HaDevice
{
    public const string Domain = "lock";                      // lock.lock / unlock / open
    public const string SavedKindPlain = "Lock";
    public const string SavedKindBattery = "LockBattery";
    public const string SavedKindOpenSuffix = "Open";         // appended when it has an open action
    private const long OpenFeature = 1;                       // supported_features bit for open
    private const long RemoteWindowMs = 30 * 1000;            // a lock/unlock we sent counts as done by that remote within this long
    // Battery bands, in percent.
    private const long CriticalPercent = 5;
    private const long LowPercent = 15;

    private readonly LockMembers _members;
    private readonly BatteryMembers _battery;
    private readonly object _lock = new object();
    private Definitions.LockState? _lastEnd;                  // the last Locked/Unlocked state from HA
    private bool _lastCommandLock;                            // our last lock/unlock, when sent: the driver knows who did it
    private long _lastCommandTicks;
    private bool _batteryInHa;
    private bool _batteryWarned;                              // tell the log once if a later HA pair disagrees with the saved choice
    private bool _ownBattery;                                 // reported by the lock this pair, whatever the saved choice says
    private readonly bool _canOpen;
    private bool _openInHa;                                   // open action offered by HA
    private bool _openWarned;                                 // as _batteryWarned, for the open action
    private bool _kindChanged;
    private volatile string _pin = "";                        // the Settings box's PIN, sent on lock/unlock/open when the lock asks for one
    private volatile string _codeFormat;                      // its format from HA, while it asks
    private bool _pinHintLogged;                              // the "needs a PIN" note goes out once

    public HaLock(string controllerId, string entityId, HaEntityState initialState, bool hasBattery, bool canOpen,
                  System.Func<string, JObject, bool> call)
        : base(controllerId, entityId, initialState, call)
    {
        // The initial state is read before any HA update, so the lock shows a state right after
        // registration; no last lock event is made until a later flip.
        _members = new LockMembers(this, StateOf(initialState));
        RegisterObjectWithAttributes(_members);
        _batteryInHa = hasBattery;
        if (hasBattery)
        {
            // The battery members exist only if a level was known at construction; a level that
            // appears later changes SavedKind but never adds them.
            _battery = new BatteryMembers();
            RegisterObjectWithAttributes(_battery);
        }
        _canOpen = canOpen;
        _openInHa = canOpen;
        if (canOpen)
        {
            // The Open action is added only at construction, so a later change in HA's open
            // support takes effect only after a restart.
            new RuntimeUi(entityId, (id, p) => AddProperty(this, id, p), (id, c) => AddCommand(this, id, c), NotifyPropertyChanged)
                .AddAction("openLatch", "Open (unlatch)", null,
                           actions => Open());
        }
        // A null PIN from the settings becomes "", so CodeData can read Length without a null
        // check.
        Settings = new LockSettings(controllerId, entityId, pin => _pin = pin ?? "");
    }

    public LockSettings Settings { get; private set; }

    // Whether an entity reports a battery level of its own.
    public static bool HasOwnBattery(HaEntityState state)
    {
        return OwnBatteryLevel(state).HasValue;
    }

    // Whether an entity supports open (unlatch): supported_features bit.
    public static bool CanOpen(HaEntityState state)
    {
        // OpenFeature is bit 1 of supported_features; a state with no supported_features counts as
        // unable to open.
        return state != null && state.SupportedFeatures.HasValue && ((state.SupportedFeatures.Value & OpenFeature) != 0);
    }

    // True once after HA's open support changed.
    public bool TakeKindChanged()
    {
        lock (_lock)
        {
            // Read and clear under the lock so two callers never both see the same change.
            bool changed = _kindChanged;
            _kindChanged = false;
            return changed;
        }
    }

    public override Definitions.DeviceUxCategory Category
    {
        get { return Definitions.DeviceUxCategory.Lock; }
    }

    public override string Model
    {
        get { return SavedKindPlain; }
    }

    // Battery and open are separate options: kind = Lock/LockBattery plus an Open suffix.
    public override string SavedKind
    {
        get
        {
            lock (_lock)
            {
                // For example, a battery level and an open action give "LockBatteryOpen", neither
                // gives "Lock".
                return (_batteryInHa ? SavedKindBattery : SavedKindPlain) + (_openInHa ? SavedKindOpenSuffix : "");
            }
        }
    }

    public bool HasBattery
    {
        get { return _battery != null; }
    }

    public bool HasOwnBatteryNow
    {
        get { lock (_lock) { return _ownBattery; } }
    }

    // A level appearing or vanishing later is only picked up at a driver restart, so it's logged once.
    public bool SetBatteryInHa(bool inHa)
    {
        lock (_lock)
        {
            if (_batteryInHa == inHa)
            {
                return false;
            }
            _batteryInHa = inHa;
        }
        // Compares the new HA choice with the members registered at construction, so only a
        // mismatch is logged, and only the first one.
        if (inHa != HasBattery && !_batteryWarned)
        {
            _batteryWarned = true;
            Log.Info(EntityId + (inHa
                ? " now has a battery level in Home Assistant: shown in Crestron Home after the next driver restart"
                : " has no battery level in Home Assistant any more (kept until the next driver restart)"));
        }
        return true;
    }

    public void UpdateBattery(HaEntityState battery)
    {
        if (_battery == null)
        {
            return;
        }
        double level;
        if (battery == null || battery.State == null
            || !double.TryParse(battery.State, NumberStyles.Float, CultureInfo.InvariantCulture, out level))
        {
            // Null keeps the last level shown but sets the state to Unknown.
            SetBattery(null);                                   // unknown or unavailable
            return;
        }
        // Rounds to whole percent; SetBattery then clamps to 0..100, so 100.4 gives 100 and -2
        // gives 0.
        SetBattery((long)System.Math.Round(level));
    }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        Definitions.LockState? mapped = StateOf(state);
        SetState(mapped);
        // Only Locked and Unlocked from HA count as end states; Locking, Jammed and the like never
        // make a lock event, and neither do local updates.
        if (fromHa && (mapped == Definitions.LockState.Locked || mapped == Definitions.LockState.Unlocked))
        {
            NoteEndState(mapped.Value, state);
        }
        long? own = OwnBatteryLevel(state);
        if (fromHa)
        {
            string format = HaAttributes.TextOf(state != null ? state.Attributes : null, "code_format");
            // An empty code_format means the lock needs no code; the null is what CodeData checks
            // before logging its PIN hint.
            _codeFormat = string.IsNullOrEmpty(format) ? null : format;
            bool openNow = CanOpen(state);
            bool newlyOpen = false;
            lock (_lock)
            {
                _ownBattery = own.HasValue;
                // An unavailable entity usually drops its attributes, so its missing open bit is
                // not taken as lost open support.
                if (state != null && state.State != "unavailable" && openNow != _openInHa)
                {
                    _openInHa = openNow;
                    _kindChanged = true;
                    // The log fires only when HA now disagrees with the construction choice, and
                    // at most once per driver run.
                    newlyOpen = openNow != _canOpen && !_openWarned;
                    _openWarned |= newlyOpen;
                }
            }
            if (newlyOpen)
            {
                Log.Info(EntityId + (openNow
                    ? " can now open (unlatch) in Home Assistant: the Open action comes after the next driver restart"
                    : " can't open (unlatch) in Home Assistant any more (the Open action stays until the next driver restart)"));
            }
        }
        // Only a level present on the lock's own state updates the battery; a missing attribute
        // leaves the last one, which UpdateBattery may set instead.
        if (own.HasValue)
        {
            SetBattery(own.Value);
        }
    }

    protected override void ShowNoState()
    {
        SetState(null);
    }

    private void SetState(Definitions.LockState? state)
    {
        // Skips the notification when nothing changed, so repeated HA updates don't flood the room
        // interface.
        if (_members.State == state)
        {
            return;
        }
        _members.State = state;
        NotifyPropertyChanged("lock:state", CreateValueForObject(state));
    }

    // A flip between Locked and Unlocked makes a last lock event: a remote one when it
    // matches a lock/unlock we sent within the window.
    private void NoteEndState(Definitions.LockState end, HaEntityState state)
    {
        Definitions.LockEvent evt;
        lock (_lock)
        {
            Definitions.LockState? last = _lastEnd;
            _lastEnd = end;
            // The first end state only seeds _lastEnd, and a repeat of the same state makes no
            // event.
            if (!last.HasValue || last.Value == end)
            {
                return;
            }
            bool locked = end == Definitions.LockState.Locked;
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds; a lock we sent 12 s
            // before HA reports Locked gives LockedRemotely, one 40 s before gives Locked.
            bool remote = _lastCommandTicks != 0 && _lastCommandLock == locked
                && (System.DateTime.UtcNow.Ticks - _lastCommandTicks) / System.TimeSpan.TicksPerMillisecond < RemoteWindowMs;
            evt = new Definitions.LockEvent(locked ? (remote ? Definitions.LockEventType.LockedRemotely : Definitions.LockEventType.Locked)
                                                   : (remote ? Definitions.LockEventType.UnlockedRemotely : Definitions.LockEventType.Unlocked),
                                            ChangedBy(state));
        }
        // Set and notified outside _lock so the notification runs without holding it.
        _members.LastLockEvent = evt;
        Log.Debug(EntityId + " last lock event: " + evt.EventType
            + (evt.AssociatedUserId != null ? " by " + evt.AssociatedUserId : ""));
        NotifyPropertyChanged("lock:lastLockEvent", CreateValueForObject(evt));
    }

    private void NoteCommand(bool locked)
    {
        lock (_lock)
        {
            _lastCommandLock = locked;
            _lastCommandTicks = System.DateTime.UtcNow.Ticks;
        }
    }

    // open (unlatch), from the runtime UI action.
    private void Open()
    {
        Log.Debug("CH -> " + EntityId + ": open");
        // Unlatching ends in Unlocked, so it is noted as an unlock for the remote-event match.
        NoteCommand(false);
        CallService("open", CodeData());
    }

    // The Settings box's PIN as the JSON the lock/unlock/open calls send, omitted when it's empty:
    // the lock then asks for one, and HA fails that call with a message that says it needs a PIN.
    private JObject CodeData()
    {
        string pin = _pin;
        // With a PIN set it is always sent, whether or not HA reports a code_format.
        if (pin.Length > 0)
        {
            return new JObject(new JProperty("code", pin));
        }
        // With no PIN the hint is logged once, and only while HA reports a code format.
        if (_codeFormat != null && !_pinHintLogged)
        {
            _pinHintLogged = true;
            Log.Error(EntityId + " needs a PIN code in Home Assistant: enter it in this lock's settings in Crestron Home");
        }
        return null;
    }

    private void SetBattery(long? level)
    {
        if (_battery == null)
        {
            return;
        }
        // With no level the last clamped level stays, so the level property isn't reset to 0 when
        // HA goes unknown.
        long clamped = level.HasValue ? System.Math.Max(0L, System.Math.Min(100L, level.Value)) : _battery.Level;
        // Bands: 0..5 Critical, 6..15 Low, 16..100 Good; e.g. 15 gives Low, 16 gives Good.
        Definitions.BatteryInformationBatteryState state = !level.HasValue ? Definitions.BatteryInformationBatteryState.Unknown
            : clamped <= CriticalPercent ? Definitions.BatteryInformationBatteryState.Critical
            : clamped <= LowPercent ? Definitions.BatteryInformationBatteryState.Low : Definitions.BatteryInformationBatteryState.Good;
        if (_battery.Level != clamped)
        {
            _battery.Level = clamped;
            NotifyPropertyChanged("batteryInformation:level",
                                  new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue(clamped));
        }
        if (_battery.State != state)
        {
            // Only a change into Low or Critical is logged, so a steady low battery logs once per
            // change.
            if (state == Definitions.BatteryInformationBatteryState.Low || state == Definitions.BatteryInformationBatteryState.Critical)
            {
                Log.Info(EntityId + " battery " + state.ToString().ToLowerInvariant() + " (" + clamped + " %)");
            }
            _battery.State = state;
            NotifyPropertyChanged("batteryInformation:state",
                                  CreateValueForObject(state));
        }
    }

    // HA's changed_by attribute, trimmed, as the lock event's user; null when empty.
    private static string ChangedBy(HaEntityState state)
    {
        string raw = HaAttributes.TextOf(state != null ? state.Attributes : null, "changed_by");
        string by = raw != null ? raw.Trim() : null;
        return string.IsNullOrEmpty(by) ? null : by;
    }

    // The lock's own battery_level attribute, rounded to whole percent.
    private static long? OwnBatteryLevel(HaEntityState state)
    {
        double? level = HaAttributes.NumberOf(state != null ? state.Attributes : null, "battery_level");
        return level.HasValue ? (long?)System.Math.Round(level.Value) : null;
    }

    private static Definitions.LockState? StateOf(HaEntityState state)
    {
        switch (state != null ? state.State : null)
        {
            case "locked": return Definitions.LockState.Locked;
            case "unlocked":
            // Open (unlatched) is shown as Unlocked, and Opening as Unlocking, since the lock
            // state has no open value.
            case "open":
                return Definitions.LockState.Unlocked;
            case "locking": return Definitions.LockState.Locking;
            case "opening":
            case "unlocking": return Definitions.LockState.Unlocking;
            case "jammed": return Definitions.LockState.Jammed;
            // Unknown, unavailable and any other text give null, which shows no state.
            default: return null;
        }
    }

    private static readonly Definitions.LockEventType[] SupportedEventTypes = { Definitions.LockEventType.Locked, Definitions.LockEventType.LockedRemotely,
                                                                                Definitions.LockEventType.Unlocked, Definitions.LockEventType.UnlockedRemotely };

    // Lock state, last event and the lock/unlock commands, registered as the lock's entity members.
    private sealed class LockMembers
    {
        private readonly HaLock _owner;

        public LockMembers(HaLock owner, Definitions.LockState? state)
        {
            _owner = owner;
            State = state;
        }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "lock:state")]
        public Definitions.LockState? State { get; internal set; }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "lock:lastLockEvent")]
        public Definitions.LockEvent LastLockEvent { get; internal set; }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "lock:supportedLastLockEventTypes")]
        public ICollection<Definitions.LockEventType> SupportedLastLockEventTypes { get { return SupportedEventTypes; } }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandAttribute(Id = "lock:lock")]
        public Definitions.LockErrorCode Lock()
        {
            Log.Debug("CH -> " + _owner.EntityId + ": lock");
            _owner.NoteCommand(true);
            // Any failed call is reported as TimedOut, the only error code these commands return.
            return _owner.CallService(Domain, _owner.CodeData()) ? Definitions.LockErrorCode.None : Definitions.LockErrorCode.TimedOut;
        }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandAttribute(Id = "lock:unlock")]
        public Definitions.LockErrorCode Unlock()
        {
            Log.Debug("CH -> " + _owner.EntityId + ": unlock");
            _owner.NoteCommand(false);
            return _owner.CallService("unlock", _owner.CodeData()) ? Definitions.LockErrorCode.None : Definitions.LockErrorCode.TimedOut;
        }
    }

    // The battery level and state, registered as the lock's batteryInformation members.
    private sealed class BatteryMembers
    {
        public BatteryMembers()
        {
            // Level defaults to 0 while the state starts Unknown, so a first SetBattery(null)
            // changes neither and sends nothing.
            State = Definitions.BatteryInformationBatteryState.Unknown;
        }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(
            Id = "batteryInformation:level", Units = "Percentage")]
        public long Level { get; internal set; }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(
            Id = "batteryInformation:state")]
        public Definitions.BatteryInformationBatteryState State { get; internal set; }
    }

}
