// Stand-in for the host SDK: driver entry point, creation arguments, loggers (Crestron.DeviceDrivers.SDK), the entity attributes, the command exception and the id helper.
using System;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace Crestron.DeviceDrivers.SDK
{
    // Implemented by the host.
    public interface IComponentLogger
    {
        bool IsEnabled(LogEntryLevel level);
        void Debug(string format, params object[] args);
    }

    // Implemented by the host.
    public interface IDriverLogger
    {
        IComponentLogger GetComponentLogger(string prefix, string name);
    }

    // The host makes an instance of the driver's subclass (public parameterless constructor) and asks it for its controller.
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverId, string driverDataDirectoryPath, IDriverLogger logger)
        {
            DriverId = driverId;
            DriverDataDirectoryPath = driverDataDirectoryPath;
            Logger = logger;
        }

        public string DriverId { get; private set; }
        public string DriverDataDirectoryPath { get; private set; }
        public IDriverLogger Logger { get; private set; }
    }

    public class DriverImplementationResources
    {
        private DriverImplementationResources(IDriverLogger logger, Assembly driverAssembly)
        {
            Logger = logger;
            DriverAssembly = driverAssembly;
        }

        public IDriverLogger Logger { get; private set; }

        // The assembly whose manifest resource "DriverDefinition.json" is the driver definition.
        public Assembly DriverAssembly { get; private set; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType)
        {
            return new DriverImplementationResources(args.Logger, driverType.Assembly);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    // Without Id the property id is the property name with a lower-case first letter.
    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
        public string FriendlyName { get; set; }
        public string RangeProperty { get; set; }
        public string RelativeRangeProperty { get; set; }
        public string Units { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    // Without Id the command id is the method name with a lower-case first letter; parameter ids are the parameter names.
    [AttributeUsage(AttributeTargets.Method)]
    public class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }

    // Marks an enum (value = member name) or a class (value = object of its [EntityProperty] members).
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
    public class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class EntityParameterAttribute : Attribute
    {
        public double RangeMinimum { get; set; }
        public double RangeMaximum { get; set; }
        public double RangeStepSize { get; set; }
        public string RangeProperty { get; set; }
        public string RelativeRangeProperty { get; set; }
        public string Units { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Exceptions
{
    // Thrown by the extension executors when the command they are asked to run does not exist.
    public class UnknownEntityCommandException : Exception
    {
        public UnknownEntityCommandException(string commandId)
            : base("Unknown command \"" + commandId + "\"")
        {
            CommandId = commandId;
        }

        public string CommandId { get; private set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.Helpers
{
    // The id rules of reflected members and of property setters.
    public static class EntityIds
    {
        // The given id, else the member name with a lower-case first letter ("IsOn" -> "isOn").
        public static string MemberId(string givenId, string memberName)
        {
            if (!string.IsNullOrEmpty(givenId)) return givenId;
            return char.ToLowerInvariant(memberName[0]) + memberName.Substring(1);
        }

        // "set" + the property id with an upper-case first letter ("isOn" -> "setIsOn").
        public static string SetterCommandId(string propertyId)
        {
            return "set" + char.ToUpperInvariant(propertyId[0]) + propertyId.Substring(1);
        }
    }
}
