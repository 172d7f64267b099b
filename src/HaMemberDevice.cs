using System;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Linq;

public abstract class HaMemberDevice : HaDevice, IGroupMember
{
    // The tile layout every member uses.
    private readonly TileUiDefinition _ui;
    private bool? _lastEndState;                              // the last end state seen from HA

    public abstract GroupKind GroupKind { get; }

    protected HaMemberDevice(string controllerId, string entityId, HaEntityState initialState,
                             Func<string, JObject, bool> call, string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, entityId, initialState, call)
    {
        // The device class is read once here; later HA states don't change it.
        DeviceClass = initialState != null ? initialState.DeviceClass : null;
        MainPageTitle = "";
        _ui = new TileUiDefinition(uiDefinitionPath, logger);
        // Both properties use the same object, the tile UI definition, which Update replaces as
        // settings change.
        AddProperty(_ui.Property, "extension:uiDefinition", _ui.Property);
        AddCommand(this, "extension:doCommand",
                   new ExtensionDoCommandExecutor(GetCommand, logger));
    }

    protected string DeviceClass { get; private set; }

    public MemberSettings Settings { get; set; }

    // Set by the controller; called when the member's shown state changes.
    public Action<IGroupMember> Changed { get; set; }

    // The saved kind is the member's own Model.
    public override string SavedKind
    {
        get { return Model; }
    }

    [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Status { get; protected set; }

    // The tile's icon.
    [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string TileIcon { get; protected set; }

    [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string MainPageTitle { get; private set; }

    // Updates both main-page bits in one batch.
    public void ShowSettings(MemberSettings settings)
    {
        // Batched so the title and the UI definition reach the room interface as one update.
        using (PropertyChangeTracker.StartBatchedUpdate(false))
        {
            if (MainPageTitle != settings.PageTitle)
            {
                MainPageTitle = settings.PageTitle;
                NotifyPropertyChanged("mainPageTitle", new DriverEntityValue(MainPageTitle));
            }
            // Update returns null when the visibility flags leave the definition as it was, so
            // nothing is sent then.
            string changed = _ui.Update(settings.ShowInRoom, settings.ShowInHome);
            if (changed != null)
            {
                NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(changed));
            }
        }
    }

    protected override void ShowNoState()
    {
        // Changed is called only when the status really changed, so the controller isn't notified
        // for repeats.
        if (SetStatus("Unavailable"))
        {
            NotifyChanged();
        }
    }

    protected void NotifyChanged()
    {
        // Copied to a local so a concurrent reset to null can't cause a null call between check
        // and call.
        Action<IGroupMember> changed = Changed;
        if (changed != null)
        {
            changed(this);
        }
    }

    // For domains that take no input values.
    protected bool Send(string service)
    {
        Log.Debug("CH -> " + EntityId + ": " + service);
        return CallService(service, null);
    }

    protected bool SetStatus(string status)
    {
        if (Status == status)
        {
            return false;
        }
        Status = status;
        NotifyPropertyChanged("status", new DriverEntityValue(status));
        return true;
    }

    // Only notifies on a real change.
    protected void SetTileIcon(string icon)
    {
        if (TileIcon != icon)
        {
            TileIcon = icon;
            NotifyPropertyChanged("tileIcon", new DriverEntityValue(icon));
        }
    }

    // Raises an event when an entity flips between its two end states in HA; the first
    // end state seen raises none.
    protected void NoteEndState(HaEntityState state, bool fromHa, string trueState, string falseState,
                                string trueEvent, string falseEvent)
    {
        // Local updates and any state outside the two end states leave _lastEndState as it is, so
        // an intermediate state between two equal end states raises nothing.
        if (!fromHa || state == null || (state.State != trueState && state.State != falseState))
        {
            return;
        }
        bool on = state.State == trueState;
        if (_lastEndState != null && _lastEndState.Value != on)
        {
            RaiseEvent(on ? trueEvent : falseEvent);
        }
        _lastEndState = on;
    }

    // The state capitalized for the tile when it is unavailable or one of the known words, else "Unknown".
    protected static string StatusText(HaEntityState state, params string[] known)
    {
        string value = state != null ? state.State : null;
        if (value == null)
        {
            // A null state gives an empty status, not "Unknown".
            return "";
        }
        if (value == "unavailable" || Array.IndexOf(known, value) >= 0)
        {
            // Capitalizes only the first letter, so "unavailable" shows as "Unavailable".
            return char.ToUpperInvariant(value[0]) + value.Substring(1);
        }
        return "Unknown";
    }
}
