// Stand-in for the host SDK: entities built from attributes, their properties, commands, events and change notifications (Crestron.DeviceDrivers.SDK.EntityModel).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel.Exceptions;
using Crestron.DeviceDrivers.SDK.Helpers;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    // An entity whose properties and commands are its own [EntityProperty] / [EntityCommand] members (those of the
    // most-derived type, inherited ones included), those of objects passed to RegisterObjectWithAttributes, and what
    // AddProperty / AddCommand / AddEvent add. Values are read when the host asks for them.
    // Notifications go to the controller the entity is attached to; before that (or after Dispose) they are dropped.
    public class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, Func<DriverEntityValue?>> _properties = new Dictionary<string, Func<DriverEntityValue?>>();
        private readonly Dictionary<string, EntityCommandInstance> _commands = new Dictionary<string, EntityCommandInstance>();
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>();
        private readonly Dictionary<string, ConfigurableDriverEntity> _subControllers = new Dictionary<string, ConfigurableDriverEntity>();
        private Action<IDictionary<string, DriverEntityValue?>> _valuesSink;
        private Action<DriverEntityEvent> _eventSink;
        private int _batchDepth;
        private Dictionary<string, DriverEntityValue?> _batch = new Dictionary<string, DriverEntityValue?>();

        public ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            PropertyChangeTracker = new EntityPropertyChangeTracker(this);
            RegisterObjectWithAttributes(this);
        }

        public string ControllerId { get; private set; }

        protected EntityPropertyChangeTracker PropertyChangeTracker { get; private set; }

        // Sub-controllers added or removed (added, removed); the dispatching controller listens.
        internal event Action<List<ConfigurableDriverEntity>, List<ConfigurableDriverEntity>> SubControllersChanged;

        protected void RegisterObjectWithAttributes(object instance)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Type type = instance.GetType();
            lock (_lock)
            {
                foreach (PropertyInfo property in type.GetProperties(flags))
                {
                    EntityPropertyAttribute attribute = (EntityPropertyAttribute)Attribute.GetCustomAttribute(property, typeof(EntityPropertyAttribute), true);
                    string id = attribute == null ? null : EntityIds.MemberId(attribute.Id, property.Name);
                    if (id == null || !property.CanRead || _properties.ContainsKey(id))
                        continue;
                    _properties[id] = () => EntityValues.ToValue(property.GetValue(instance, null));
                }
                foreach (MethodInfo method in type.GetMethods(flags))
                {
                    EntityCommandAttribute attribute = (EntityCommandAttribute)Attribute.GetCustomAttribute(method, typeof(EntityCommandAttribute), true);
                    string id = attribute == null ? null : EntityIds.MemberId(attribute.Id, method.Name);
                    if (id != null && !_commands.ContainsKey(id))
                        _commands[id] = new ReflectedCommandInstance(id, instance, method);
                }
            }
        }

        protected void AddProperty(object instance, string propertyId, CachedPropertyInstance property)
        {
            lock (_lock) { _properties[propertyId] = () => property.Value; }
        }

        protected void AddCommand(object instance, string commandId, EntityCommandInstance command)
        {
            command.Owner = instance;
            lock (_lock) { _commands[commandId] = command; }
        }

        protected void AddEvent(object instance, string eventId, ManuallyRaisedEventInstance entityEvent)
        {
            lock (_lock) { _events[eventId] = entityEvent; }
        }

        // Reflected [EntityCommand] methods and added commands alike; null when there is no such command.
        public EntityCommandInstance GetCommand(string commandId)
        {
            EntityCommandInstance command;
            lock (_lock) { _commands.TryGetValue(commandId ?? "", out command); }
            return command;
        }

        protected void NotifyPropertyChanged(string propertyId, DriverEntityValue value)
        {
            DriverEntityValue? changed = value.IsNone ? (DriverEntityValue?)null : value;
            Action<IDictionary<string, DriverEntityValue?>> sink;
            lock (_lock)
            {
                if (_batchDepth > 0)
                {
                    _batch[propertyId] = changed;
                    return;
                }
                sink = _valuesSink;
            }
            if (sink != null)
                sink(new Dictionary<string, DriverEntityValue?> { { propertyId, changed } });
        }

        protected void RaiseEntityEvent(DriverEntityEvent entityEvent)
        {
            Action<DriverEntityEvent> sink;
            lock (_lock) { sink = _eventSink; }
            if (sink != null)
                sink(entityEvent);
        }

        // Adds and removes sub-controllers at once; either argument may be null.
        protected void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removedControllerIds)
        {
            List<ConfigurableDriverEntity> addedList = new List<ConfigurableDriverEntity>();
            List<ConfigurableDriverEntity> removedList = new List<ConfigurableDriverEntity>();
            lock (_lock)
            {
                foreach (ConfigurableDriverEntity controller in added ?? new ConfigurableDriverEntity[0])
                {
                    ConfigurableDriverEntity old;
                    if (_subControllers.TryGetValue(controller.ControllerId, out old))
                        removedList.Add(old);
                    _subControllers[controller.ControllerId] = controller;
                    addedList.Add(controller);
                }
                foreach (string id in removedControllerIds ?? new string[0])
                {
                    ConfigurableDriverEntity old;
                    if (_subControllers.TryGetValue(id, out old) && _subControllers.Remove(id))
                        removedList.Add(old);
                }
            }
            Action<List<ConfigurableDriverEntity>, List<ConfigurableDriverEntity>> handler = SubControllersChanged;
            if (handler != null && (addedList.Count > 0 || removedList.Count > 0))
                handler(addedList, removedList);
        }

        protected static DriverEntityValue CreateValueForObject(object value)
        {
            return EntityValues.ToValue(value) ?? default(DriverEntityValue);
        }

        protected static DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            return EntityValues.ToValue(entries) ?? default(DriverEntityValue);
        }

        public virtual void Dispose()
        {
            Attach(null, null);
        }

        internal void Attach(Action<IDictionary<string, DriverEntityValue?>> valuesSink, Action<DriverEntityEvent> eventSink)
        {
            lock (_lock)
            {
                _valuesSink = valuesSink;
                _eventSink = eventSink;
            }
        }

        internal ConfigurableDriverEntity GetSubController(string controllerId)
        {
            ConfigurableDriverEntity controller;
            lock (_lock) { _subControllers.TryGetValue(controllerId, out controller); }
            return controller;
        }

        internal List<ConfigurableDriverEntity> GetSubControllers()
        {
            lock (_lock) { return new List<ConfigurableDriverEntity>(_subControllers.Values); }
        }

        // Every property's current value (null = no value).
        internal IDictionary<string, DriverEntityValue?> GetValues()
        {
            List<KeyValuePair<string, Func<DriverEntityValue?>>> properties;
            lock (_lock) { properties = new List<KeyValuePair<string, Func<DriverEntityValue?>>>(_properties); }
            Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
            foreach (KeyValuePair<string, Func<DriverEntityValue?>> property in properties)
            {
                DriverEntityValue? value = property.Value();
                values[property.Key] = value.HasValue && value.Value.IsNone ? null : value;
            }
            return values;
        }

        internal void ExecuteCommand(string commandId, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> done)
        {
            EntityCommandInstance command = GetCommand(commandId);
            if (command == null)
                done(DriverEntityCommandResult.Fail(new UnknownEntityCommandException(commandId).Message));
            else
                command.Execute(args, done);
        }

        internal void BeginBatch()
        {
            lock (_lock) { _batchDepth++; }
        }

        internal void EndBatch()
        {
            Dictionary<string, DriverEntityValue?> pending;
            Action<IDictionary<string, DriverEntityValue?>> sink;
            lock (_lock)
            {
                if (--_batchDepth > 0 || _batch.Count == 0)
                    return;
                pending = _batch;
                _batch = new Dictionary<string, DriverEntityValue?>();
                sink = _valuesSink;
            }
            if (sink != null)
                sink(pending);
        }
    }

    public sealed class EntityPropertyChangeTracker
    {
        private readonly ReflectedAttributeDriverEntity _entity;

        internal EntityPropertyChangeTracker(ReflectedAttributeDriverEntity entity)
        {
            _entity = entity;
        }

        // Changes notified until the result is disposed go out together then. sendUpdate: false is treated
        // the same way (the driver uses both for the same purpose). Batches may nest.
        public IDisposable StartBatchedUpdate(bool sendUpdate = true)
        {
            _entity.BeginBatch();
            return new Batch(_entity);
        }

        private sealed class Batch : IDisposable
        {
            private readonly ReflectedAttributeDriverEntity _entity;
            private int _closed;

            public Batch(ReflectedAttributeDriverEntity entity) { _entity = entity; }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _closed, 1) == 0)
                    _entity.EndBatch();
            }
        }
    }

    // A sub-controller: the entity and its configuration (null = nothing to set up).
    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity,
            Crestron.DeviceDrivers.EntityModel.IDriverConfigurationController configuration)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configuration;
        }

        public string ControllerId { get; private set; }
        public ReflectedAttributeDriverEntity Entity { get; private set; }
        public Crestron.DeviceDrivers.EntityModel.IDriverConfigurationController ConfigurationController { get; private set; }
    }

    // A command of an entity. Execute always calls done exactly once; an exception becomes a failed result.
    public abstract class EntityCommandInstance
    {
        internal EntityCommandInstance(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        // The object the command was added for (AddCommand's first argument).
        internal object Owner { get; set; }

        public void Execute(IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> done)
        {
            int called = 0;
            Action<DriverEntityCommandResult> once = result =>
            {
                if (Interlocked.Exchange(ref called, 1) == 0 && done != null)
                    done(result);
            };
            try
            {
                Run(args ?? new Dictionary<string, DriverEntityValue>(), once);
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;
                once(DriverEntityCommandResult.Fail(e.Message));
            }
        }

        internal abstract void Run(IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> done);
    }

    // An [EntityCommand] method: arguments by parameter name, converted to the parameter types; a result goes back as the value.
    internal sealed class ReflectedCommandInstance : EntityCommandInstance
    {
        private readonly object _target;
        private readonly MethodInfo _method;

        public ReflectedCommandInstance(string id, object target, MethodInfo method) : base(id)
        {
            _target = target;
            _method = method;
        }

        internal override void Run(IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> done)
        {
            ParameterInfo[] parameters = _method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                DriverEntityValue arg;
                if (args.TryGetValue(parameters[i].Name, out arg))
                    values[i] = EntityValues.FromValue(arg, parameters[i].ParameterType);
                else if (parameters[i].HasDefaultValue)
                    values[i] = parameters[i].DefaultValue;
                else
                    throw new ArgumentException("Missing argument \"" + parameters[i].Name + "\" of command " + Id);
            }
            object result = _method.Invoke(_target, values);
            done(new DriverEntityCommandResult(false, _method.ReturnType == typeof(void) ? null : EntityValues.ToValue(result)));
        }
    }

    public class DelegateCommandInstance : EntityCommandInstance
    {
        public delegate void ExecuteMethod(string commandId, object instance, IDictionary<string, DriverEntityValue> args,
            EntityTypeLookup lookup, Action<DriverEntityCommandResult> done);

        private readonly ExecuteMethod _execute;
        private readonly string[] _parameterIds;

        public DelegateCommandInstance(string commandId, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata,
            ExecuteMethod execute, string[] parameterIds) : base(commandId)
        {
            Definition = definition;
            Metadata = metadata;
            _execute = execute;
            _parameterIds = parameterIds ?? new string[0];
        }

        public DriverEntityCommandDefinition Definition { get; private set; }
        public DriverEntityCommandMetadata Metadata { get; private set; }

        // Only the arguments named in parameterIds are handed through; one declared as text is handed over as text.
        internal override void Run(IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> done)
        {
            Dictionary<string, DriverEntityValue> passed = new Dictionary<string, DriverEntityValue>();
            foreach (string id in _parameterIds)
            {
                DriverEntityValue value;
                DriverEntityParameterDefinition parameter;
                if (args.TryGetValue(id, out value))
                    passed[id] = value.ValueType != DriverEntityValueType.String && Definition.Parameters != null
                        && Definition.Parameters.TryGetValue(id, out parameter) && parameter.Type != null
                        && parameter.Type.Type == DriverEntityValueType.String ? new DriverEntityValue(value.ToString()) : value;
            }
            _execute(Id, Owner, passed, null, done);
        }
    }

    // The two extension commands: each finds another command of the same entity through GetCommand and runs it.
    public abstract class ExtensionCommandExecutor : EntityCommandInstance
    {
        private readonly Func<string, EntityCommandInstance> _getCommand;
        private readonly IComponentLogger _logger;

        protected ExtensionCommandExecutor(string id, Func<string, EntityCommandInstance> getCommand, IComponentLogger logger)
            : base(id)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        // Runs the command commandId with args; an unknown command throws UnknownEntityCommandException (a failed result).
        protected void RunCommand(string commandId, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> done)
        {
            EntityCommandInstance command = _getCommand(commandId);
            if (command == null)
                throw new UnknownEntityCommandException(commandId);
            EntityValues.Debug(_logger, "{0}: {1}", Id, commandId);
            command.Execute(args, done);
        }
    }

    // Command "extension:doCommand" - runs another command of the same entity.
    // Arguments: "command" (string, the id of the command to run); all other arguments are passed to that command
    // unchanged, e.g. { command: "selectNOption", option: "Eco" } runs selectNOption(option: "Eco").
    // The result is that command's result.
    public class ExtensionDoCommandExecutor : ExtensionCommandExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, EntityCommandInstance> getCommand, IComponentLogger logger)
            : base("extension:doCommand", getCommand, logger)
        {
        }

        internal override void Run(IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> done)
        {
            DriverEntityValue name;
            if (!args.TryGetValue("command", out name))
                throw new ArgumentException("Missing argument \"command\" of " + Id);
            Dictionary<string, DriverEntityValue> rest = new Dictionary<string, DriverEntityValue>(args);
            rest.Remove("command");
            RunCommand(name.GetValue<string>(), rest, done);
        }
    }

    // Command "extension:setPropertyValue" - sets a property through its setter command.
    // Arguments: "propertyId" (string) and "value"; runs "set" + propertyId with an upper-case first letter
    // (e.g. "isOn" -> "setIsOn") with the single argument "value".
    public class ExtensionSetPropertyValueExecutor : ExtensionCommandExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, EntityCommandInstance> getCommand, IComponentLogger logger)
            : base("extension:setPropertyValue", getCommand, logger)
        {
        }

        internal override void Run(IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> done)
        {
            DriverEntityValue propertyId, value;
            if (!args.TryGetValue("propertyId", out propertyId) || !args.TryGetValue("value", out value))
                throw new ArgumentException("Arguments \"propertyId\" and \"value\" are needed by " + Id);
            RunCommand(EntityIds.SetterCommandId(propertyId.GetValue<string>()),
                new Dictionary<string, DriverEntityValue> { { "value", value } }, done);
        }
    }

    // Passed to DelegateCommandInstance.ExecuteMethod; this stand-in has no type lookup to offer and passes null.
    public sealed class EntityTypeLookup
    {
        private EntityTypeLookup() { }
    }

    public class ManuallyRaisedEventInstance
    {
        public ManuallyRaisedEventInstance(string eventId, DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
        {
            Id = eventId;
            Definition = definition;
            Metadata = metadata;
        }

        public string Id { get; private set; }
        public DriverEntityEventDefinition Definition { get; private set; }
        public DriverEntityEventMetadata Metadata { get; private set; }
    }

    // A property whose value the driver keeps (Value is read when the host asks).
    public class CachedPropertyInstance
    {
        private readonly object _lock = new object();
        private DriverEntityValue? _value;

        public CachedPropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
        {
            Definition = definition;
            Metadata = metadata;
        }

        public DriverEntityPropertyDefinition Definition { get; private set; }
        public DriverEntityPropertyMetadata Metadata { get; private set; }

        public DriverEntityValue? Value
        {
            get { lock (_lock) { return _value; } }
            set { lock (_lock) { _value = value; } }
        }
    }

    // The text of a UI definition file as a string property; no value when the file cannot be read.
    public class UiDefinitionProperty
    {
        private readonly string _path;
        private readonly IComponentLogger _logger;

        public UiDefinitionProperty(string uiDefinitionPath, IComponentLogger logger)
        {
            _path = uiDefinitionPath;
            _logger = logger;
            Definition = new DriverEntityPropertyDefinition(new DriverEntityLocalizedString("UI definition"), null,
                new DriverEntityTypeDefinition(DriverEntityValueType.String), null, null, null, null);
            Metadata = new DriverEntityPropertyMetadata(false, true, false);
        }

        public DriverEntityPropertyDefinition Definition { get; private set; }
        public DriverEntityPropertyMetadata Metadata { get; private set; }

        public DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
        {
            try
            {
                if (System.IO.File.Exists(_path))
                    return new DriverEntityValue(System.IO.File.ReadAllText(_path));
                EntityValues.Debug(_logger, "UI definition {0} not found", _path);
            }
            catch (Exception e)
            {
                EntityValues.Debug(_logger, "UI definition {0} not readable: {1}", _path, e.Message);
            }
            return null;
        }
    }

    // Base of objects shown as object values (their [EntityProperty] members), e.g. items of an array property.
    public class ExtensionObject
    {
    }

    // Conversions between CLR values and DriverEntityValue.
    internal static class EntityValues
    {
        // null -> no value; bool, string, double, integers; enums -> member name; ranges, [EntityDataType] classes and
        // ExtensionObjects -> objects; dictionaries -> object of values; other collections -> arrays.
        public static DriverEntityValue? ToValue(object value)
        {
            if (value == null) return null;
            if (value is DriverEntityValue) return ((DriverEntityValue)value).IsNone ? (DriverEntityValue?)null : (DriverEntityValue)value;
            if (value is bool) return new DriverEntityValue((bool)value);
            if (value is string) return new DriverEntityValue((string)value);
            if (value is double || value is float || value is decimal) return new DriverEntityValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            if (value is Enum) return new DriverEntityValue(value.ToString());
            if (value is IConvertible && value.GetType().IsPrimitive) return new DriverEntityValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            DriverEntityValueRange range = value as DriverEntityValueRange;
            if (range != null)
                return Fields("minimum", new DriverEntityValue(range.Minimum), "maximum", new DriverEntityValue(range.Maximum),
                    "stepSize", new DriverEntityValue(range.StepSize));
            DriverEntityValueRelativeRange relative = value as DriverEntityValueRelativeRange;
            if (relative != null)
                return Fields("stepSize", new DriverEntityValue(relative.StepSize));
            IDictionary dictionary = value as IDictionary;
            if (dictionary != null)
            {
                List<KeyValuePair<string, DriverEntityValue>> entries = new List<KeyValuePair<string, DriverEntityValue>>();
                foreach (DictionaryEntry entry in dictionary)
                    entries.Add(new KeyValuePair<string, DriverEntityValue>(Convert.ToString(entry.Key, CultureInfo.InvariantCulture),
                        ToValue(entry.Value) ?? default(DriverEntityValue)));
                return new DriverEntityValue(entries.ToArray());
            }
            Type type = value.GetType();
            if (value is ExtensionObject || type.IsDefined(typeof(EntityDataTypeAttribute), true))
            {
                List<KeyValuePair<string, DriverEntityValue>> fields = new List<KeyValuePair<string, DriverEntityValue>>();
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    EntityPropertyAttribute attribute = (EntityPropertyAttribute)Attribute.GetCustomAttribute(property, typeof(EntityPropertyAttribute), true);
                    if (attribute != null && property.CanRead)
                        fields.Add(new KeyValuePair<string, DriverEntityValue>(EntityIds.MemberId(attribute.Id, property.Name),
                            ToValue(property.GetValue(value, null)) ?? default(DriverEntityValue)));
                }
                return new DriverEntityValue(fields.ToArray());
            }
            IEnumerable items = value as IEnumerable;
            if (items != null)
            {
                List<DriverEntityValue> array = new List<DriverEntityValue>();
                foreach (object item in items)
                    array.Add(ToValue(item) ?? default(DriverEntityValue));
                return new DriverEntityValue(array.ToArray());
            }
            return new DriverEntityValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        // An argument converted to a parameter type (bool, string, double, long, int, an enum by name, or DriverEntityValue).
        public static object FromValue(DriverEntityValue value, Type type)
        {
            if (type == typeof(DriverEntityValue)) return value;
            type = Nullable.GetUnderlyingType(type) ?? type;
            object raw = value.RawValue;
            if (raw == null) return null;
            if (type == typeof(string)) return value.ToString();
            if (type.IsEnum) return Enum.Parse(type, value.ToString(), true);
            return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }

        public static void Debug(IComponentLogger logger, string format, params object[] args)
        {
            try
            {
                if (logger != null && logger.IsEnabled(Crestron.DeviceDrivers.EntityModel.Logging.LogEntryLevel.Debug))
                    logger.Debug(format, args);
            }
            catch { }
        }

        private static DriverEntityValue Fields(params object[] namesAndValues)
        {
            KeyValuePair<string, DriverEntityValue>[] fields = new KeyValuePair<string, DriverEntityValue>[namesAndValues.Length / 2];
            for (int i = 0; i < fields.Length; i++)
                fields[i] = new KeyValuePair<string, DriverEntityValue>((string)namesAndValues[2 * i], (DriverEntityValue)namesAndValues[2 * i + 1]);
            return new DriverEntityValue(fields);
        }
    }
}
