using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Definitions
{
    /// <summary>Lock state — the bolt itself.</summary>
    [EntityDataType(Id = "lock:State")]
    public enum LockState
    {
        /// <summary>
        /// The numeric values follow declaration order, so inserting or reordering members changes
        /// the value of every later member.
        /// </summary>
        Locked,
        Unlocked,
        Locking,
        Unlocking,
        Jammed
    }

    /// <summary>Error code reported for a lock.</summary>
    [EntityDataType(Id = "lock:ErrorCode")]
    public enum LockErrorCode
    {
        None,
        TimedOut
    }

    /// <summary>State of charge, bucketed rather than a raw figure.</summary>
    [EntityDataType(Id = "batteryInformation:BatteryState")]
    public enum BatteryInformationBatteryState
    {
        /// <summary>
        /// The battery level is reported as one of these buckets rather than as a number.
        /// </summary>
        Unknown,
        Good,
        Low,
        Critical
    }

    /// <summary>One entry in the lock log.</summary>
    [EntityDataType(Id = "lock:Event")]
    public class LockEvent
    {
        /// <summary>
        /// The properties have private setters and are set only here, so an event cannot change
        /// after it is built. Neither argument is checked for null.
        /// </summary>
        public LockEvent(LockEventType eventType, string associatedUserId)
        {
            EventType = eventType;
            AssociatedUserId = associatedUserId;
        }

        /// <summary>What happened, and which way it was initiated.</summary>
        [EntityProperty] public LockEventType EventType { get; private set; }

        /// <summary>Who or what it was recorded against.</summary>
        [EntityProperty] public string AssociatedUserId { get; private set; }
    }

    /// <summary>Kind of lock event.</summary>
    [EntityDataType(Id = "lock:EventType")]
    public enum LockEventType
    {
        /// <summary>
        /// Each Locked and Unlocked variant names how the action was started. The plain Locked and
        /// Unlocked carry no source. Only locking has an auto-relock case.
        /// </summary>
        Locked,
        LockedManually,
        LockedFromKeypad,
        LockedRemotely,
        LockedBySchedule,
        LockedByAutoRelock,
        Unlocked,
        UnlockedManually,
        UnlockedFromKeypad,
        UnlockedRemotely,
        UnlockedBySchedule
    }

    /// <summary>Errors a cover or door can report.</summary>
    [EntityDataType(Id = "entry:Error")]
    public enum EntryError
    {
        Jammed,
        ObjectInPath,
        ManuallyStopped,
        Unknown
    }

    /// <summary>Physical state of a cover/garage door.</summary>
    [EntityDataType(Id = "entry:State")]
    public enum EntryState
    {
        /// <summary>
        /// Moving is a separate member from Opening and Closing.
        /// </summary>
        Closed,
        Open,
        PartiallyOpen,
        Opening,
        Closing,
        Moving
    }

    /// <summary>The category a managed device is filed under in the host.</summary>
    [EntityDataType(Id = "platform:DeviceUxCategory")]
    public enum DeviceUxCategory
    {
        Other,
        Light,
        Shade,
        Lock,
        GarageDoor,
        Hvac,
        Fan,
        Outlet,
        Sensor,
        Vacuum
    }

    /// <summary>The platform:ManagedDevice data type.</summary>
    [EntityDataType(Id = "platform:ManagedDevice")]
    public class PlatformManagedDevice
    {
        /// <summary>
        /// All five values are taken as given. Null or empty strings are not checked.
        /// </summary>
        public PlatformManagedDevice(DeviceUxCategory uxCategory, string name,
                                     string manufacturer, string model, string serialNumber)
        {
            UxCategory = uxCategory;
            Name = name;
            Manufacturer = manufacturer;
            Model = model;
            SerialNumber = serialNumber;
        }

        /// <summary>Which category the device is filed under.</summary>
        [EntityProperty] public DeviceUxCategory UxCategory { get; private set; }

        /// <summary>Friendly name.</summary>
        [EntityProperty] public string Name { get; private set; }

        /// <summary>Manufacturer.</summary>
        [EntityProperty] public string Manufacturer { get; private set; }

        /// <summary>Model.</summary>
        [EntityProperty] public string Model { get; private set; }

        /// <summary>Serial number.</summary>
        [EntityProperty] public string SerialNumber { get; private set; }
    }
}
