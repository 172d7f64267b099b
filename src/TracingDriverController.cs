/*
 * Wraps another DriverController and forwards each overridden member to it, writing a trace line
 * for most calls, their results and every event subscribe or unsubscribe, so the host's traffic
 * with the driver can be followed. The constructor also listens to the inner controller's status
 * and id changes. The helpers Ids, Errors and Keys turn collections into short one-line summaries
 * for those traces.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;

public sealed class TracingDriverController : DriverController
{
    // Debug only.
    public static readonly bool Enabled = false;
    private readonly DriverController _inner;

    public TracingDriverController(DriverController inner)
    {
        _inner = inner;
        // These handlers go straight onto the inner controller, separate from subscribers added
        // through the accessors below, so status and id changes are traced even when the host has
        // not subscribed.
        _inner.StatusChanged += (sender, e) => Trace("driver -> StatusChanged " + e.ControllerId + " = " + e.Status);
        _inner.ControllerIdsChanged += (sender, e) => Trace("driver -> ControllerIdsChanged added " + Ids(e.AddedControllerIds) + " removed " + Ids(e.RemovedControllerIds));
    }

    /// <summary>
    /// Null and empty input both give "-"; ids {"a","b"} give "a, b". The list copy lets any
    /// enumerable be counted and joined.
    /// </summary>
    private static string Ids(IEnumerable<string> ids)
    {
        if (ids == null) return "-";
        var list = new List<string>(ids);
        return list.Count == 0 ? "-" : string.Join(", ", list.ToArray());
    }

    /// <summary>
    /// Builds one "invalid ..." part for the invalid ids, then one "key: value" part per error, and
    /// joins them with "; ". Example: invalid {"ip"} and errors {port: bad} give "invalid ip; port:
    /// bad". With nothing in either collection it returns "OK".
    /// </summary>
    private static string Errors(ICollection<string> invalid, IDictionary<string, string> errors)
    {
        var parts = new List<string>();
        if (invalid != null && invalid.Count > 0)
            parts.Add("invalid " + string.Join(", ", new List<string>(invalid).ToArray()));
        if (errors != null)
            foreach (var kv in errors) parts.Add(kv.Key + ": " + kv.Value);
        return parts.Count == 0 ? "OK" : string.Join("; ", parts.ToArray());
    }

    /// <summary>
    /// Every trace is written with Log.Error under a fixed "[CH call]" prefix, whatever the outcome
    /// of the call.
    /// </summary>
    private static void Trace(string what)
    {
        Log.Error("[CH call] " + what);
    }

    /// <summary>
    /// Lists only the setting keys, never their values, and marks null and empty values. Example:
    /// {host: "x", pass: ""} gives "{host, pass=empty}". A null dictionary gives "null", and an
    /// empty one gives "{} (empty)".
    /// </summary>
    private static string Keys(IDictionary<string, string> settings)
    {
        if (settings == null) return "null";
        var keys = new List<string>();
        foreach (var kv in settings) keys.Add(kv.Key + (kv.Value == null ? "=null" : (kv.Value.Length == 0 ? "=empty" : "")));
        return keys.Count == 0 ? "{} (empty)" : "{" + string.Join(", ", keys.ToArray()) + "}";
    }

    /// <summary>
    /// The id and culture collections are passed through without tracing.
    /// </summary>
    public override ICollection<string> ControllerIds { get { return _inner.ControllerIds; } }

    public override ICollection<string> SupportedCultures { get { return _inner.SupportedCultures; } }

    public override DeviceConfiguration.ApplyConfigurationResult ApplyConfiguration(string controllerId, IDictionary<string, string> configSettings)
    {
        // The inner call runs first so the trace can include its result, and the result object is
        // returned unchanged. The "still needs N items" suffix appears only when the
        // remaining-items list is non-empty.
        var result = _inner.ApplyConfiguration(controllerId, configSettings);
        Trace("ApplyConfiguration " + controllerId + " " + Keys(configSettings) + " -> " +
              (result == null ? "null" :
               Errors(result.InvalidConfigurationItemIdsReceived, result.ConfigurationErrorsByItemId) +
               ((result.RemainingConfigurationItemsToSet != null && result.RemainingConfigurationItemsToSet.Count > 0) ? ", still needs " + result.RemainingConfigurationItemsToSet.Count + " items" : "")));
        return result;
    }

    public override DeviceConfiguration.ApplyConfigurationStepResult ApplyConfigurationStep(string controllerId, string stepId, IDictionary<string, string> configSettings)
    {
        var result = _inner.ApplyConfigurationStep(controllerId, stepId, configSettings);
        // Traces the step's errors, then the next step's id, or "none" when NextConfigurationStep
        // is null, and adds the error message only when one is set.
        Trace("ApplyConfigurationStep " + controllerId + " step " + stepId + " " + Keys(configSettings) + " -> " +
              (result == null ? "null" : Errors(result.InvalidConfigurationItemIdsReceived, result.ConfigurationErrorsByItemId) +
               ", next step " + (result.NextConfigurationStep == null ? "none" : result.NextConfigurationStep.Id) +
               (string.IsNullOrEmpty(result.ErrorMessage) ? "" : ", error " + result.ErrorMessage)));
        return result;
    }

    public override void ExecuteCommand(string controllerId, string command, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback)
    {
        // Only the argument names are logged, not their values.
        Trace("ExecuteCommand " + controllerId + " " + command + (args != null && args.Count > 0 ? " (" + string.Join(", ", new List<string>(args.Keys).ToArray()) + ")" : ""));
        // The callback is wrapped so the completion is traced before the caller's callback runs. A
        // null resultCallback is tolerated, but the trace reads r.Failed, so the inner controller
        // must pass a non-null result.
        _inner.ExecuteCommand(controllerId, command, args, r =>
        {
            Trace("ExecuteCommand " + controllerId + " " + command + " -> " + (r.Failed ? "FAILED" : "OK"));
            if (resultCallback != null) resultCallback(r);
        });
    }

    public override event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated
    {
        // Each event accessor hands the subscriber straight to the inner controller. The wrapper
        // only traces the subscribe or unsubscribe and keeps no handler list of its own.
        add { Trace("subscribe ConfigurationItemsUpdated"); _inner.ConfigurationItemsUpdated += value; }
        remove { Trace("unsubscribe ConfigurationItemsUpdated"); _inner.ConfigurationItemsUpdated -= value; }
    }

    public override event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged
    {
        add { Trace("subscribe ConfigurationListChanged"); _inner.ConfigurationListChanged += value; }
        remove { Trace("unsubscribe ConfigurationListChanged"); _inner.ConfigurationListChanged -= value; }
    }

    public override event EventHandler<ControllerIdsChangedEventArgs> ControllerIdsChanged
    {
        add { Trace("subscribe ControllerIdsChanged"); _inner.ControllerIdsChanged += value; }
        remove { Trace("unsubscribe ControllerIdsChanged"); _inner.ControllerIdsChanged -= value; }
    }

    public override DeviceConfiguration.ConfigurationValueCollection GetAllConfigurationValues(string controllerId)
    {
        Trace("GetAllConfigurationValues " + controllerId);
        return _inner.GetAllConfigurationValues(controllerId);
    }

    public override DeviceConfiguration.ConfigurationStep GetFirstConfigurationStep(string controllerId)
    {
        var step = _inner.GetFirstConfigurationStep(controllerId);
        // A null step is traced as nothing to set up. Otherwise the trace shows its id and item
        // count, with a null item list counted as 0.
        Trace("GetFirstConfigurationStep " + controllerId + " -> " + (step == null ? "null (nothing to set up)" : "step " + step.Id + " (" + (step.ConfigurationItems == null ? 0 : step.ConfigurationItems.Count) + " items)"));
        return step;
    }

    public override event EventHandler<DefinitionChangedEventArgs> DefinitionChanged
    {
        add { Trace("subscribe DefinitionChanged"); _inner.DefinitionChanged += value; }
        remove { Trace("unsubscribe DefinitionChanged"); _inner.DefinitionChanged -= value; }
    }

    public override event EventHandler<DriverEntityEventArgs> EventRaised
    {
        add { Trace("subscribe EventRaised"); _inner.EventRaised += value; }
        remove { Trace("unsubscribe EventRaised"); _inner.EventRaised -= value; }
    }

    public override IDictionary<string, string> GetLanguageTranslations(string culture)
    {
        Trace("GetLanguageTranslations " + culture);
        return _inner.GetLanguageTranslations(culture);
    }

    public override event EventHandler LanguageTranslationsChanged
    {
        add { Trace("subscribe LanguageTranslationsChanged"); _inner.LanguageTranslationsChanged += value; }
        remove { Trace("unsubscribe LanguageTranslationsChanged"); _inner.LanguageTranslationsChanged -= value; }
    }

    public override DriverEntityState GetState(string controllerId)
    {
        Trace("GetState " + controllerId);
        return _inner.GetState(controllerId);
    }

    public override DriverControllerStatus GetStatus(string controllerId)
    {
        // The status is fetched first so the trace shows the value that is returned.
        var status = _inner.GetStatus(controllerId);
        Trace("GetStatus " + controllerId + " -> " + status);
        return status;
    }

    public override event EventHandler<StatusChangedEventArgs> StatusChanged
    {
        add { Trace("subscribe StatusChanged"); _inner.StatusChanged += value; }
        remove { Trace("unsubscribe StatusChanged"); _inner.StatusChanged -= value; }
    }

    public override event EventHandler SupportedCulturesChanged
    {
        add { Trace("subscribe SupportedCulturesChanged"); _inner.SupportedCulturesChanged += value; }
        remove { Trace("unsubscribe SupportedCulturesChanged"); _inner.SupportedCulturesChanged -= value; }
    }

    public override void TransportRx(string channelId, string data)
    {
        // Only the channel id is traced; the received data is not logged.
        Trace("TransportRx " + channelId);
        _inner.TransportRx(channelId, data);
    }

    public override event EventHandler<DevicePropertyChangeEventArgs> ValuesChanged
    {
        add { Trace("subscribe ValuesChanged"); _inner.ValuesChanged += value; }
        remove { Trace("unsubscribe ValuesChanged"); _inner.ValuesChanged -= value; }
    }

    public override void Dispose()
    {
        // Disposing the wrapper also disposes the inner controller, so the wrapper owns it.
        Trace("Dispose (whole driver)");
        _inner.Dispose();
    }
}
