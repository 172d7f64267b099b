/*
 * Defines a fixed set of device families, each a GroupKind instance holding the nouns, title,
 * entity id prefix, tile category, All-row texts and groupability used for that family's groups.
 * The constructor is private, so outside this class the only instances are the static fields
 * below. Every property is set once in the constructor. GroupSettings reads Title, ShowAllTitle
 * and ShowAllDescription to name a group's step and build its options dialog.
 */
using Definitions;

public class GroupKind
{
    public static readonly GroupKind Shades =
        new GroupKind("shade", "shades", "Shade", "ha_shadegroup_",
                      DeviceUxCategory.Shade,
                      "Show All open / stop / close",
                      "Show the row that opens, stops or closes all shades of the group at once");
    public static readonly GroupKind Valves =
        new GroupKind("valve", "valves", "Valve", "ha_valvegroup_",
                      DeviceUxCategory.Other,
                      "Show All open / stop / close",
                      "Show the row that opens, stops or closes all valves of the group at once");
    public static readonly GroupKind Switches =
        new GroupKind("switch", "switches", "Switch", "ha_switchgroup_",
                      DeviceUxCategory.Other,
                      "Show All on / off",
                      "Show the row that turns all switches of the group on or off at once");
    /// <summary>
    /// Buttons, like Sensors, Numbers and Selects, passes empty All-row texts, so its options
    /// dialog has no All row, yet the kind stays groupable.
    /// </summary>
    public static readonly GroupKind Buttons =
        new GroupKind("button", "buttons", "Button", "ha_buttongroup_",
                      DeviceUxCategory.Other, "", "");
    public static readonly GroupKind Fans =
        new GroupKind("fan", "fans", "Fan", "ha_fangroup_",
                      DeviceUxCategory.Fan,
                      "Show All on / off",
                      "Show the row that turns all fans of the group on or off at once");
    public static readonly GroupKind Sensors =
        new GroupKind("sensor", "sensors", "Sensor", "ha_sensorgroup_",
                      DeviceUxCategory.Sensor, "", "");
    public static readonly GroupKind Climate =
        new GroupKind("climate device", "climate devices", "Climate", "ha_climategroup_",
                      DeviceUxCategory.Hvac, "", "", false);
    public static readonly GroupKind Vacuums =
        new GroupKind("vacuum", "vacuums", "Vacuum", "ha_vacuumgroup_",
                      DeviceUxCategory.Vacuum, "", "", false);
    public static readonly GroupKind Humidifiers =
        new GroupKind("humidifier", "humidifiers", "Humidifier", "ha_humidifiergroup_",
                      DeviceUxCategory.Hvac, "", "", false);
    public static readonly GroupKind Sirens =
        new GroupKind("siren", "sirens", "Siren", "ha_sirengroup_",
                      DeviceUxCategory.Other,
                      "Show All on / off",
                      "Show the row that turns all sirens of the group on or off at once");
    public static readonly GroupKind Remotes =
        new GroupKind("remote", "remotes", "Remote", "ha_remotegroup_",
                      DeviceUxCategory.Other, "", "", false);
    public static readonly GroupKind Numbers =
        new GroupKind("number", "numbers", "Number", "ha_numbergroup_",
                      DeviceUxCategory.Other, "", "");
    public static readonly GroupKind Selects =
        new GroupKind("select", "selects", "Select", "ha_selectgroup_",
                      DeviceUxCategory.Other, "", "");
    public static readonly GroupKind Weather =
        new GroupKind("weather device", "weather devices", "Weather", "ha_weathergroup_",
                      DeviceUxCategory.Sensor, "", "", false);
    public static readonly GroupKind WaterHeaters =
        new GroupKind("water heater", "water heaters", "WaterHeater", "ha_waterheatergroup_",
                      DeviceUxCategory.Hvac, "", "", false);
    public static readonly GroupKind TodoLists =
        new GroupKind("to-do list", "to-do lists", "TodoList", "ha_todogroup_",
                      DeviceUxCategory.Other, "", "", false);

    /// <summary>
    /// groupable defaults to true, so a kind is marked not groupable only when false is passed
    /// explicitly.
    /// </summary>
    private GroupKind(string noun, string plural, string title, string groupIdPrefix,
        DeviceUxCategory groupCategory, string showAllTitle, string showAllDescription, bool groupable = true)
    {
        Groupable = groupable;
        Noun = noun;
        Plural = plural;
        Title = title;
        GroupIdPrefix = groupIdPrefix;
        GroupCategory = groupCategory;
        ShowAllTitle = showAllTitle;
        ShowAllDescription = showAllDescription;
    }

    /// <summary>
    /// Whether members of this family may be gathered into a group. It is false for the seven kinds
    /// created with groupable set to false.
    /// </summary>
    public bool Groupable { get; private set; }

    /// <summary>
    /// Singular noun in lower case, for example "water heater", with the matching plural "water
    /// heaters" below.
    /// </summary>
    public string Noun { get; private set; }

    public string Plural { get; private set; }

    // The family's name, as used in titles and log lines
    public string Title { get; private set; }

    // The prefix of a group's entity ids
    public string GroupIdPrefix { get; private set; }

    /// <summary>
    /// The category given to a group's tile. Shades, Fans and Sensors use their own category,
    /// Climate, Humidifiers and WaterHeaters use Hvac, Weather uses Sensor, and most others use
    /// Other.
    /// </summary>
    public DeviceUxCategory GroupCategory { get; private set; }

    // The device model of a group's options entity: Title with "Group" appended
    public string GroupModel { get { return Title + " Group"; } }

    // The options entity's master row, which acts on all members of the group
    // at once. An empty title hides that row.
    public string ShowAllTitle { get; private set; }
    /// <summary>
    /// The description under the All row's title. It is empty for exactly the kinds whose
    /// ShowAllTitle is empty.
    /// </summary>
    public string ShowAllDescription { get; private set; }
}
