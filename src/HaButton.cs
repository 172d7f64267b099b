using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Definitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// ---------------------------------------------------------------------------
//  HaButton - a Home Assistant button, scene, script or automation as one
//  Crestron Home tile, on Button.xml.
//
//  A press is one command, "press".
//
//  Home Assistant has no "press" service for the other three domains: a scene
//  activates (turn_on), a script starts (turn_on), an automation triggers
//  (trigger).
//
//  The Pressed event follows Home Assistant's press marker: a button's state
//  (an ISO timestamp), a script's state (turns "on" while running), an
//  automation's last_triggered ("never" or unchanged otherwise).
// ---------------------------------------------------------------------------

public class HaButton : HaMemberDevice
{
    public const string Domain = "button";
    public const string HelperDomain = "input_button";
    public const string SceneDomain = "scene";
    public const string ScriptDomain = "script";
    public const string AutomationDomain = "automation";

    public const string UiDefinitionFile = "Button.xml";
    public const string Icon = "icGenericDeviceOn";

    public const string PressedEvent = "pressed";

    // The Home Assistant service that performs a press, per domain
    public static string PressService(string domain)
    {
        switch (domain)
        {
            case SceneDomain:
            case ScriptDomain:
                return "turn_on";
            case AutomationDomain:
                return "trigger";
            default:
                return "press";
        }
    }

    private readonly string _domain;

    // The press marker last reported - the Pressed event fires when it changes
    private string _lastMarker;

    public HaButton(string controllerId, string entityId, HaEntityState initialState,
        Func<string, JObject, bool> call, string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        // The entity id must contain a dot; without one IndexOf returns -1 and Substring throws.
        _domain = entityId.Substring(0, entityId.IndexOf('.'));

        Status = StatusOf(initialState);
        TileIcon = _domain == SceneDomain ? "icScenesRegular"
            : _domain == ScriptDomain || _domain == AutomationDomain ? "icPlay" : Icon;

        DeclareEvent(PressedEvent, _domain == SceneDomain ? "Activated"
            : _domain == ScriptDomain ? "Started" : _domain == AutomationDomain ? "Triggered" : "Pressed");
    }

    public override GroupKind GroupKind { get { return GroupKind.Buttons; } }
    public override DeviceUxCategory Category { get { return DeviceUxCategory.Other; } }
    public override string Model
    {
        get { return _domain == SceneDomain ? "Scene" : _domain == ScriptDomain ? "Script"
              : _domain == AutomationDomain ? "Automation" : "Button"; }
    }

    [EntityCommand(Id = "press")]
    [EntityCommandMetadata(Programmable = true)]
    public void Press()
    {
        Send(PressService(_domain));
    }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        bool changed = SetStatus(StatusOf(state));

        // Only Home Assistant updates move the marker; local updates and unavailable states leave
        // it alone, so an entity coming back does not count as a press.
        if (fromHa && state != null && state.State != null && state.State != "unavailable")
        {
            string marker = PressMarker(state);
            // The first marker seen is only recorded, so the start-up state never raises a press;
            // a script counts only on turning "on", others on any change except to "unknown".
            if (_lastMarker != null && marker != _lastMarker && (_domain == ScriptDomain
                    ? marker == "on" : marker != "unknown"))
                RaiseEvent(PressedEvent);
            _lastMarker = marker;
        }

        if (changed) NotifyChanged();
    }

    // The text whose change means "pressed" - see the class comment
    private string PressMarker(HaEntityState state)
    {
        // An automation with no last_triggered text reads "never", so its first trigger is a
        // change.
        return _domain == AutomationDomain ? HaAttributes.TextOf(state.Attributes, "last_triggered") ?? "never"
            : state.State;
    }

    // A button has no steady state: only an unavailable entity, a running
    // script and a disabled automation show a status
    private string StatusOf(HaEntityState state)
    {
        string value = state != null ? state.State : null;
        if (value == "unavailable") return "Unavailable";
        // A script's "off" and a scene's state give no status; only these three cases show text.
        if (_domain == ScriptDomain && value == "on") return "Running";
        if (_domain == AutomationDomain && value == "off") return "Disabled";
        return "";
    }
}
