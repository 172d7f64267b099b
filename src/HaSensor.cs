using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Linq;

// Read-only Home Assistant entities that a touch panel can read but not control. They all share one device type
// but not one type of data: a sensor carries a value, a door sensor carries an open or closed state, a tracker
// or a person carries where someone is, and the remaining domains carry text, a timestamp, a calendar, an event
// or the weather. Each device class is declared once as an entry in a table.
//
// There is no commands block and no call back to HA, so `call` is passed on to the base and not used here.
public class HaSensor : HaMemberDevice, IHasCapabilities
{
    public const string Domain = "sensor";
    public const string BinaryDomain = "binary_sensor";
    public const string TrackerDomain = "device_tracker";
    public const string PersonDomain = "person";
    public const string WeatherDomain = "weather";
    public const string TextDomain = "text";
    public const string InputTextDomain = "input_text";
    public const string InputDateTimeDomain = "input_datetime";
    public const string DateTimeDomain = "datetime";
    public const string TimeDomain = "time";
    public const string DateDomain = "date";
    public const string AirQualityDomain = "air_quality";
    public const string CalendarDomain = "calendar";
    public const string EventDomain = "event";

    public const string UiDefinitionFile = "Sensor.xml";

    // A sensor whose class and unit have a scale reads its value along a gauge beside its text.
    public const string GaugeUiFile = "SensorGauge.xml";

    // A weather entity is a condition and four readings.
    public const string WeatherUiFile = "Weather.xml";

    public const string OnEvent = "becameOn";
    public const string OffEvent = "becameOff";

    // An event entity can carry several kinds of event, and what a button reads is one of them. Any event is for
    // the device that listens to whatever happened; the ones named after the entity's event types are for the
    // rooms that only care about one of them.
    public const string AnyEvent = "anyEvent";

    private const int UpdateIntervalMs = 2000;
    private const string FallbackName = "Sensor";
    private const string NoClass = "none";

    // Longer text is cut so it stays on one line of the tile.
    private const int MaxTextLength = 40;

    // What HA is showing, per device class. A sensor's device class is what gives it a name and an icon.
    private static readonly Dictionary<string, Kind> SensorKinds = new Dictionary<string, Kind>();
    private static readonly Dictionary<string, Kind> BinaryKinds = new Dictionary<string, Kind>();

    // The kinds that are not one HA device class. A tracker's or a person's states are the places themselves
    // (home, not_home, a zone), so the tile says whether someone is in and fires an event on arrival and departure.
    private static readonly Kind PresenceKind = new Kind
    {
        Name = "Presence", OnText = "Home", OffText = "Away",
        OnEventName = "Arrived", OffEventName = "Left",
        OnIcon = "icArriveHome", OffIcon = "icLeaveHome", Icon = "icLeaveHome",
    };
    private static readonly Kind WeatherKind = new Kind { Name = "Weather", Icon = "icSun" };
    private static readonly Kind TextKind = new Kind { Name = "Text", Icon = "icInfo" };
    private static readonly Kind DateTimeKind = new Kind { Name = "Date and time", Icon = "icCalendar" };
    private static readonly Kind AirQualityKind = new Kind { Name = "Air quality", Icon = "icClimateRegular" };
    private static readonly Kind CalendarKind = new Kind
    {
        Name = "Calendar", OnEventName = "Event started", OffEventName = "Event ended",
        OnIcon = "icCalendarCheck", OffIcon = "icCalendar", Icon = "icCalendar",
    };

    // The event entities with a device class of their own. Any other class is a plain event.
    private static readonly Dictionary<string, Kind> EventKinds = new Dictionary<string, Kind>
    {
        { "doorbell", new Kind { Name = "Doorbell", Icon = "icIntercom" } },
        { "button", new Kind { Name = "Button", Icon = "icRemoteRegular" } },
        { "motion", new Kind { Name = "Motion", Icon = "icAvatar" } },
    };
    private static readonly Kind EventKind = new Kind { Name = "Event", Icon = "icInfo" };

    // Which attribute goes on which weather line: the line, the attribute, then the attribute holding its unit;
    // humidity has none and is shown in %. A line whose attribute is missing is hidden, so a provider that lacks
    // pressure still shows the other three.
    private static readonly string[][] WeatherLines =
    {
        new[] { "weatherTemperature", "temperature", "temperature_unit" },
        new[] { "weatherHumidity", "humidity", null },
        new[] { "weatherWind", "wind_speed", "wind_speed_unit" },
        new[] { "weatherPressure", "pressure", "pressure_unit" },
    };

    static HaSensor()
    {
        AddSensor("temperature", "Temperature", "icClimateRegular");
        AddSensor("humidity", "Humidity", "icHumidifying");
        AddSensor("moisture", "Moisture", "icHumidifying");

        AddSensor("power", "Power", "icPowerRegular");
        AddSensor("energy", "Energy", "icPowerRegular");
        AddSensor("battery", "Battery", "icGenericDeviceOn");
        AddSensor("illuminance", "Light level", "icSun");

        AddSensor("carbon_dioxide", "CO2", "icClimateRegular");
        AddSensor("carbon_monoxide", "Carbon monoxide", "icAlertRegular");
        AddSensor("pm1", "PM1", "icClimateRegular");
        AddSensor("pm25", "PM2.5", "icClimateRegular");
        AddSensor("pm10", "PM10", "icClimateRegular");
        AddSensor("aqi", "Air quality", "icClimateRegular");
        AddSensor("volatile_organic_compounds", "VOC", "icClimateRegular");
        AddSensor("volatile_organic_compounds_parts", "VOC", "icClimateRegular");
        AddSensor("atmospheric_pressure", "Pressure", "icClimateRegular");
        AddSensor("pressure", "Pressure", "icClimateRegular");
        AddSensor("sound_pressure", "Noise", "icAudioOn");
        AddSensor("ozone", "Ozone", "icClimateRegular");
        AddSensor("nitrogen_dioxide", "NO2", "icClimateRegular");
        AddSensor("nitrogen_monoxide", "NO", "icClimateRegular");
        AddSensor("nitrous_oxide", "N2O", "icClimateRegular");
        AddSensor("sulphur_dioxide", "SO2", "icClimateRegular");

        AddSensor("voltage", "Voltage", "icPowerRegular");
        AddSensor("current", "Current", "icPowerRegular");
        AddSensor("apparent_power", "Apparent power", "icPowerRegular");
        AddSensor("reactive_power", "Reactive power", "icPowerRegular");
        AddSensor("power_factor", "Power factor", "icPowerRegular");
        AddSensor("frequency", "Frequency", "icPowerRegular");
        AddSensor("energy_storage", "Stored energy", "icPowerRegular");

        AddSensor("gas", "Gas", "icFireOn");
        AddSensor("water", "Water", "icHumidifying");
        AddSensor("precipitation", "Rain", "icHumidifying");
        AddSensor("precipitation_intensity", "Rain rate", "icHumidifying");
        AddSensor("wind_speed", "Wind speed", "icFanOn");
        AddSensor("wind_direction", "Wind direction", "icFanOn");
        AddSensor("signal_strength", "Signal", "icWifiRegular");

        AddSensor("timestamp", "Time", "icTimeRegular");
        AddSensor("date", "Date", "icCalendar");
        AddSensor("duration", "Duration", "icTimer");

        AddBinary("door", "Door", "Open", "Closed", "Opened", "Closed", "icDoorOpen", "icDoorClosed");
        AddBinary("window", "Window", "Open", "Closed", "Opened", "Closed", "icDoorOpen", "icDoorClosed");
        AddBinary("opening", "Opening", "Open", "Closed", "Opened", "Closed", "icDoorOpen", "icDoorClosed");
        AddBinary("garage_door", "Garage door", "Open", "Closed", "Opened", "Closed", "icGarageOpen", "icGarageClosed");
        AddBinary("motion", "Motion", "Detected", "Clear", "Detected", "Cleared", "icAvatar", "icGenericDeviceOff");
        AddBinary("occupancy", "Occupancy", "Detected", "Clear", "Detected", "Cleared", "icAvatar", "icGenericDeviceOff");
        AddBinary("presence", "Presence", "Home", "Away", "Arrived", "Left", "icArriveHome", "icLeaveHome");
        AddBinary("moisture", "Leak", "Wet", "Dry", "Wet", "Dry", "icAlertRegular", "icGenericDeviceOff");
        AddBinary("smoke", "Smoke", "Detected", "Clear", "Detected", "Cleared", "icFireOn", "icFireOff");
        AddBinary("gas", "Gas", "Detected", "Clear", "Detected", "Cleared", "icAlertRegular", "icAlertDisabled");
        AddBinary("carbon_monoxide", "Carbon monoxide", "Detected", "Clear", "Detected", "Cleared", "icAlertRegular", "icAlertDisabled");
        AddBinary("battery", "Battery", "Low", "Normal", "Battery low", "Battery normal", "icBatteryLow", "icGenericDeviceOn");
        AddBinary("battery_charging", "Charging", "Charging", "Not charging", "Charging", "Not charging", "icPowerRegular", "icGenericDeviceOff");
        AddBinary("cold", "Cold", "Cold", "Normal", "Cold", "Normal", "icCoolingRegular", "icGenericDeviceOff");
        AddBinary("heat", "Heat", "Hot", "Normal", "Hot", "Normal", "icFireOn", "icGenericDeviceOff");
        AddBinary("connectivity", "Connectivity", "Connected", "Disconnected", "Connected", "Disconnected", "icWifiRegular", "icWifiDisabled");
        AddBinary("light", "Light", "Light detected", "No light", "Light detected", "Light cleared", "icSun", "icGenericDeviceOff");
        AddBinary("lock", "Lock", "Unlocked", "Locked", "Unlocked", "Locked", "icLocksOff", "icLocksOn");
        AddBinary("moving", "Moving", "Moving", "Not moving", "Started moving", "Stopped moving", "icAlertRegular", "icGenericDeviceOff");
        AddBinary("plug", "Plug", "Plugged in", "Unplugged", "Plugged in", "Unplugged", "icPowerRegular", "icGenericDeviceOff");
        AddBinary("power", "Power", "On", "Off", "Power on", "Power off", "icPowerRegular", "icGenericDeviceOff");
        AddBinary("problem", "Problem", "Problem", "OK", "Problem", "OK", "icWarning", "icGenericDeviceOn");
        AddBinary("running", "Running", "Running", "Not running", "Started", "Stopped", "icGenericDeviceOn", "icGenericDeviceOff");
        AddBinary("safety", "Safety", "Unsafe", "Safe", "Unsafe", "Safe", "icWarning", "icGenericDeviceOn");
        AddBinary("sound", "Sound", "Detected", "Clear", "Detected", "Cleared", "icAudioOn", "icAudioOff");
        AddBinary("tamper", "Tamper", "Tampered", "Clear", "Tampered", "Cleared", "icWarning", "icGenericDeviceOn");
        AddBinary("update", "Update", "Update available", "Up-to-date", "Update available", "Up-to-date", "icInfo", "icGenericDeviceOn");
        AddBinary("vibration", "Vibration", "Detected", "Clear", "Detected", "Cleared", "icAlertRegular", "icGenericDeviceOff");
    }

    private static void AddSensor(string deviceClass, string name, string icon)
    {
        SensorKinds[deviceClass] = new Kind { Name = name, Icon = icon };
    }

    private static void AddBinary(string deviceClass, string name, string onText, string offText, string onEvent, string offEvent, string onIcon, string offIcon)
    {
        BinaryKinds[deviceClass] = new Kind
        {
            Name = name, OnText = onText, OffText = offText, OnEventName = onEvent, OffEventName = offEvent,
            OnIcon = onIcon, OffIcon = offIcon, Icon = offIcon,
        };
    }

    // What sort of entity this is, from its domain.
    private enum Flavour
    {
        Value,     // a sensor with a number
        Binary,    // a door, a leak, a battery
        Presence,  // a tracker or a person
        Weather,
        Text,
        DateTime,
        AirQuality,
        Calendar,
        Event,     // the last thing HA heard, from a doorbell or a remote
    }

    // The words, events and icons of one kind of entity.
    private sealed class Kind
    {
        public string Name;
        public string Icon;
        public string OnText;
        public string OffText;
        public string OnEventName;
        public string OffEventName;
        public string OnIcon;
        public string OffIcon;
    }

    private readonly Flavour _flavour;
    private readonly Kind _kind;

    // Sensor readings reach the panel at most once per interval.
    private readonly ThrottledAction _update;

    // What the state update last said. Read on the worker, written on whichever thread the driver uses, so they
    // are under the same lock as the rest.
    private string _latestIcon;
    private double? _latestValue;
    private JObject _latestAttributes;

    // Whether someone was in, as HA last reported it. Starts unknown, so the first reading of a restart is not
    // heard as an event.
    private bool? _lastHome;

    // The last event an event entity reported, and one event id per event type, made when the driver starts.
    private readonly object _lock = new object();
    private string _latestStatus = "";
    private bool _eventSeen;
    private string _lastEventStamp;
    private readonly Dictionary<string, string> _eventIds = new Dictionary<string, string>();

    // The gauge, on a sensor whose class and unit have a scale, and the weather lines, on a weather entity:
    // properties added to the device at runtime. The scale is fixed when the driver starts.
    private readonly RuntimeUi _ui;
    private readonly double[] _scale;

    // What an entity's capabilities are, kept so a change to one of them that reaches a running entity can be
    // reported. The unit is baked into the gauge when the driver starts, so an entity whose unit is changed in
    // Home Assistant afterwards, °C to °F, says so rather than leaving the gauge read in the wrong unit with
    // nothing to say why. Seeded from the read at construction, so the first state an entity reports afterwards
    // is not heard as a change.
    private readonly CapabilityTracker _capabilities;

    public HaSensor(string controllerId, string entityId, HaEntityState initialState, Func<string, JObject, bool> call, string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        _flavour = FlavourOf(entityId);
        // An entity of a class no table knows, or with no class, still gets a kind, so _kind is
        // never null after this line.
        _kind = KindOf(_flavour, DeviceClass) ?? FallbackKind(DeviceClass);
        _update = new ThrottledAction(UpdateIntervalMs, PushLatest);
        // What the tile reads out beside the status: the kind of entity it is.
        KindLabel = _kind.Name;

        Status = StatusOf(initialState);
        TileIcon = IconOf(initialState);
        // Seeded from the first state, so the first state HA reports afterwards is compared with
        // what the driver started with and not heard as a change.
        _capabilities = new CapabilityTracker(CapabilitiesOf(initialState));

        // The scale is fixed from the unit HA reported at construction; a later unit change is
        // logged and does not move it.
        _scale = ScaleFor(_flavour, DeviceClass, UnitOf(initialState));
        if (_scale != null || _flavour == Flavour.Weather)
        {
            _ui = new RuntimeUi(entityId, (id, p) => AddProperty(this, id, p), (id, c) => AddCommand(this, id, c), (id, v) => NotifyPropertyChanged(id, v));
            if (_scale != null)
            {
                // A reading missing or not a number at start puts the gauge at the bottom of its
                // scale; a reading outside it is pinned to the nearer end.
                _ui.AddNumber("gaugeValue", _scale[0], _scale[1], 0.1, Clamp(ValueOf(initialState) ?? _scale[0]));
            }
            else
            {
                // Every weather line starts empty and hidden, and PushWeather shows only the lines
                // whose attribute is there.
                foreach (var line in WeatherLines) { _ui.AddText(line[0], ""); _ui.AddBool(line[0] + "Visible", false); }
                PushWeather(initialState?.Attributes);
            }

            // Set only once every property is added, so no property change goes out for a UI that
            // is still being built.
            _ui.Registered = true;
        }

        // Binary sensors, presence and calendars fire an event on each edge; text, dates, weather
        // and readings fire none.
        if (_flavour == Flavour.Binary || _flavour == Flavour.Presence || _flavour == Flavour.Calendar)
        {
            DeclareEvent(OnEvent, _kind.OnEventName);
            DeclareEvent(OffEvent, _kind.OffEventName);
        }
        else if (_flavour == Flavour.Event)
        {
            DeclareEvent(AnyEvent, "Any event");
            foreach (string type in HaAttributes.ListOf(initialState?.Attributes, "event_types"))
            {
                // The id is keyed by the type as HA sends it, so the lookup when an event arrives
                // uses the raw event_type rather than the cut-down id.
                string id = "event_" + EventIdPart(type);
                // A type made of nothing at all gives a bare "event_" and is dropped, and of two
                // types giving the same id the first one listed keeps it; the second raises only
                // the any event.
                if (id == "event_" || _eventIds.ContainsValue(id)) continue;
                _eventIds[type] = id;
                DeclareEvent(id, HaAttributes.Label(type));
            }
        }
    }

    // An event type, cut down to the letters and digits an event id is made of, which keep only the unaccented
    // letters. A type whose id is already taken by another is skipped.
    private static string EventIdPart(string type)
    {
        var sb = new StringBuilder();
        foreach (char c in type.ToLowerInvariant())
        {
            // Anything outside the letters and digits below 128 becomes an underscore, so "Long
            // Press" gives "long_press", and types that differ only in case or punctuation give
            // the same id.
            sb.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '_');
        }

        return sb.ToString();
    }

    public static bool IsSensorDomain(string domain)
    {
        switch (domain)
        {
            case Domain:
            case BinaryDomain:
            case TrackerDomain:
            case PersonDomain:
            case WeatherDomain:
            case TextDomain:
            case InputTextDomain:
            case InputDateTimeDomain:
            case DateTimeDomain:
            case TimeDomain:
            case DateDomain:
            case AirQualityDomain:
            case CalendarDomain:
            case EventDomain:
                return true;
            default:
                return false;
        }
    }

    // The page an entity is shown on: the weather page, the gauge where its class and unit have a scale, or the
    // plain sensor page.
    public static string UiFileFor(HaEntityState state)
    {
        Flavour flavour = FlavourOf(state.EntityId);
        if (flavour == Flavour.Weather) return WeatherUiFile;
        return ScaleFor(flavour, state.DeviceClass, UnitOf(state)) == null ? UiDefinitionFile : GaugeUiFile;
    }

    private static double[] ScaleFor(Flavour flavour, string deviceClass, string unit)
    {
        // An air_quality entity has no device class, so it is given the PM2.5 scale of 0 to 150.
        if (flavour == Flavour.AirQuality) return ScaleOf("pm25", unit);
        if (flavour != Flavour.Value) return null;
        return ScaleOf(deviceClass, unit);
    }

    private static Flavour FlavourOf(string entityId)
    {
        // The domain is everything before the first dot; an id with no dot has IndexOf of -1 and
        // Substring throws.
        switch (entityId.Substring(0, entityId.IndexOf('.')))
        {
            case BinaryDomain:
                return Flavour.Binary;
            case TrackerDomain:
            case PersonDomain:
                return Flavour.Presence;
            case WeatherDomain:
                return Flavour.Weather;
            case TextDomain:
            case InputTextDomain:
                return Flavour.Text;
            case InputDateTimeDomain:
            case TimeDomain:
            case DateDomain:
            case DateTimeDomain:
                return Flavour.DateTime;
            case AirQualityDomain:
                return Flavour.AirQuality;
            case CalendarDomain:
                return Flavour.Calendar;
            case EventDomain:
                return Flavour.Event;
            default:
                // The sensor domain, and any domain not listed, reads as a plain reading.
                return Flavour.Value;
        }
    }

    // The range a gauge shows for a device class, in the unit HA reports it in. Null where the class has no gauge
    // or the unit is not one its scale is known for; wind speed in m/s and in mph is not the same number.
    public static double[] ScaleOf(string deviceClass, string unit)
    {
        switch (deviceClass)
        {
            case "temperature":
                // 14 to 104 °F covers the same span as -10 to 40 °C; any unit other than °F gets
                // the Celsius range.
                return unit == "°F" ? new double[] { 14, 104 } : new double[] { -10, 40 };
            case "humidity":
            case "moisture":
            case "battery":
                return new double[] { 0, 100 };
            case "illuminance":
                return new double[] { 0, 2000 };
            case "carbon_dioxide":
                return new double[] { 400, 2000 };
            case "carbon_monoxide":
                return new double[] { 0, 100 };
            case "pm1":
            case "pm25":
            case "pm10":
                return new double[] { 0, 150 };
            case "aqi":
                return new double[] { 0, 300 };
            case "volatile_organic_compounds":
            case "volatile_organic_compounds_parts":
                return new double[] { 0, 1000 };
            case "power":
                // 3600 W is 3.6 kW; a unit other than kW is taken as watts.
                return unit == "kW" ? new double[] { 0, 3.6 } : new double[] { 0, 3600 };
            case "pressure":
            case "atmospheric_pressure":
                if (unit == "hPa" || unit == "mbar") return new double[] { 950, 1050 };
                if (unit == "kPa") return new double[] { 95, 105 };
                if (unit == "inHg") return new double[] { 28, 31 };
                // A pressure in a unit with no known scale gets no gauge and is shown as text.
                return null;
            case "voltage":
                return unit == "V" ? new double[] { 0, 250 } : null;
            case "current":
                return unit == "A" ? new double[] { 0, 16 } : null;
            case "sound_pressure":
                return new double[] { 30, 100 };
            case "wind_speed":
                if (unit == "m/s") return new double[] { 0, 30 };
                if (unit == "mph") return new double[] { 0, 60 };
                // Any wind unit other than m/s and mph, km/h among them, gets 0 to 100.
                return new double[] { 0, 100 };
            case "sulphur_dioxide":
            case "ozone":
            case "nitrogen_dioxide":
                return new double[] { 0, 200 };
            case "signal_strength":
                return unit == "dBm" ? new double[] { -100, -30 } : null;
            default:
                return null;
        }
    }

    public string Capabilities { get { return _capabilities.Latest; } }
    public bool TakeCapabilitiesChanged() { return _capabilities.TakeChanged(); }

    // A weather entity goes in the Weather section; every other one is a sensor.
    public override GroupKind GroupKind
    {
        get
        {
            switch (_flavour)
            {
                case Flavour.Weather:
                    return GroupKind.Weather;
                default:
                    return GroupKind.Sensors;
            }
        }
    }

    // Every entity here is shown as a sensor.
    public override Definitions.DeviceUxCategory Category
    {
        get { return Definitions.DeviceUxCategory.Sensor; }
    }

    public override string Model
    {
        get
        {
            if (_flavour == Flavour.Event)
            {
                // A plain event reads "Event"; a doorbell reads "Doorbell Event".
                return _kind == EventKind ? EventKind.Name : _kind.Name + " Event";
            }

            bool namedByClass = _flavour == Flavour.Value || _flavour == Flavour.Binary || _flavour == Flavour.Presence || _flavour == Flavour.AirQuality;
            // A fallback kind named from its class reads "Co2 level Sensor", while one with no
            // class reads only "Sensor" and not "Sensor Sensor".
            return namedByClass && _kind.Name != FallbackName ? _kind.Name + " Sensor" : _kind.Name;
        }
    }

    // The device class HA gave the entity, or "none" where it gave none.
    public override string SavedKind
    {
        get { return DeviceClass ?? NoClass; }
    }

    [EntityProperty]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string KindLabel { get; private set; }

    // The symbol shown on the tile.
    public string Icon { get { return TileIcon; } }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        if (_flavour == Flavour.Binary || _flavour == Flavour.Calendar)
        {
            // Binary sensors and calendars share the same on and off states, so one routine raises
            // both.
            NoteEndState(state, fromHa, "on", "off", OnEvent, OffEvent);
        }
        else if (_flavour == Flavour.Presence)
        {
            NotePresence(state, fromHa);
        }
        else if (_flavour == Flavour.Event)
        {
            NoteEvent(state, fromHa);
        }

        // What a unit change alters that has no writable property left to write it to is said about once, at the
        // moment HA reports it, rather than on every state after it.
        if (fromHa && state != null && state.Attributes != null && _capabilities.Note(CapabilitiesOf(state)))
        {
            Log.Info(EntityId + ": its unit changed in Home Assistant. The gauge keeps its old scale until the driver restarts.");
        }

        lock (_lock)
        {
            _latestStatus = StatusOf(state);
            _latestIcon = IconOf(state);
            _latestValue = ValueOf(state);
            // Attributes are kept only for weather, the one flavour whose lines are drawn from
            // them.
            _latestAttributes = state != null && _flavour == Flavour.Weather ? state.Attributes : null;
        }

        // Events come before the state is pushed, so an event's action sees a tile still showing
        // the old state.
        if (_flavour == Flavour.Binary || _flavour == Flavour.Presence || _flavour == Flavour.Calendar || _flavour == Flavour.Event || !fromHa)
        {
            // These change seldom and say something, so they reach the panel at once rather than at the end of
            // the throttle's window; so does a state that did not come from HA. Any other sensor is throttled.
            PushLatest();
        }
        else
        {
            _update.Request();
        }
    }

    // Sends the latest state to the panel; for a throttled sensor at most once per throttle interval.
    private void PushLatest()
    {
        string status, icon;
        double? value;
        JObject attributes;
        lock (_lock)
        {
            status = _latestStatus;
            icon = _latestIcon;
            value = _latestValue;
            attributes = _latestAttributes;
        }

        // A state that is not a number leaves the gauge where it was instead of moving it to an
        // end.
        if (_scale != null && value != null)
        {
            // Rounded to one decimal, the step the gauge was declared with.
            _ui.PushNumber("gaugeValue", Math.Round(Clamp(value.Value), 1));
        }

        if (_flavour == Flavour.Weather)
        {
            // One coalesced packet rather than one per field.
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                PushWeather(attributes);
            }
        }

        // The icon is set whatever happens, but only a change in the status text notifies
        // listeners.
        bool statusChanged = SetStatus(status);
        SetTileIcon(icon);
        if (statusChanged) NotifyChanged();
    }

    private void PushWeather(JObject attributes)
    {
        foreach (string[] line in WeatherLines)
        {
            double? value = HaAttributes.NumberOf(attributes, line[1]);
            // A missing unit attribute gives a number with no unit rather than none at all;
            // humidity always takes %.
            string unit = line[2] != null ? HaAttributes.TextOf(attributes, line[2]) ?? "" : "%";
            _ui.PushText(line[0], value != null ? Number(value.Value, unit) : "");
            _ui.PushBool(line[0] + "Visible", value != null);
        }
    }

    // The first state HA reports after the driver connects is only remembered, so a restart is not heard as an
    // arrival or a departure.
    private void NotePresence(HaEntityState state, bool fromHa)
    {
        string s = state != null ? state.State : null;
        // Unknown and unavailable leave _lastHome as it was, so a sensor dropping out and coming
        // back home is not heard as leaving and arriving.
        if (!fromHa || s == null || s == "unknown" || s == "unavailable") return;

        // A zone other than home counts as away.
        bool home = s == "home";
        if (_lastHome != null && _lastHome.Value != home)
        {
            RaiseEvent(home ? OnEvent : OffEvent);
        }

        _lastHome = home;
    }

    // An event entity's state is the moment of the event, so every occurrence is a different state. The first
    // one HA reports is only remembered, so a restart does not ring a doorbell.
    private void NoteEvent(HaEntityState state, bool fromHa)
    {
        string s = state != null ? state.State : null;
        if (!fromHa || s == null || s == "unavailable") return;

        // Unknown clears the stamp and marks the entity seen, so the next real event after it
        // always fires.
        string stamp = s == "unknown" ? null : s;
        // A repeat of the stamp already seen, as after a reconnect, fires nothing.
        if (_eventSeen && stamp != null && stamp != _lastEventStamp)
        {
            RaiseEvent(AnyEvent);
            string type = HaAttributes.TextOf(state.Attributes, "event_type");
            string id;
            if (type != null && _eventIds.TryGetValue(type, out id)) RaiseEvent(id);
        }

        _eventSeen = true;
        _lastEventStamp = stamp;
    }

    // A device class the tables do not know still reads as a reading, and is named from the class itself.
    private static Kind FallbackKind(string deviceClass)
    {
        string name = FallbackName;
        if (!string.IsNullOrEmpty(deviceClass) && deviceClass != NoClass)
        {
            string spaced = deviceClass.Replace('_', ' ');
            // "co2_level" reads as "Co2 level".
            name = char.ToUpperInvariant(spaced[0]) + spaced.Substring(1);
        }

        return new Kind
        {
            Name = name, Icon = "icGenericDeviceOn",
            OnText = "On", OffText = "Off", OnEventName = "Turned on", OffEventName = "Turned off",
            OnIcon = "icGenericDeviceOn", OffIcon = "icGenericDeviceOff",
        };
    }

    // The kind for a flavour and device class; null for a sensor or binary sensor whose class is not in the
    // tables.
    private static Kind KindOf(Flavour flavour, string deviceClass)
    {
        switch (flavour)
        {
            case Flavour.Presence:
                return PresenceKind;
            case Flavour.Weather:
                return WeatherKind;
            case Flavour.Text:
                return TextKind;
            case Flavour.DateTime:
                return DateTimeKind;
            case Flavour.AirQuality:
                return AirQualityKind;
            case Flavour.Calendar:
                return CalendarKind;
            case Flavour.Event:
                // An event entity's kind comes from its own table, never the fallback, so KindOf
                // never returns null for it.
                return deviceClass != null && EventKinds.TryGetValue(deviceClass, out var kind) ? kind : EventKind;
        }

        if (deviceClass != null)
        {
            var table = flavour == Flavour.Binary ? BinaryKinds : SensorKinds;
            if (table.TryGetValue(deviceClass, out var found)) return found;
        }

        return null;
    }

    private string StatusOf(HaEntityState state)
    {
        string s = state != null ? state.State : null;
        // No state at all reads as an empty status rather than "Unknown".
        if (s == null) return "";

        if (s == "unavailable") return "Unavailable";
        if (s == "unknown") return _flavour == Flavour.Event ? "No events yet" : "Unknown";

        switch (_flavour)
        {
            case Flavour.Binary:
                // A binary state other than on or off reads "Unknown".
                return s == "on" ? _kind.OnText : s == "off" ? _kind.OffText : "Unknown";

            case Flavour.Presence:
                // Any state other than home or away is the zone someone is in, said as it arrives.
                return s == "home" ? _kind.OnText : s == "not_home" ? _kind.OffText : Cut(s);

            case Flavour.Weather:
                // The condition, and the temperature beside it when HA has one to give.
                var temperature = HaAttributes.NumberOf(state.Attributes, "temperature");
                // The condition "partlycloudy" has no separator to turn into a space, so it is
                // worded here; "clear-night" reads as "Clear night".
                return (s == "partlycloudy" ? "Partly cloudy" : TextValue(s)) + (temperature != null ? " · " + Number(temperature.Value, HaAttributes.TextOf(state.Attributes, "temperature_unit") ?? "") : "");

            case Flavour.Text:
                // A password field never shows its text, only a fixed mask of six dots.
                return state.IsPassword ? "••••••" : Cut(s);

            case Flavour.DateTime:
                return DateTimeText(s);

            case Flavour.Calendar:
                return CalendarText(s, state.Attributes);

            case Flavour.Event:
                // What happened and when, as a date and a clock in the local zone.
                string type = HaAttributes.TextOf(state.Attributes, "event_type");
                DateTimeOffset at;
                // A stamp that does not parse leaves the time off and keeps just the type.
                string when = DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out at) ? at.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture) : "";
                return Cut(type != null ? HaAttributes.Label(type) + (when.Length > 0 ? " · " + when : "") : when);
        }

        // Text, dates and the like have already returned; from here on the flavour is a reading or
        // air quality.
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return TextValue(s);

        // A number and its unit: "21.5 °C", "98 %" and "1013 hPa". A percentage and anything at 100 and above are
        // rounded to whole numbers. A sensor with no unit says just its number.
        return Number(number, UnitOf(state));
    }

    private static string Number(double value, string unit)
    {
        // 21.46 °C reads "21.5 °C", 21.0 reads "21", 1013.4 hPa reads "1013 hPa", 98.6 % reads "99
        // %".
        string format = unit == "%" || Math.Abs(value) >= 100 ? "0" : "0.#";
        return value.ToString(format, CultureInfo.InvariantCulture) + (unit.Length > 0 ? " " + unit : "");
    }

    // What a calendar says: the current event and when it ends, or the next one and when it starts. An all-day
    // event has no time. Without an event title it says "Event" while on and "No event" otherwise.
    private static string CalendarText(string s, JObject a)
    {
        string title = HaAttributes.TextOf(a, "message");
        if (string.IsNullOrEmpty(title)) return s == "on" ? "Event" : "No event";

        // all_day counts only when it is a JSON boolean; a string "true" reads as not all day.
        bool allDay = a != null && a["all_day"] != null && a["all_day"].Type == JTokenType.Boolean ? (bool)a["all_day"] : false;

        if (s == "on")
        {
            string end = HaAttributes.TextOf(a, "end_time");
            // An end time that does not parse drops the "until" and keeps the title.
            string until = allDay ? " · all day" : end != null && DateTime.TryParse(end, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) ? " · until " + when.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
            return Cut(title + until);
        }

        string start = HaAttributes.TextOf(a, "start_time");
        // A start time that does not parse leaves just "Next:" and the title.
        string coming = start != null && DateTime.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? " · " + at.ToString(allDay ? "d MMM" : "d MMM HH:mm", CultureInfo.InvariantCulture) : "";
        return Cut("Next: " + title + coming);
    }

    // An input_datetime's state is "2026-06-01 21:00:00" or "21:00:00" depending on what it is showing, and the
    // panel has a short form of each. Anything else is said as it arrived.
    private static string DateTimeText(string s)
    {
        // The length checks keep a full date and time from being tried against the shorter
        // patterns.
        if (s.Length <= 8 && DateTime.TryParseExact(s, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            return time.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        if (s.Length <= 10 && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return date.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        }

        // A full date and time falls through to the general parse and reads as "1 Jun 21:00".
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var both))
        {
            return both.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
        }

        return Cut(s);
    }

    private string IconOf(HaEntityState state)
    {
        string s = state != null ? state.State : null;
        if (_flavour == Flavour.Binary) return s == "on" ? _kind.OnIcon : _kind.OffIcon;
        if (_flavour == Flavour.Presence) return s == "home" ? _kind.OnIcon : _kind.OffIcon;

        // A calendar is coming or not, which is more than an on or off and has its own symbols.
        if (_flavour == Flavour.Calendar) return s == "on" ? _kind.OnIcon : _kind.OffIcon;

        // A battery sensor at 15 % or less shows the low battery icon whatever the table gives it;
        // a state that is not a number keeps the table icon.
        if (DeviceClass == "battery" && s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var battery) && battery <= 15)
        {
            return "icBatteryLow";
        }

        return _kind.Icon;
    }

    // A state that is not a number is said as words: "living_room" reads as one badly broken word on a touch
    // panel.
    //
    // A class HA knows but the driver does not name reads as what it is, rather than as nothing: the entity is
    // interesting whether or not its kind has a name here.
    private string TextValue(string s)
    {
        // A timestamp sensor puts an instant in the state rather than a number; treating it as words would cut
        // "2026-06-23T20:37:06+00:00" at 40.
        if (DeviceClass == "timestamp" && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var instant))
        {
            // The date and the clock, in the local zone.
            return instant.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
        }

        string spaced = s.Replace('_', ' ').Replace('-', ' ').Trim();
        // A state of only underscores, dashes and spaces reads as nothing.
        if (spaced.Length == 0) return "";

        return Cut(char.ToUpperInvariant(spaced[0]) + spaced.Substring(1));
    }

    private static string Cut(string text)
    {
        text = text.Trim();
        // The result is never over 40 characters: 39 of the text and an ellipsis.
        return text.Length <= MaxTextLength ? text : text.Substring(0, MaxTextLength - 1) + "\u2026";
    }

    // Keeps a reading inside the gauge's scale.
    private double Clamp(double value)
    {
        // Only called where _scale is set.
        return Math.Max(_scale[0], Math.Min(_scale[1], value));
    }

    private static double? ValueOf(HaEntityState state)
    {
        double value;
        return state != null && state.State != null && double.TryParse(state.State, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? (double?)value : null;
    }

    // What of an entity's attributes is fixed when the driver starts, so that a change to it is a change of
    // definition and not noise.
    private static string CapabilitiesOf(HaEntityState state)
    {
        JObject capabilities = new JObject();
        string unit = UnitOf(state);
        // A sensor with no unit leaves the key out rather than writing an empty one.
        if (unit.Length > 0) capabilities["unit_of_measurement"] = unit;

        // The event types of an event entity are declared as events when the driver starts, so a change to them
        // is reported as well.
        JToken types = state?.Attributes?["event_types"];
        if (types != null && types.Type == JTokenType.Array) capabilities["event_types"] = types;
        // Written with no formatting, so the same capabilities always give the same string to
        // compare.
        return capabilities.ToString(Newtonsoft.Json.Formatting.None);
    }

    // A missing unit reads as empty.
    private static string UnitOf(HaEntityState state)
    {
        string unit = HaAttributes.TextOf(state?.Attributes, "unit_of_measurement");
        // Trimmed so a unit with stray spaces still matches the units the scales know.
        return unit != null ? unit.Trim() : "";
    }
}
