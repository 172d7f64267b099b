// Stand-in for the host SDK: the controller contract (Crestron.DeviceDrivers.EntityModel), its logging level and the device configuration data.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    // What the host talks to: one driver instance with its controllers (the root and its sub-controllers).
    public abstract class DriverController : IDisposable
    {
        public abstract ICollection<string> ControllerIds { get; }
        public abstract ICollection<string> SupportedCultures { get; }
        public abstract ApplyConfigurationResult ApplyConfiguration(string controllerId, IDictionary<string, string> configSettings);
        public abstract ApplyConfigurationStepResult ApplyConfigurationStep(string controllerId, string stepId, IDictionary<string, string> configSettings);
        public abstract void ExecuteCommand(string controllerId, string command, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback);
        public abstract event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
        public abstract event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged;
        public abstract event EventHandler<ControllerIdsChangedEventArgs> ControllerIdsChanged;
        public abstract ConfigurationValueCollection GetAllConfigurationValues(string controllerId);
        public abstract ConfigurationStep GetFirstConfigurationStep(string controllerId);
        public abstract event EventHandler<DefinitionChangedEventArgs> DefinitionChanged;
        public abstract event EventHandler<DriverEntityEventArgs> EventRaised;
        public abstract IDictionary<string, string> GetLanguageTranslations(string culture);
        public abstract event EventHandler LanguageTranslationsChanged;
        public abstract DriverEntityState GetState(string controllerId);
        public abstract DriverControllerStatus GetStatus(string controllerId);
        public abstract event EventHandler<StatusChangedEventArgs> StatusChanged;
        public abstract event EventHandler SupportedCulturesChanged;
        public abstract void TransportRx(string channelId, string data);
        public abstract event EventHandler<DevicePropertyChangeEventArgs> ValuesChanged;
        public abstract void Dispose();
    }

    // The configuration of one controller.
    public interface IDriverConfigurationController
    {
        event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
        event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged;
        event EventHandler<StatusChangedEventArgs> StatusChanged;
        ApplyConfigurationResult ApplyConfiguration(IDictionary<string, string> configSettings);
        ApplyConfigurationStepResult ApplyConfigurationStep(string stepId, IDictionary<string, string> configSettings);
        ConfigurationValueCollection GetAllConfigurationValues();
        ConfigurationStep GetFirstConfigurationStep();
        DriverControllerStatus GetStatus();
        void SetTransportImplementation(TransportTx tx, Action<string, Action<string>> rxSubscribeAction, Action<string, Action<string>> rxUnsubscribeAction);
        void UnsetTransportImplementation();
    }

    public delegate void TransportTx(string channelId, string data);

    public enum DriverControllerStatus
    {
        UnconfiguredStatus,
        ConfiguredStatus
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(string controllerId, DriverControllerStatus status)
        {
            ControllerId = controllerId;
            Status = status;
        }

        public string ControllerId { get; private set; }
        public DriverControllerStatus Status { get; private set; }
    }

    public class ControllerIdsChangedEventArgs : EventArgs
    {
        public ControllerIdsChangedEventArgs(ICollection<string> addedControllerIds, ICollection<string> removedControllerIds)
        {
            AddedControllerIds = addedControllerIds;
            RemovedControllerIds = removedControllerIds;
        }

        public ICollection<string> AddedControllerIds { get; private set; }
        public ICollection<string> RemovedControllerIds { get; private set; }
    }

    public class DefinitionChangedEventArgs : EventArgs
    {
    }

    public class DriverEntityEventArgs : EventArgs
    {
        public DriverEntityEventArgs(string controllerId, DriverEntityEvent entityEvent)
        {
            ControllerId = controllerId;
            Event = entityEvent;
        }

        public string ControllerId { get; private set; }
        public DriverEntityEvent Event { get; private set; }
    }

    public class DevicePropertyChangeEventArgs : EventArgs
    {
        public DevicePropertyChangeEventArgs(string controllerId, IDictionary<string, DriverEntityValue?> values)
        {
            ControllerId = controllerId;
            Values = values;
        }

        public string ControllerId { get; private set; }
        public IDictionary<string, DriverEntityValue?> Values { get; private set; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration
{
    public class ConfigurationItem
    {
        public ConfigurationItem(string id, string itemType, string valueType, string visibility, object unused,
            DriverEntityLocalizedString label, DriverEntityLocalizedString description, bool readOnly, ConfigurationItemValue value)
        {
            Id = id;
            ItemType = itemType;
            ValueType = valueType;
            Label = label;
            Description = description;
            Value = value;
        }

        public string Id { get; private set; }
        public string ItemType { get; private set; }
        public string ValueType { get; private set; }
        public DriverEntityLocalizedString Label { get; private set; }
        public DriverEntityLocalizedString Description { get; private set; }
        public ConfigurationItemValue Value { get; private set; }
    }

    public class ConfigurationItemValue
    {
        public ConfigurationItemValue(string defaultValue, string currentValue, object availableValues, bool editable, bool isMasked,
            bool required, object range, bool multiline, int minLength, int maxLength)
        {
            DefaultValue = defaultValue;
            CurrentValue = currentValue;
            IsMasked = isMasked;
        }

        public string DefaultValue { get; private set; }
        public string CurrentValue { get; private set; }
        public bool IsMasked { get; private set; }
    }

    public class ConfigurationStep
    {
        public ConfigurationStep(string id, IList<ConfigurationItem> configurationItems)
        {
            Id = id;
            ConfigurationItems = configurationItems;
        }

        public string Id { get; private set; }
        public IList<ConfigurationItem> ConfigurationItems { get; private set; }
    }

    public class ConfigurationValueCollection
    {
        public ConfigurationValueCollection(IDictionary<string, string> values)
        {
            Values = values;
        }

        public IDictionary<string, string> Values { get; private set; }
    }

    public class ApplyConfigurationResult
    {
        public ApplyConfigurationResult(ICollection<string> invalidConfigurationItemIdsReceived,
            IDictionary<string, string> configurationErrorsByItemId, ICollection<string> remainingConfigurationItemsToSet)
        {
            InvalidConfigurationItemIdsReceived = invalidConfigurationItemIdsReceived;
            ConfigurationErrorsByItemId = configurationErrorsByItemId;
            RemainingConfigurationItemsToSet = remainingConfigurationItemsToSet;
        }

        public ICollection<string> InvalidConfigurationItemIdsReceived { get; private set; }
        public IDictionary<string, string> ConfigurationErrorsByItemId { get; private set; }
        public ICollection<string> RemainingConfigurationItemsToSet { get; private set; }
    }

    public class ApplyConfigurationStepResult
    {
        public ApplyConfigurationStepResult(ICollection<string> invalidConfigurationItemIdsReceived,
            IDictionary<string, string> configurationErrorsByItemId, ConfigurationStep nextConfigurationStep, string errorMessage)
        {
            InvalidConfigurationItemIdsReceived = invalidConfigurationItemIdsReceived;
            ConfigurationErrorsByItemId = configurationErrorsByItemId;
            NextConfigurationStep = nextConfigurationStep;
            ErrorMessage = errorMessage;
        }

        public ICollection<string> InvalidConfigurationItemIdsReceived { get; private set; }
        public IDictionary<string, string> ConfigurationErrorsByItemId { get; private set; }
        public ConfigurationStep NextConfigurationStep { get; private set; }
        public string ErrorMessage { get; private set; }
    }

    public class ConfigurationItemsUpdatedEventArgs : EventArgs
    {
    }

    public class ConfigurationListChangedEventArgs : EventArgs
    {
    }
}
