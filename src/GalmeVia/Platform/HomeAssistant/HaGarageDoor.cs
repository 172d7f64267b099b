using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Definitions;
using Newtonsoft.Json.Linq;

namespace GalmeVia.Platform.HomeAssistant
{
    /// <summary>
    /// A garage door or a gate (Home Assistant cover with device_class garage or gate): an entry with open, close and toggle
    /// commands and a state (Closed, Opening, Open, Closing, partly open). The two kinds share this class: the driver
    /// model name and the saved kind follow the entity.
    /// </summary>
    public class HaGarageDoor : HaDevice
    {
        public const string Domain = "cover";

        private readonly EntryMembers _members;
        private readonly bool _isGate;

        public HaGarageDoor(string controllerId, string entityId, HaEntityState initialState, System.Func<string, JObject, bool> call)
            : base(controllerId, entityId, initialState, call)
        {
            // Fixed from the first state: without one, or with any other class, the entity is
            // treated as a garage door, and later states do not change it.
            _isGate = initialState != null && initialState.DeviceClass == "gate";

            // Before the first real state, no state.
            _members = new EntryMembers(this, StateOf(initialState));
            // Registers the nested object's attributes so its state and commands are exposed under
            // the entry ids.
            RegisterObjectWithAttributes(_members);
        }

        /// <summary>
        /// Does this device_class belong on an entry?
        /// </summary>
        public static bool IsEntryClass(string deviceClass)
        {
            return deviceClass == "garage" || deviceClass == "gate";
        }

        public override Definitions.DeviceUxCategory Category
        {
            get { return Definitions.DeviceUxCategory.GarageDoor; }
        }

        public override string Model
        {
            get { return _isGate ? "Gate" : "Garage Door"; }
        }

        public override string SavedKind
        {
            get { return _isGate ? "Gate" : "Garage"; }
        }

        protected override void UpdateState(HaEntityState state, bool fromHa)
        {
            SetState(StateOf(state));
        }

        protected override void ShowNoState()
        {
            SetState(null);
        }

        private void SetState(Definitions.EntryState? state)
        {
            // Notifies only on a real change; a null stays null without a notification.
            if (_members.State == state)
                return;

            _members.State = state;
            NotifyPropertyChanged("entry:state", CreateValueForObject(state));
        }

        private static Definitions.EntryState? StateOf(HaEntityState state)
        {
            // A null state or an unknown state string maps to no state.
            switch (state == null ? null : state.State)
            {
                case "closed":
                    return Definitions.EntryState.Closed;
                case "open":
                {
                    // An open cover with a position part way between 0 and 100 is partly open.
                    int? position = state.CurrentPosition;
                    // Position 0 or 100, or none reported, counts as fully open; for example 40
                    // reads as partly open.
                    return position.HasValue && position.Value > 0 && position.Value < 100
                        ? Definitions.EntryState.PartiallyOpen
                        : Definitions.EntryState.Open;
                }
                case "opening":
                    return Definitions.EntryState.Opening;
                case "closing":
                    return Definitions.EntryState.Closing;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The entry state and its commands, under the names every other entry reports.
        /// </summary>
        private sealed class EntryMembers
        {
            private readonly HaGarageDoor _owner;

            public EntryMembers(HaGarageDoor owner, Definitions.EntryState? state)
            {
                _owner = owner;
                State = state;
            }

            [EntityProperty(Id = "entry:state", FriendlyName = "State")]
            public Definitions.EntryState? State { get; internal set; }

            // Optional and driver-furnished, so this proxy reports none.
            [EntityProperty(Id = "entry:error", FriendlyName = "Error")]
            public Definitions.EntryError? Error { get; internal set; }

            [EntityCommand(Id = "entry:open", FriendlyName = "Open"), EntityCommandMetadata(Programmable = true)]
            public void Open()
            {
                Send("open_cover");
            }

            [EntityCommand(Id = "entry:close", FriendlyName = "Close"), EntityCommandMetadata(Programmable = true)]
            public void Close()
            {
                Send("close_cover");
            }

            [EntityCommand(Id = "entry:toggle", FriendlyName = "Toggle"), EntityCommandMetadata(Programmable = true)]
            public void Toggle()
            {
                Send("toggle");
            }

            private void Send(string service)
            {
                Log.Debug("CH -> " + _owner.EntityId + ": " + service);
                // The service is sent with no data; the result of the call is not checked here.
                _owner.CallService(service, null);
            }
        }
    }
}
