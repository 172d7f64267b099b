/*
 * Holds one child entity's display settings and turns them into configuration items, reads them
 * back from a string dictionary, and writes them out again. A groupable kind keeps a group name
 * and any other kind keeps a page title. Both are stored as one saved text, and only the item that
 * matches the kind is offered, read or written. Every kind keeps the two tile check boxes. Applied
 * passes the whole object to the callback given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;

/// <summary>
/// One controller child's own settings: for a groupable kind the group,
/// otherwise the page title, and the check boxes for whether the tile is
/// shown in its room and on the Home page.
/// </summary>
public class MemberSettings : ChildSettings
{
    public const string GroupItem = "_Group_";
    public const string PageTitleItem = "_PageTitle_";
    public const string ShowInRoomItem = "_ShowTile_";
    public const string ShowInHomeItem = "_ShowInHome_";

    public const bool DefaultShowInRoom = true;
    public const bool DefaultShowInHome = false;

    private readonly GroupKind _kind;
    private readonly Action<MemberSettings> _changed;

    private bool _showInRoom;
    private bool _showInHome;

    public MemberSettings(string controllerId, string entityId, GroupKind kind, string savedText,
        bool showInRoom, bool showInHome, bool configured, Action<MemberSettings> changed)
        : base(controllerId, kind.Title, configured)
    {
        EntityId = entityId;
        _kind = kind;
        // The saved text is the group or the page title, depending on
        // whether this kind is groupable.
        Group = kind.Groupable ? CleanGroup(savedText) : "";
        // After construction at most one of Group and PageTitle is non-empty. Read and Clear keep
        // it that way, so SavedText can feed the same value back through this constructor.
        PageTitle = kind.Groupable ? "" : CleanGroup(savedText);
        _showInRoom = showInRoom;
        _showInHome = showInHome;
        _changed = changed;
    }

    public string EntityId { get; private set; }
    public GroupKind Kind { get { return _kind; } }
    public string Group { get; private set; }
    public string PageTitle { get; private set; }

    /// <summary>
    /// This is the value to store as the saved text. It is the group for a groupable kind and the
    /// page title otherwise.
    /// </summary>
    public string SavedText { get { return _kind.Groupable ? Group : PageTitle; } }
    public bool ShowInRoom { get { return _showInRoom; } }
    public bool ShowInHome { get { return _showInHome; } }

    /// <summary>
    /// Back to the defaults: no group, no page title, the default check
    /// boxes, and not configured.
    /// </summary>
    internal void Clear()
    {
        Group = "";
        PageTitle = "";
        _showInRoom = DefaultShowInRoom;
        _showInHome = DefaultShowInHome;
        Unconfigure();
    }

    /// <summary>
    /// Splits on spaces, tabs and line breaks, drops the empty pieces, and joins the rest with
    /// single spaces. For example, "  Living\tRoom \n" becomes "Living Room" and null becomes "".
    /// Letter case is kept as entered.
    /// </summary>
    public static string CleanGroup(string group)
    {
        return group == null
            ? ""
            : string.Join(" ", group.Split(new[] { ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries));
    }

    protected override string What { get { return _kind.Title + " settings for " + EntityId; } }

    protected override ConfigurationItem[] Items()
    {
        // Capitalises the first letter of the plural for the help text, so "lights" becomes
        // "Lights". This needs a non-empty Plural.
        var plural = char.ToUpperInvariant(_kind.Plural[0]).ToString() + _kind.Plural.Substring(1);
        var items = new List<ConfigurationItem>();
        if (_kind.Groupable)
        {
            items.Add(TextItem(GroupItem, _kind.Title + " group",
                plural + " with the same group name (e.g. Living Room) share one group tile. Upper and lower case don't matter: a " + _kind.Noun + " with group name \"Living Room\" and another with \"living room\" are in the same group. Leave empty for no group. The first time a group name is used, the group appears straight away as a new device in this driver's device list: add that device to the room you want. Clear the group name before removing the " + _kind.Noun + " from Crestron Home, or it stays in its group until the next reboot or driver update.",
                Group));
        }
        else
        {
            items.Add(TextItem(PageTitleItem, "Page title",
                "The title shown on this " + _kind.Noun + "'s page. Leave empty for none.",
                PageTitle));
        }
        items.Add(BoolItem(ShowInRoomItem, "Show in Room",
            "Show this " + _kind.Noun + "'s tile in its room", DefaultShowInRoom, _showInRoom));
        items.Add(BoolItem(ShowInHomeItem, "Show in Home",
            "Show this " + _kind.Noun + "'s tile on the Home page", DefaultShowInHome, _showInHome));
        return items.ToArray();
    }

    /// <summary>
    /// A key missing from configSettings leaves the current value unchanged. Each text key that is
    /// found is added to received. The text item for the other kind is ignored even if it is
    /// present.
    /// </summary>
    protected override void Read(IDictionary<string, string> configSettings, List<string> received)
    {
        string text;
        if (_kind.Groupable && configSettings.TryGetValue(GroupItem, out text))
        {
            // Entered text is cleaned the same way as saved text, so the two compare alike.
            Group = CleanGroup(text);
            received.Add(GroupItem);
        }
        if (!_kind.Groupable && configSettings.TryGetValue(PageTitleItem, out text))
        {
            PageTitle = CleanGroup(text);
            received.Add(PageTitleItem);
        }
        ReadBool(configSettings, ShowInRoomItem, ref _showInRoom, received);
        ReadBool(configSettings, ShowInHomeItem, ref _showInHome, received);
    }

    /// <summary>
    /// Writes only the text item that matches the kind, which mirrors Items and Read.
    /// </summary>
    protected override void Write(Dictionary<string, string> values)
    {
        if (_kind.Groupable)
        {
            values[GroupItem] = Group;
        }
        else
        {
            values[PageTitleItem] = PageTitle;
        }
        values[ShowInRoomItem] = BoolText(_showInRoom);
        values[ShowInHomeItem] = BoolText(_showInHome);
    }

    protected override string Describe()
    {
        // For example, a groupable kind with group "Living Room", shown in its room and hidden in
        // Home, gives: group "Living Room", in room shown, in Home hidden.
        string where = _kind.Groupable
            ? "group " + (Group.Length == 0 ? "none" : "\"" + Group + "\"")
            : "page title " + (PageTitle.Length == 0 ? "none" : "\"" + PageTitle + "\"");
        return where + ", in room " + (_showInRoom ? "shown" : "hidden")
            + ", in Home " + (_showInHome ? "shown" : "hidden");
    }

    protected override void Applied() { _changed.Invoke(this); }
}
