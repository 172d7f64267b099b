/*
 * Holds one group's three display switches and plugs them into the ChildSettings configuration
 * flow. Items builds the dialog from the current values, Read takes submitted values, Write
 * exports them, and Describe feeds the log line written on each apply. After every apply, the
 * changed callback receives this object so that its owner can act on the new values.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;

// ---------------------------------------------------------------------------
//  GroupSettings - one group's OWN options: whether the group's "All" row is
//  shown, and whether the group's tile shows in its room and on the Home page.
// ---------------------------------------------------------------------------

public class GroupSettings : ChildSettings
{
    // The settings' item ids
    public const string ShowAllItem = "_ShowAll_";
    /// <summary>
    /// These ids are the keys in the dialog items and in both the submitted and exported
    /// dictionaries, so Items, Read and Write must keep using the same constants.
    /// </summary>
    public const string ShowInRoomItem = "_ShowInRoom_";
    public const string ShowInHomeItem = "_ShowInHome_";

    public const bool DefaultShowAll = true;
    public const bool DefaultShowInRoom = true;
    public const bool DefaultShowInHome = false;

    private readonly GroupKind _kind;
    /// <summary>
    /// Invoked through Applied after each apply that gets past reading the settings, even when no
    /// value changed.
    /// </summary>
    private readonly Action<GroupSettings> _changed;
    private readonly string _name;

    // The group's own settings
    private bool _showAll;
    private bool _showInRoom;
    private bool _showInHome;

    /// <summary>
    /// The step id passed to the base is the kind's Title followed by "Group", for example
    /// "ShadeGroup" or "WaterHeaterGroup".
    /// </summary>
    public GroupSettings(string controllerId, GroupKind kind, string name,
        bool showAll, bool showInRoom,
        bool showInHome,
        bool configured, Action<GroupSettings> changed)
        : base(controllerId, kind.Title + "Group", configured)
    {
        _kind = kind;
        _name = name;
        _showAll = showAll;
        _showInRoom = showInRoom;
        _showInHome = showInHome;
        _changed = changed;
    }

    public bool ShowAll { get { return _showAll; } }
    public bool ShowInRoom { get { return _showInRoom; } }
    public bool ShowInHome { get { return _showInHome; } }

    protected override string What
    {
        get { return _kind.Title + " group settings for \"" + _name + "\""; }
    }

    protected override ConfigurationItem[] Items()
    {
        List<ConfigurationItem> items = new List<ConfigurationItem>();
        // Kinds with an empty ShowAllTitle, such as Sensors or Climate, get only the two tile
        // rows.
        if (_kind.ShowAllTitle.Length > 0)
            items.Add(BoolItem(ShowAllItem, _kind.ShowAllTitle, _kind.ShowAllDescription, DefaultShowAll, _showAll));
        items.Add(BoolItem(ShowInRoomItem, "Show in Room", "Show the group's tile in its room", DefaultShowInRoom, _showInRoom));
        items.Add(BoolItem(ShowInHomeItem, "Show in Home", "Show the group's tile on the Home page", DefaultShowInHome, _showInHome));

        return items.ToArray();
    }

    protected override void Read(IDictionary<string, string> configSettings, List<string> received)
    {
        // ShowAll is read even for kinds whose dialog hides that row, so a submitted value is
        // still stored.
        ReadBool(configSettings, ShowAllItem, ref _showAll, received);
        ReadBool(configSettings, ShowInRoomItem, ref _showInRoom, received);
        ReadBool(configSettings, ShowInHomeItem, ref _showInHome, received);
    }

    protected override void Write(Dictionary<string, string> values)
    {
        // All three values are exported even when the kind shows no All row, so the exported set
        // always has the same three keys.
        values[ShowAllItem] = BoolText(_showAll);
        values[ShowInRoomItem] = BoolText(_showInRoom);
        values[ShowInHomeItem] = BoolText(_showInHome);
    }

    protected override string Describe()
    {
        // For example, a Shades group with every switch on reads "All row shown, in room shown, in
        // Home shown". A Sensors group leaves out the first part.
        string showAll = _kind.ShowAllTitle.Length > 0
            ? "All row " + (_showAll ? "shown" : "hidden") + ", " : "";

        return showAll
            + "in room " + (_showInRoom ? "shown" : "hidden")
            + ", in Home " + (_showInHome ? "shown" : "hidden");
    }

    protected override void Applied() { _changed(this); }
}
