using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;
using Crestron.DeviceDrivers.SDK.EntityModel;

// ---------------------------------------------------------------------------
//  ChildSettings - the shared part of a driver entity's configuration: a
//  configuration step with that entity's own options.
//
//  Applying the settings stores them in full and leaves the state
//  "Configured".
//
//  Read() edits the shared fields; Write() exports them as a flat set of
//  id -> string-value pairs.
// ---------------------------------------------------------------------------

public abstract class ChildSettings : IDriverConfigurationController
{
    private readonly string _controllerId;
    private readonly string _stepId;
    private bool _configured;

    public string ControllerId { get { return _controllerId; } }

    protected ChildSettings(string controllerId, string stepId, bool configured)
    {
        _controllerId = controllerId;
        _stepId = stepId;
        _configured = configured;
    }

    public bool SeenByCh { get; private set; }

    public bool Configured { get { return _configured; } }

    protected abstract string What { get; }

    public event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
    public event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged;
    public event EventHandler<StatusChangedEventArgs> StatusChanged;

    // What this child's options look like
    protected abstract ConfigurationItem[] Items();

    protected abstract void Read(IDictionary<string, string> configSettings, List<string> received);
    protected abstract void Write(Dictionary<string, string> values);
    protected abstract string Describe();
    protected abstract void Applied();

    /// <summary>
    /// Only clears the flag: no StatusChanged is raised here, so the next apply counts as a fresh
    /// transition and raises it.
    /// </summary>
    protected void Unconfigure()
    {
        _configured = false;
    }

    // Crestron Home commits the settings with this call
    public ApplyConfigurationResult ApplyConfiguration(IDictionary<string, string> configSettings)
    {
        // Any exception, from a subclass included, is logged and swallowed, and an empty result is
        // returned either way; a failure can leave the fields half read.
        try { Apply("ApplyAll", configSettings); }
        catch (Exception e) { Log.Error(What + " FAILED: " + e); }
        return new ApplyConfigurationResult(null, null, null);
    }

    // The same, should the options ever arrive as a step of their own
    public ApplyConfigurationStepResult ApplyConfigurationStep(string stepId,
        IDictionary<string, string> configSettings)
    {
        try { Apply("step " + stepId, configSettings); }
        catch (Exception e) { Log.Error(What + " (step) FAILED: " + e); }
        return new ApplyConfigurationStepResult(null, null, null, null);
    }

    // "Provides an entity with the current configuration, in its entirety"
    public ConfigurationValueCollection GetAllConfigurationValues()
    {
        Dictionary<string, string> values = new Dictionary<string, string>();
        // Write must fill every option id, since this collection is returned as the whole current
        // configuration.
        Write(values);
        return new ConfigurationValueCollection(values);
    }

    // The entry point of the settings dialog
    public ConfigurationStep GetFirstConfigurationStep()
    {
        // Opening the settings dialog counts as being seen, even if the settings are never
        // applied.
        SeenByCh = true;
        Log.Info(What + ": setup started by Crestron Home");
        return new ConfigurationStep(_stepId, Items());
    }

    public DriverControllerStatus GetStatus()
    {
        return _configured ? DriverControllerStatus.ConfiguredStatus
                           : DriverControllerStatus.UnconfiguredStatus;
    }

    // The options run no transports
    public void SetTransportImplementation(TransportTx tx,
        Action<string, Action<string>> rxSubscribeAction,
        Action<string, Action<string>> rxUnsubscribeAction) { }
    public void UnsetTransportImplementation() { }

    private void Apply(string how, IDictionary<string, string> configSettings)
    {
        List<string> received = new List<string>();
        // A null settings dictionary is treated as an empty one: nothing is read, yet the apply
        // still marks the entity configured.
        if (configSettings != null) Read(configSettings, received);

        Log.Info(What + " (" + how + ", received "
            + (received.Count == 0 ? "nothing" : string.Join(", ", received.ToArray())) + "): "
            + Describe());

        // StatusChanged fires only on the first transition to configured; a repeat apply with the
        // state already configured raises nothing, though Applied still runs.
        bool wasConfigured = _configured;
        _configured = true;
        SeenByCh = true;
        EventHandler<StatusChangedEventArgs> handler = StatusChanged;
        if (!wasConfigured && handler != null)
            handler(this, new StatusChangedEventArgs(_controllerId, DriverControllerStatus.ConfiguredStatus));
        // Applied runs last, after the state and SeenByCh are set, so a subclass callback already
        // sees the entity as configured.
        Applied();
    }

    // Shared by the subclasses to edit one boolean from the submitted settings:
    // "true" or "false", anything else keeps the current value
    protected static void ReadBool(IDictionary<string, string> configSettings,
        string id, ref bool field, List<string> received)
    {
        string value;
        if (!configSettings.TryGetValue(id, out value)) return;
        received.Add(id);
        // Matching ignores case and surrounding spaces, so " TRUE " sets true; an empty, null or
        // other value still counts as received but leaves the field unchanged.
        if (value != null && value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) field = true;
        else if (value != null && value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)) field = false;
    }

    protected static string BoolText(bool value) { return value ? "true" : "false"; }

    protected static ConfigurationItem TextItem(string id, string title, string description, string current)
    {
        // The default value is empty, so a text item offers no default, unlike BoolItem.
        ConfigurationItemValue value = new ConfigurationItemValue("", current, null,
            true, false, false, null, false, 0, 0);
        return new ConfigurationItem(id, "Generic.Prompt", "String", "Always", null,
            new DriverEntityLocalizedString(title, null), new DriverEntityLocalizedString(description, null),
            false, value);
    }

    // As TextItem, but shown and typed as a secret
    protected static ConfigurationItem MaskedTextItem(string id, string title, string description, string current)
    {
        // Identical to TextItem except for the second flag, which marks the value as masked.
        ConfigurationItemValue value = new ConfigurationItemValue("", current, null,
            true, true, false, null, false, 0, 0);
        return new ConfigurationItem(id, "Generic.Prompt", "String", "Always", null,
            new DriverEntityLocalizedString(title, null), new DriverEntityLocalizedString(description, null),
            false, value);
    }

    protected static ConfigurationItem BoolItem(string id, string title, string description,
        bool defaultValue, bool current)
    {
        // Both default and current value are carried as the text "true" or "false", matching what
        // Write exports.
        ConfigurationItemValue value = new ConfigurationItemValue(BoolText(defaultValue), BoolText(current), null,
            true, false, false, null, false, 0, 0);
        return new ConfigurationItem(id, "Generic.Prompt", "Boolean", "Always", null,
            new DriverEntityLocalizedString(title, null), new DriverEntityLocalizedString(description, null),
            false, value);
    }
}
