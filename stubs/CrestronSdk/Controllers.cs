// Stand-in for the host SDK: the dispatching driver controller and the data-driven configuration (Crestron.DeviceDrivers.SDK.EntityModel).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;
using Newtonsoft.Json.Linq;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    // Routes every call by controller id to the root entity or one of its sub-controllers (see
    // ReflectedAttributeDriverEntity.UpdateSubControllers). A controller without configuration has nothing to set up
    // and counts as configured. An unknown controller id throws ArgumentException, except in ExecuteCommand, which
    // reports a failed result.
    public class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity _root;
        private readonly IComponentLogger _logger;

        // logger (may be null): failed commands are logged to it at debug level.
        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, IComponentLogger logger)
        {
            _root = root;
            _logger = logger;
            Attach(root);
            root.Entity.SubControllersChanged += OnSubControllersChanged;
            foreach (ConfigurableDriverEntity controller in root.Entity.GetSubControllers())
                Attach(controller);
        }

        public override event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
        public override event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged;
        public override event EventHandler<ControllerIdsChangedEventArgs> ControllerIdsChanged;
        public override event EventHandler<DefinitionChangedEventArgs> DefinitionChanged;
        public override event EventHandler<DriverEntityEventArgs> EventRaised;
        public override event EventHandler LanguageTranslationsChanged;
        public override event EventHandler<StatusChangedEventArgs> StatusChanged;
        public override event EventHandler SupportedCulturesChanged;
        public override event EventHandler<DevicePropertyChangeEventArgs> ValuesChanged;

        public override ICollection<string> ControllerIds
        {
            get
            {
                List<string> ids = new List<string> { _root.ControllerId };
                foreach (ConfigurableDriverEntity controller in _root.Entity.GetSubControllers())
                    ids.Add(controller.ControllerId);
                return ids;
            }
        }

        public override ICollection<string> SupportedCultures
        {
            get { return new List<string> { "en-US" }; }
        }

        public override IDictionary<string, string> GetLanguageTranslations(string culture)
        {
            return new Dictionary<string, string>();
        }

        public override ApplyConfigurationResult ApplyConfiguration(string controllerId, IDictionary<string, string> configSettings)
        {
            IDriverConfigurationController configuration = Find(controllerId).ConfigurationController;
            return configuration == null ? new ApplyConfigurationResult(null, null, null) : configuration.ApplyConfiguration(configSettings);
        }

        public override ApplyConfigurationStepResult ApplyConfigurationStep(string controllerId, string stepId, IDictionary<string, string> configSettings)
        {
            IDriverConfigurationController configuration = Find(controllerId).ConfigurationController;
            return configuration == null ? new ApplyConfigurationStepResult(null, null, null, null)
                : configuration.ApplyConfigurationStep(stepId, configSettings);
        }

        public override ConfigurationValueCollection GetAllConfigurationValues(string controllerId)
        {
            IDriverConfigurationController configuration = Find(controllerId).ConfigurationController;
            return configuration == null ? new ConfigurationValueCollection(new Dictionary<string, string>())
                : configuration.GetAllConfigurationValues();
        }

        // null: nothing to set up.
        public override ConfigurationStep GetFirstConfigurationStep(string controllerId)
        {
            IDriverConfigurationController configuration = Find(controllerId).ConfigurationController;
            return configuration == null ? null : configuration.GetFirstConfigurationStep();
        }

        public override DriverControllerStatus GetStatus(string controllerId)
        {
            IDriverConfigurationController configuration = Find(controllerId).ConfigurationController;
            return configuration == null ? DriverControllerStatus.ConfiguredStatus : configuration.GetStatus();
        }

        public override DriverEntityState GetState(string controllerId)
        {
            return new DriverEntityState(Find(controllerId).Entity.GetValues());
        }

        public override void ExecuteCommand(string controllerId, string command, IDictionary<string, DriverEntityValue> args,
            Action<DriverEntityCommandResult> resultCallback)
        {
            Action<DriverEntityCommandResult> done = result =>
            {
                if (result.Failed)
                    EntityValues.Debug(_logger, "Command {0} of {1} failed: {2}", command, controllerId, result.ErrorMessage);
                if (resultCallback != null)
                    resultCallback(result);
            };
            ConfigurableDriverEntity controller = Resolve(controllerId);
            if (controller == null)
                done(DriverEntityCommandResult.Fail("Unknown controller \"" + controllerId + "\""));
            else
                controller.Entity.ExecuteCommand(command, args, done);
        }

        public override void TransportRx(string channelId, string data)
        {
        }

        public override void Dispose()
        {
            _root.Entity.SubControllersChanged -= OnSubControllersChanged;
            foreach (ConfigurableDriverEntity controller in _root.Entity.GetSubControllers())
                Detach(controller);
            Detach(_root);
            _root.Entity.Dispose();
        }

        private ConfigurableDriverEntity Resolve(string controllerId)
        {
            if (controllerId == null) return null;
            return controllerId == _root.ControllerId ? _root : _root.Entity.GetSubController(controllerId);
        }

        private ConfigurableDriverEntity Find(string controllerId)
        {
            ConfigurableDriverEntity controller = Resolve(controllerId);
            if (controller == null)
                throw new ArgumentException("Unknown controller \"" + controllerId + "\"", "controllerId");
            return controller;
        }

        private void Attach(ConfigurableDriverEntity controller)
        {
            string id = controller.ControllerId;
            controller.Entity.Attach(
                values =>
                {
                    EventHandler<DevicePropertyChangeEventArgs> handler = ValuesChanged;
                    if (handler != null) handler(this, new DevicePropertyChangeEventArgs(id, values));
                },
                entityEvent =>
                {
                    EventHandler<DriverEntityEventArgs> handler = EventRaised;
                    if (handler != null) handler(this, new DriverEntityEventArgs(id, entityEvent));
                });
            if (controller.ConfigurationController != null)
            {
                controller.ConfigurationController.StatusChanged -= OnStatusChanged;
                controller.ConfigurationController.StatusChanged += OnStatusChanged;
            }
        }

        private void Detach(ConfigurableDriverEntity controller)
        {
            controller.Entity.Attach(null, null);
            if (controller.ConfigurationController != null)
                controller.ConfigurationController.StatusChanged -= OnStatusChanged;
        }

        private void OnStatusChanged(object sender, StatusChangedEventArgs e)
        {
            EventHandler<StatusChangedEventArgs> handler = StatusChanged;
            if (handler != null) handler(this, e);
        }

        private void OnSubControllersChanged(List<ConfigurableDriverEntity> added, List<ConfigurableDriverEntity> removed)
        {
            List<string> addedIds = new List<string>();
            List<string> removedIds = new List<string>();
            foreach (ConfigurableDriverEntity controller in removed)
            {
                Detach(controller);
                removedIds.Add(controller.ControllerId);
            }
            foreach (ConfigurableDriverEntity controller in added)
            {
                Attach(controller);
                addedIds.Add(controller.ControllerId);
                removedIds.Remove(controller.ControllerId);
            }
            EventHandler<ControllerIdsChangedEventArgs> handler = ControllerIdsChanged;
            if (handler != null) handler(this, new ControllerIdsChangedEventArgs(addedIds, removedIds));
        }
    }

    // The configuration of one controller, read from the driver definition (embedded resource "DriverDefinition.json"):
    // {"configuration":{"steps":[{"id":..,"items":[{"id":..,"type":"String|Number|Boolean","label":..,"default":..,"masked":true}]}]}}
    public class DataDrivenConfigurationControllerArgs
    {
        private DataDrivenConfigurationControllerArgs(string controllerId, JArray steps)
        {
            ControllerId = controllerId;
            Steps = steps;
        }

        public string ControllerId { get; private set; }

        internal JArray Steps { get; private set; }

        // No resource (or no steps in it): nothing to set up.
        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            JArray steps = null;
            using (Stream stream = resources.DriverAssembly.GetManifestResourceStream("DriverDefinition.json"))
            {
                if (stream != null)
                    using (StreamReader reader = new StreamReader(stream))
                        steps = JObject.Parse(reader.ReadToEnd()).SelectToken("configuration.steps") as JArray;
            }
            return new DataDrivenConfigurationControllerArgs(controllerId, steps ?? new JArray());
        }
    }

    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> errorsByItemId, string errorMessage)
        {
            ErrorsByItemId = errorsByItemId;
            ErrorMessage = errorMessage;
        }

        public IDictionary<string, string> ErrorsByItemId { get; private set; }
        public string ErrorMessage { get; private set; }

        internal bool Any
        {
            get { return (ErrorsByItemId != null && ErrorsByItemId.Count > 0) || !string.IsNullOrEmpty(ErrorMessage); }
        }
    }

    // Turns the host's string settings into typed values by item type (Number -> long when whole, else the text;
    // Boolean -> bool; String -> string; "" for a masked item or a null setting -> no value), hands them to
    // ApplyConfigurationItems and, when that reports no error, keeps them (a masked item left empty keeps its value)
    // and becomes configured.
    public abstract class DataDrivenConfigurationController : IDriverConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Apply,
            ClickSmartGraphicsButton,
            ResetToDefaults
        }

        private readonly object _lock = new object();
        private readonly string _controllerId;
        private readonly JArray _steps;
        private readonly Dictionary<string, JObject> _items = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string> _current = new Dictionary<string, string>();
        private DriverControllerStatus _status = DriverControllerStatus.UnconfiguredStatus;

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            _controllerId = args.ControllerId;
            _steps = args.Steps;
            foreach (JToken step in _steps)
                foreach (JObject item in (step["items"] as JArray) ?? new JArray())
                {
                    _items[(string)item["id"]] = item;
                    _current[(string)item["id"]] = (string)item["default"] ?? "";
                }
        }

        public event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
        public event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged;
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        protected abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);

        public ApplyConfigurationResult ApplyConfiguration(IDictionary<string, string> configSettings)
        {
            List<string> invalid;
            ConfigurationItemErrors errors = Apply(null, configSettings, out invalid);
            return new ApplyConfigurationResult(invalid, errors == null ? null : errors.ErrorsByItemId, null);
        }

        public ApplyConfigurationStepResult ApplyConfigurationStep(string stepId, IDictionary<string, string> configSettings)
        {
            int index = StepIndex(stepId);
            if (index < 0)
                return new ApplyConfigurationStepResult(null, null, null, "Unknown configuration step \"" + stepId + "\"");
            List<string> invalid;
            ConfigurationItemErrors errors = Apply(stepId, configSettings, out invalid);
            bool failed = errors != null && errors.Any;
            return new ApplyConfigurationStepResult(invalid, errors == null ? null : errors.ErrorsByItemId,
                !failed && index + 1 < _steps.Count ? BuildStep(index + 1) : null, errors == null ? null : errors.ErrorMessage);
        }

        public ConfigurationValueCollection GetAllConfigurationValues()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            lock (_lock)
            {
                foreach (KeyValuePair<string, string> value in _current)
                    values[value.Key] = IsMasked(_items[value.Key]) ? "" : value.Value;
            }
            return new ConfigurationValueCollection(values);
        }

        public ConfigurationStep GetFirstConfigurationStep()
        {
            return _steps.Count == 0 ? null : BuildStep(0);
        }

        public DriverControllerStatus GetStatus()
        {
            lock (_lock) { return _status; }
        }

        public void SetTransportImplementation(TransportTx tx, Action<string, Action<string>> rxSubscribeAction,
            Action<string, Action<string>> rxUnsubscribeAction)
        {
        }

        public void UnsetTransportImplementation()
        {
        }

        private ConfigurationItemErrors Apply(string stepId, IDictionary<string, string> configSettings, out List<string> invalid)
        {
            invalid = new List<string>();
            IDictionary<string, string> settings = configSettings ?? new Dictionary<string, string>();
            Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
            foreach (KeyValuePair<string, string> setting in settings)
            {
                JObject item;
                if (_items.TryGetValue(setting.Key, out item))
                    values[setting.Key] = ToValue(item, setting.Value);
                else
                    invalid.Add(setting.Key);
            }
            ConfigurationItemErrors errors = ApplyConfigurationItems(ApplyConfigurationAction.Apply, stepId, values);
            if (errors != null && errors.Any)
                return errors;
            bool changed;
            lock (_lock)
            {
                foreach (KeyValuePair<string, string> setting in settings)
                    if (_items.ContainsKey(setting.Key) && !(IsMasked(_items[setting.Key]) && string.IsNullOrEmpty(setting.Value)))
                        _current[setting.Key] = setting.Value ?? "";
                changed = _status != DriverControllerStatus.ConfiguredStatus;
                _status = DriverControllerStatus.ConfiguredStatus;
            }
            EventHandler<StatusChangedEventArgs> handler = StatusChanged;
            if (changed && handler != null)
                handler(this, new StatusChangedEventArgs(_controllerId, DriverControllerStatus.ConfiguredStatus));
            return errors;
        }

        private static DriverEntityValue? ToValue(JObject item, string text)
        {
            if (text == null || (text.Length == 0 && IsMasked(item)))
                return null;
            long number;
            bool flag;
            switch ((string)item["type"])
            {
                case "Number":
                    if (long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                        return new DriverEntityValue(number);
                    break;
                case "Boolean":
                    if (bool.TryParse(text.Trim(), out flag))
                        return new DriverEntityValue(flag);
                    break;
            }
            return new DriverEntityValue(text);
        }

        private static bool IsMasked(JObject item)
        {
            return (bool?)item["masked"] == true;
        }

        private int StepIndex(string stepId)
        {
            for (int i = 0; i < _steps.Count; i++)
                if ((string)_steps[i]["id"] == stepId)
                    return i;
            return -1;
        }

        // The step with the current values (masked ones blank).
        private ConfigurationStep BuildStep(int index)
        {
            List<ConfigurationItem> items = new List<ConfigurationItem>();
            lock (_lock)
            {
                foreach (JObject item in (_steps[index]["items"] as JArray) ?? new JArray())
                {
                    string id = (string)item["id"];
                    bool masked = IsMasked(item);
                    ConfigurationItemValue value = new ConfigurationItemValue((string)item["default"] ?? "", masked ? "" : _current[id],
                        null, true, masked, false, null, false, 0, 0);
                    items.Add(new ConfigurationItem(id, "Generic.Prompt", (string)item["type"] ?? "String", "Always", null,
                        new DriverEntityLocalizedString((string)item["label"] ?? id),
                        new DriverEntityLocalizedString((string)item["description"] ?? ""), false, value));
                }
            }
            return new ConfigurationStep((string)_steps[index]["id"], items);
        }
    }

    // A data-driven configuration whose items are applied by the driver's delegate (its result: null = no error).
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
            : base(args)
        {
            _apply = apply;
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }
}
