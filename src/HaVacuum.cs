using System;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Linq;

// A Home Assistant robot vacuum.
//
// Start, pause, stop and return to base go to the vacuum services; the tile
// shows what the vacuum is doing.
public class HaVacuum : HaMemberDevice
{
    public const string Domain = "vacuum";
    public const string UiDefinitionFile = "Vacuum.xml";
    public const string IconOn = "icGenericDeviceOn";
    public const string IconOff = "icGenericDeviceOff";
    public const string StartedEvent = "startedCleaning";
    public const string DockedEvent = "docked";

    public HaVacuum(string controllerId, string entityId, HaEntityState initialState,
        Func<string, JObject, bool> call, string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        // Set directly, so nothing is notified during construction.
        Status = StatusOf(initialState);
        TileIcon = IconOf(initialState);
        DeclareEvent(StartedEvent, "Started cleaning");
        DeclareEvent(DockedEvent, "Docked");
    }

    public override GroupKind GroupKind => GroupKind.Vacuums;

    public override Definitions.DeviceUxCategory Category => Definitions.DeviceUxCategory.Vacuum;

    public override string Model => "Vacuum";

    [EntityCommand(Id = "start")]
    [EntityCommandMetadata(Programmable = true)]
    public void Start() => Send("start");

    [EntityCommand(Id = "pause")]
    [EntityCommandMetadata(Programmable = true)]
    public void Pause() => Send("pause");

    [EntityCommand(Id = "stop")]
    [EntityCommandMetadata(Programmable = true)]
    public void Stop() => Send("stop");

    [EntityCommand(Id = "returnToBase")]
    [EntityCommandMetadata(Programmable = true)]
    public void ReturnToBase() => Send("return_to_base");

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        bool changed = SetStatus(StatusOf(state));
        NoteEndState(state, fromHa, "cleaning", "docked", StartedEvent, DockedEvent);
        SetTileIcon(IconOf(state));
        if (changed)
        {
            NotifyChanged();
        }
    }

    // On while the vacuum is out: cleaning, or on its way back to the dock.
    static string IconOf(HaEntityState state) =>
        state?.State == "cleaning" || state?.State == "returning" ? IconOn : IconOff;

    static string StatusOf(HaEntityState state) =>
        StatusText(state, "cleaning", "docked", "idle", "paused", "returning", "error");
}
