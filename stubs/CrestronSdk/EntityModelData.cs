// Stand-in for the host SDK: the entity data types (Crestron.DeviceDrivers.EntityModel.Data) - values, definitions, events, results.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType
    {
        Boolean,
        Number,
        String,
        Dictionary,
        Array,
        Object
    }

    // One value: bool, string, double, long, an array of values or an object (ordered name -> value pairs).
    // default(DriverEntityValue) holds nothing ("no value").
    public struct DriverEntityValue
    {
        private readonly object _value;
        private readonly DriverEntityValueType _type;

        public DriverEntityValue(bool value) { _value = value; _type = DriverEntityValueType.Boolean; }
        public DriverEntityValue(string value) { _value = value; _type = DriverEntityValueType.String; }
        public DriverEntityValue(double value) { _value = value; _type = DriverEntityValueType.Number; }
        public DriverEntityValue(long value) { _value = value; _type = DriverEntityValueType.Number; }
        public DriverEntityValue(DriverEntityValue[] items) { _value = items; _type = DriverEntityValueType.Array; }
        public DriverEntityValue(KeyValuePair<string, DriverEntityValue>[] fields) { _value = fields; _type = DriverEntityValueType.Object; }

        public DriverEntityValueType ValueType { get { return _type; } }

        internal object RawValue { get { return _value; } }

        internal bool IsNone { get { return _value == null; } }

        // Only the type held: bool, string, double, long, DriverEntityValue[] or KeyValuePair<string, DriverEntityValue>[].
        public T GetValue<T>()
        {
            if (_value is T)
                return (T)_value;
            throw new InvalidCastException("The value is " + (_value == null ? "empty" : _value.GetType().Name) + ", not " + typeof(T).Name);
        }

        public override string ToString()
        {
            if (_value == null) return "";
            if (_value is string) return (string)_value;
            if (_value is bool) return (bool)_value ? "true" : "false";
            if (_value is double) return ((double)_value).ToString(CultureInfo.InvariantCulture);
            if (_value is long) return ((long)_value).ToString(CultureInfo.InvariantCulture);
            return ToJson().ToString(Formatting.None);
        }

        private JToken ToJson()
        {
            DriverEntityValue[] items = _value as DriverEntityValue[];
            if (items != null)
            {
                JArray array = new JArray();
                foreach (DriverEntityValue item in items) array.Add(item.ToJson());
                return array;
            }
            KeyValuePair<string, DriverEntityValue>[] fields = _value as KeyValuePair<string, DriverEntityValue>[];
            if (fields != null)
            {
                JObject obj = new JObject();
                foreach (KeyValuePair<string, DriverEntityValue> field in fields) obj[field.Key] = field.Value.ToJson();
                return obj;
            }
            return _value == null ? JValue.CreateNull() : new JValue(_value);
        }
    }

    public class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, string textId = null)
        {
            Text = text;
            TextId = textId;
        }

        public string Text { get; private set; }
        public string TextId { get; private set; }

        public override string ToString() { return Text; }
    }

    public class DriverEntityValueRange
    {
        public DriverEntityValueRange(double minimum, double maximum, double stepSize)
        {
            Minimum = minimum;
            Maximum = maximum;
            StepSize = stepSize;
        }

        public double Minimum { get; private set; }
        public double Maximum { get; private set; }
        public double StepSize { get; private set; }
    }

    public class DriverEntityValueRelativeRange
    {
        public DriverEntityValueRelativeRange(double stepSize)
        {
            StepSize = stepSize;
        }

        public double StepSize { get; private set; }
    }

    public class DriverEntityAvailableValue
    {
        public DriverEntityAvailableValue(string id, DriverEntityLocalizedString label, bool isDefault = false)
        {
            Id = id;
            Label = label;
            IsDefault = isDefault;
        }

        public string Id { get; private set; }
        public DriverEntityLocalizedString Label { get; private set; }
        public bool IsDefault { get; private set; }
    }

    public class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType itemType = default(DriverEntityValueType),
            string itemTypeRef = null, DriverEntityValueRange range = null, DriverEntityValueRelativeRange relativeRange = null,
            IList<DriverEntityAvailableValue> availableValues = null)
        {
            Type = type;
            ItemType = itemType;
            ItemTypeRef = itemTypeRef;
            Range = range;
            RelativeRange = relativeRange;
            AvailableValues = availableValues;
        }

        public DriverEntityValueType Type { get; private set; }
        public DriverEntityValueType ItemType { get; private set; }
        public string ItemTypeRef { get; private set; }
        public DriverEntityValueRange Range { get; private set; }
        public DriverEntityValueRelativeRange RelativeRange { get; private set; }
        public IList<DriverEntityAvailableValue> AvailableValues { get; private set; }
    }

    public class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString name, DriverEntityLocalizedString description, DriverEntityTypeDefinition type)
        {
            Name = name;
            Description = description;
            Type = type;
        }

        public DriverEntityLocalizedString Name { get; private set; }
        public DriverEntityLocalizedString Description { get; private set; }
        public DriverEntityTypeDefinition Type { get; private set; }
    }

    public class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters, DriverEntityTypeDefinition resultType,
            DriverEntityLocalizedString description, DriverEntityLocalizedString name)
        {
            Parameters = parameters;
            ResultType = resultType;
            Description = description;
            Name = name;
        }

        public IDictionary<string, DriverEntityParameterDefinition> Parameters { get; private set; }
        public DriverEntityTypeDefinition ResultType { get; private set; }
        public DriverEntityLocalizedString Description { get; private set; }
        public DriverEntityLocalizedString Name { get; private set; }
    }

    public class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool programmable, bool hidden)
        {
            Programmable = programmable;
            Hidden = hidden;
        }

        public bool Programmable { get; private set; }
        public bool Hidden { get; private set; }
    }

    public class DriverEntityPropertyDefinition
    {
        public DriverEntityPropertyDefinition(DriverEntityLocalizedString name, DriverEntityLocalizedString description, DriverEntityTypeDefinition type,
            string units, string rangeProperty, string relativeRangeProperty, string availableValuesProperty)
        {
            Name = name;
            Description = description;
            Type = type;
            Units = units;
            RangeProperty = rangeProperty;
            RelativeRangeProperty = relativeRangeProperty;
            AvailableValuesProperty = availableValuesProperty;
        }

        public DriverEntityLocalizedString Name { get; private set; }
        public DriverEntityLocalizedString Description { get; private set; }
        public DriverEntityTypeDefinition Type { get; private set; }
        public string Units { get; private set; }
        public string RangeProperty { get; private set; }
        public string RelativeRangeProperty { get; private set; }
        public string AvailableValuesProperty { get; private set; }
    }

    public class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool extensionUiProperty, bool readOnly, bool hidden)
        {
            ExtensionUiProperty = extensionUiProperty;
            ReadOnly = readOnly;
            Hidden = hidden;
        }

        public bool ExtensionUiProperty { get; private set; }
        public bool ReadOnly { get; private set; }
        public bool Hidden { get; private set; }
    }

    public class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> properties, DriverEntityLocalizedString name)
        {
            Properties = properties;
            Name = name;
        }

        public IDictionary<string, DriverEntityPropertyDefinition> Properties { get; private set; }
        public DriverEntityLocalizedString Name { get; private set; }
    }

    public class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool programmable, DriverEntityLocalizedString description)
        {
            Programmable = programmable;
            Description = description;
        }

        public bool Programmable { get; private set; }
        public DriverEntityLocalizedString Description { get; private set; }
    }

    public class DriverEntityEvent
    {
        public DriverEntityEvent(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }

    public class DriverEntityCommandResult
    {
        public DriverEntityCommandResult(bool failed) : this(failed, null) { }

        public DriverEntityCommandResult(bool failed, DriverEntityValue? value)
        {
            Failed = failed;
            Value = value;
        }

        public bool Failed { get; private set; }
        public DriverEntityValue? Value { get; private set; }
        public string ErrorMessage { get; private set; }

        internal static DriverEntityCommandResult Fail(string errorMessage)
        {
            return new DriverEntityCommandResult(true) { ErrorMessage = errorMessage };
        }
    }

    // A controller's property values (property id -> value; null = no value).
    public class DriverEntityState
    {
        public DriverEntityState(IDictionary<string, DriverEntityValue?> values)
        {
            Values = values;
        }

        public IDictionary<string, DriverEntityValue?> Values { get; private set; }
    }
}
