/*
 * Models an on/off entity whose commands call the turn_on, turn_off or toggle service through the
 * inherited Send, then restart a five-second timer that re-pushes the local IsOn value to the UI.
 * Incoming state arrives through UpdateState, which refreshes the status text, passes the state to
 * NoteEndState with the turnedOn/turnedOff events, updates IsOn and the tile icon, and raises at
 * most one change notification. The entity id prefix decides whether it is a siren or a helper,
 * which in turn picks the group, model, category and on icon.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Definitions;
using Newtonsoft.Json.Linq;

/// <summary>
/// A switch, outlet, input_boolean helper or siren, all driven through the same
/// turn_on / turn_off / toggle services.
/// </summary>
public class HaSwitch : HaMemberDevice
{
    public const string Domain = "switch";
    public const string HelperDomain = "input_boolean";
    public const string SirenDomain = "siren";

    public const string UiDefinitionFile = "Switch.xml";
    public const string SirenUiDefinitionFile = "Siren.xml";
    public const string IconOn = "icQuickAction";
    public const string IconOff = "icGenericDeviceOff";
    public const string SirenIconOn = "icPoliceRegular";

    /// <summary>
    /// Each successful command restarts this delay, so rapid presses lead to a single push five
    /// seconds after the last one.
    /// </summary>
    public const int RecheckMs = 5000;

    public const string TurnedOnEvent = "turnedOn";
    public const string TurnedOffEvent = "turnedOff";

    private readonly RestartableTimer _recheck;

    public HaSwitch(string controllerId, string entityId, HaEntityState initialState,
        Func<string, JObject, bool> call, string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        AddCommand(this, "extension:setPropertyValue",
            new ExtensionSetPropertyValueExecutor(GetCommand, logger));

        // The callback re-sends the stored IsOn value and does not fetch fresh state.
        _recheck = new RestartableTimer(RecheckMs, PushIsOn);
        Status = StatusOf(initialState);
        // A null initial state counts as off, as does any state text other than exactly "on".
        IsOn = initialState != null && initialState.State == "on";
        TileIcon = IconFor(IsOn);
        DeclareEvent(TurnedOnEvent, "Turned on");
        DeclareEvent(TurnedOffEvent, "Turned off");
    }

    public override GroupKind GroupKind { get { return IsSiren ? GroupKind.Sirens : GroupKind.Switches; } }

    // Only a real outlet gets its own category; helpers, sirens and plain switches fall back to Other.
    public override DeviceUxCategory Category
    {
        get
        {
            // For example, an id starting with "siren." whose device class is "outlet" still
            // yields Other.
            if (DeviceClass != "outlet" || IsHelper || IsSiren) return DeviceUxCategory.Other;
            return DeviceUxCategory.Outlet;
        }
    }
    /// <summary>
    /// The siren check comes first, so a siren id never reports Outlet, whatever its device class.
    /// </summary>
    public override string Model { get { return IsSiren ? "Siren" : (IsHelper ? "Toggle" : (DeviceClass == "outlet" ? "Outlet" : "Switch")); } }

    /// <summary>
    /// The prefix includes the dot and is compared ordinally, so an id like "sirens.x" does not
    /// match.
    /// </summary>
    private bool IsSiren { get { return EntityId.StartsWith(SirenDomain + ".", StringComparison.Ordinal); } }
    private bool IsHelper { get { return EntityId.StartsWith(HelperDomain + ".", StringComparison.Ordinal); } }

    /// <summary>State property, shared 1:1 with the UI's isOn variable.</summary>
    [EntityProperty]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool IsOn { get; private set; }

    [EntityCommand(Id = "on")]
    [EntityCommandMetadata(Programmable = true)]
    public void On() { SendAndRecheck("turn_on"); }

    [EntityCommand(Id = "off")]
    [EntityCommandMetadata(Programmable = true)]
    public void Off() { SendAndRecheck("turn_off"); }

    [EntityCommand(Id = "toggle")]
    [EntityCommandMetadata(Programmable = true)]
    public void Toggle() { SendAndRecheck("toggle"); }

    /// <summary>The UI's control toggle.</summary>
    [EntityCommand(Id = "setIsOn")]
    public void SetIsOn(bool value) { SendAndRecheck(value ? "turn_on" : "turn_off"); }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        bool changed = SetStatus(StatusOf(state));
        NoteEndState(state, fromHa, "on", "off", TurnedOnEvent, TurnedOffEvent);

        bool on = state != null && state.State == "on";
        if (IsOn != on)
        {
            IsOn = on;
            NotifyPropertyChanged("isOn", new DriverEntityValue(on));
            changed = true;
        }
        // The icon is set on every update, and its result does not feed into changed.
        SetTileIcon(IconFor(on));

        // Status and IsOn changes together produce only this one notification.
        if (changed) NotifyChanged();
    }

    /// <summary>
    /// Send the command, then start the recheck timer (which restarts on each press).
    /// If the send itself fails, push the current state right away instead.
    /// </summary>
    private void SendAndRecheck(string service)
    {
        // When Send returns false, IsOn is pushed at once so the UI snaps back to the unchanged
        // value without waiting for the recheck delay.
        if (Send(service))
            _recheck.Restart();
        else
            PushIsOn();
    }

    /// <summary>
    /// Push the latest local <see cref="IsOn"/> to the UI.
    /// </summary>
    private void PushIsOn()
    {
        // Exceptions are caught and logged here, so a failed notification from the timer callback
        // or a failed send does not propagate.
        try { NotifyPropertyChanged("isOn", new DriverEntityValue(IsOn)); }
        catch (Exception e) { Log.Error("Refreshing " + EntityId + " FAILED: " + e.Message); }
    }

    /// <summary>
    /// All kinds share the same off icon.
    /// </summary>
    private string IconFor(bool on) { return on ? (IsSiren ? SirenIconOn : IconOn) : IconOff; }

    private static string StatusOf(HaEntityState state) { return StatusText(state, "on", "off"); }
}
