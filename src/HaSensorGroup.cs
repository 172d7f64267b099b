/*
 * Shows a group of sensors as numbered rows on one tile, each row carrying a title, a status text,
 * a visibility flag and an icon. SetRows rebuilds every row from an ordered member list, and
 * UpdateMember refreshes the single row of one changed member. Both write through SetRow, which
 * updates the base class row arrays plus a local icon array and raises a change notification only
 * for fields whose value actually changed. Afterwards UpdateSummary picks the tile icon from the
 * first row. The sensorNTitle, sensorNValue and sensorNVisible properties read the same arrays
 * back by index, for rows 1 to 30.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

public class HaSensorGroup : HaGroup
{
    /// <summary>
    /// File name for the UI definition of this group type; nothing in this class reads it.
    /// </summary>
    public const string UiDefinitionFile = "SensorGroup.xml";

    /// <summary>
    /// Tile icon used when there is no first row or the first row has no icon of its own. The same
    /// value is handed to the base constructor, so the tile starts with it.
    /// </summary>
    private const string DefaultIcon = "icGenericDeviceOn";

    /// <summary>
    /// Icon per row, indexed like RowName and RowStatusText. It is kept here because only this
    /// class reads it, and only UpdateSummary uses it, for row 0.
    /// </summary>
    private readonly string[] _rowIcon = new string[MaxMembers];

    /// <summary>
    /// Passes GroupKind.Sensors and DefaultIcon to the base. Every other argument is forwarded
    /// unchanged.
    /// </summary>
    public HaSensorGroup(string controllerId, string name, Func<IList<string>, string, bool> send,
        string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, GroupKind.Sensors, name, send, uiDefinitionPath, logger, DefaultIcon)
    {
        // Starts every icon as an empty string rather than null. UpdateSummary can then test
        // _rowIcon[0].Length before SetRows has run without a null reference.
        for (var i = 0; i < MaxMembers; i++)
            _rowIcon[i] = "";
    }

    /// <summary>
    /// Rewrites all MaxMembers rows in list order, so row i always shows members[i]. Rows past the
    /// end of the list are cleared, and members past MaxMembers are ignored. Example: with three
    /// members, rows 0 to 2 are filled and every later row is blanked, which raises Visible=false
    /// for any row that was showing before.
    /// </summary>
    protected override void SetRows(List<KeyValuePair<string, IGroupMember>> members)
    {
        for (var i = 0; i < MaxMembers; i++)
        {
            // A member that is not an HaSensor gets a blank row at its own position, so it leaves
            // a gap instead of shifting later sensors up. The row title comes from the pair's key,
            // not from any name on the sensor.
            var sensor = i < members.Count ? members[i].Value as HaSensor : null;
            if (sensor != null)
                SetRow(i, sensor.EntityId, members[i].Key, sensor.Status, sensor.Icon);
            else
                SetRow(i, "", "", "", "");
        }
        // The tile icon is recomputed once, after all rows are written, so it reflects the new row
        // 0.
        UpdateSummary();
    }

    /// <summary>
    /// Refreshes the row of one member whose state changed, leaving every other row as it is.
    /// </summary>
    protected override void UpdateMember(IGroupMember member)
    {
        // RowOf gives a negative index for a member without a row, and that case is ignored, like
        // a member that is not an HaSensor. So an update for a member beyond the shown rows, or
        // not yet placed by SetRows, changes nothing.
        var sensor = member as HaSensor;
        var i = RowOf(member);
        if (sensor != null && i >= 0)
        {
            // Passes the row's current RowName back in, so the title set by SetRows from the list
            // key survives. Only entity id, status and icon are taken fresh from the sensor.
            SetRow(i, sensor.EntityId, RowName[i], sensor.Status, sensor.Icon);
            // Runs on every accepted update, not just for row 0. A change to any other row repeats
            // the same SetTile call with an unchanged icon.
            UpdateSummary();
        }
    }

    /// <summary>
    /// Single write path for a row. It captures the old visibility, name and status before
    /// overwriting anything, because the change tests below compare against those captured values.
    /// Moving the captures after the assignments would suppress every notification.
    /// </summary>
    private void SetRow(int i, string entityId, string name, string value, string icon)
    {
        // Read before RowEntity[i] is replaced, so it reflects the row as it was shown before this
        // call.
        var wasVisible = RowVisible(i);
        var hadName = RowName[i];
        var hadValue = RowStatusText[i];
        RowEntity[i] = entityId;
        // Null name, value or icon are stored as empty strings, so the arrays never hold null and
        // the comparisons and getters below always see a string. The entity id is stored as given.
        RowName[i] = name ?? "";
        RowStatusText[i] = value ?? "";
        _rowIcon[i] = icon ?? "";

        // Rows are zero-based here but numbered from 1 in the property ids. Row index 0 therefore
        // notifies "sensor1Title", and row index 29 notifies "sensor30Title". These strings must
        // match the EntityProperty ids below, or the UI will not learn of the change.
        var n = (i + 1).ToString();
        // Compares against the captured old name, so re-sending an identical title raises nothing.
        // The same rule applies to the value below.
        if (RowName[i] != hadName)
            NotifyPropertyChanged("sensor" + n + "Title", new DriverEntityValue(RowName[i]));
        if (RowStatusText[i] != hadValue)
            NotifyPropertyChanged("sensor" + n + "Value", new DriverEntityValue(RowStatusText[i]));
        // Visibility is notified only when it flips: a row gaining a non-empty entity id after
        // being hidden, or losing it after being shown. The new state is computed from the entity
        // id length instead of calling RowVisible again. An icon change raises no row
        // notification; it reaches the UI only through UpdateSummary when it is row 0.
        if ((entityId.Length > 0) != wasVisible)
            NotifyPropertyChanged("sensor" + n + "Visible", new DriverEntityValue(entityId.Length > 0));
    }

    /// <summary>
    /// Uses the first row's icon when the group has members and that icon is non-empty, otherwise
    /// DefaultIcon. Example: if row 0 holds a sensor whose Icon was null, SetRow stored "", so the
    /// tile falls back to DefaultIcon. The first argument to SetTile is always empty here.
    /// </summary>
    private void UpdateSummary()
    {
        SetTile("", Count > 0 && _rowIcon[0].Length > 0 ? _rowIcon[0] : DefaultIcon);
    }

    /// <summary>
    /// The following properties expose row i+1 by reading the base arrays at index i. They are
    /// read-only; all changes flow through SetRow, which raises the matching notification so these
    /// getters are read again. Each group of three must use the same number in its Id and the same
    /// index in its getter.
    /// </summary>
    [EntityProperty(Id = "sensor1Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor1Title { get { return RowName[0]; } }

    [EntityProperty(Id = "sensor1Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor1Value { get { return RowStatusText[0]; } }

    /// <summary>
    /// Visibility is taken from the base class RowVisible rather than from a field of this class.
    /// SetRow notifies it only when the entity id switches between empty and non-empty.
    /// </summary>
    [EntityProperty(Id = "sensor1Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor1Visible { get { return RowVisible(0); } }

    [EntityProperty(Id = "sensor2Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor2Title { get { return RowName[1]; } }

    [EntityProperty(Id = "sensor2Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor2Value { get { return RowStatusText[1]; } }

    [EntityProperty(Id = "sensor2Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor2Visible { get { return RowVisible(1); } }

    [EntityProperty(Id = "sensor3Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor3Title { get { return RowName[2]; } }

    [EntityProperty(Id = "sensor3Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor3Value { get { return RowStatusText[2]; } }

    [EntityProperty(Id = "sensor3Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor3Visible { get { return RowVisible(2); } }

    [EntityProperty(Id = "sensor4Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor4Title { get { return RowName[3]; } }

    [EntityProperty(Id = "sensor4Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor4Value { get { return RowStatusText[3]; } }

    [EntityProperty(Id = "sensor4Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor4Visible { get { return RowVisible(3); } }

    [EntityProperty(Id = "sensor5Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor5Title { get { return RowName[4]; } }

    [EntityProperty(Id = "sensor5Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor5Value { get { return RowStatusText[4]; } }

    [EntityProperty(Id = "sensor5Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor5Visible { get { return RowVisible(4); } }

    [EntityProperty(Id = "sensor6Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor6Title { get { return RowName[5]; } }

    [EntityProperty(Id = "sensor6Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor6Value { get { return RowStatusText[5]; } }

    [EntityProperty(Id = "sensor6Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor6Visible { get { return RowVisible(5); } }

    [EntityProperty(Id = "sensor7Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor7Title { get { return RowName[6]; } }

    [EntityProperty(Id = "sensor7Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor7Value { get { return RowStatusText[6]; } }

    [EntityProperty(Id = "sensor7Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor7Visible { get { return RowVisible(6); } }

    [EntityProperty(Id = "sensor8Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor8Title { get { return RowName[7]; } }

    [EntityProperty(Id = "sensor8Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor8Value { get { return RowStatusText[7]; } }

    [EntityProperty(Id = "sensor8Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor8Visible { get { return RowVisible(7); } }

    [EntityProperty(Id = "sensor9Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor9Title { get { return RowName[8]; } }

    [EntityProperty(Id = "sensor9Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor9Value { get { return RowStatusText[8]; } }

    [EntityProperty(Id = "sensor9Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor9Visible { get { return RowVisible(8); } }

    /// <summary>
    /// Row 10 reads index 9, following the same offset of one that SetRow uses when it builds the
    /// id string.
    /// </summary>
    [EntityProperty(Id = "sensor10Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor10Title { get { return RowName[9]; } }

    [EntityProperty(Id = "sensor10Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor10Value { get { return RowStatusText[9]; } }

    [EntityProperty(Id = "sensor10Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor10Visible { get { return RowVisible(9); } }

    [EntityProperty(Id = "sensor11Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor11Title { get { return RowName[10]; } }

    [EntityProperty(Id = "sensor11Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor11Value { get { return RowStatusText[10]; } }

    [EntityProperty(Id = "sensor11Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor11Visible { get { return RowVisible(10); } }

    [EntityProperty(Id = "sensor12Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor12Title { get { return RowName[11]; } }

    [EntityProperty(Id = "sensor12Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor12Value { get { return RowStatusText[11]; } }

    [EntityProperty(Id = "sensor12Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor12Visible { get { return RowVisible(11); } }

    [EntityProperty(Id = "sensor13Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor13Title { get { return RowName[12]; } }

    [EntityProperty(Id = "sensor13Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor13Value { get { return RowStatusText[12]; } }

    [EntityProperty(Id = "sensor13Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor13Visible { get { return RowVisible(12); } }

    [EntityProperty(Id = "sensor14Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor14Title { get { return RowName[13]; } }

    [EntityProperty(Id = "sensor14Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor14Value { get { return RowStatusText[13]; } }

    [EntityProperty(Id = "sensor14Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor14Visible { get { return RowVisible(13); } }

    [EntityProperty(Id = "sensor15Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor15Title { get { return RowName[14]; } }

    [EntityProperty(Id = "sensor15Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor15Value { get { return RowStatusText[14]; } }

    [EntityProperty(Id = "sensor15Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor15Visible { get { return RowVisible(14); } }

    [EntityProperty(Id = "sensor16Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor16Title { get { return RowName[15]; } }

    [EntityProperty(Id = "sensor16Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor16Value { get { return RowStatusText[15]; } }

    [EntityProperty(Id = "sensor16Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor16Visible { get { return RowVisible(15); } }

    [EntityProperty(Id = "sensor17Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor17Title { get { return RowName[16]; } }

    [EntityProperty(Id = "sensor17Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor17Value { get { return RowStatusText[16]; } }

    [EntityProperty(Id = "sensor17Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor17Visible { get { return RowVisible(16); } }

    [EntityProperty(Id = "sensor18Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor18Title { get { return RowName[17]; } }

    [EntityProperty(Id = "sensor18Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor18Value { get { return RowStatusText[17]; } }

    [EntityProperty(Id = "sensor18Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor18Visible { get { return RowVisible(17); } }

    [EntityProperty(Id = "sensor19Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor19Title { get { return RowName[18]; } }

    [EntityProperty(Id = "sensor19Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor19Value { get { return RowStatusText[18]; } }

    [EntityProperty(Id = "sensor19Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor19Visible { get { return RowVisible(18); } }

    /// <summary>
    /// Row 20 reads index 19. A row without an assigned sensor shows an empty title and value here,
    /// because SetRow stores empty strings for it rather than null.
    /// </summary>
    [EntityProperty(Id = "sensor20Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor20Title { get { return RowName[19]; } }

    [EntityProperty(Id = "sensor20Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor20Value { get { return RowStatusText[19]; } }

    [EntityProperty(Id = "sensor20Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor20Visible { get { return RowVisible(19); } }

    [EntityProperty(Id = "sensor21Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor21Title { get { return RowName[20]; } }

    [EntityProperty(Id = "sensor21Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor21Value { get { return RowStatusText[20]; } }

    [EntityProperty(Id = "sensor21Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor21Visible { get { return RowVisible(20); } }

    [EntityProperty(Id = "sensor22Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor22Title { get { return RowName[21]; } }

    [EntityProperty(Id = "sensor22Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor22Value { get { return RowStatusText[21]; } }

    [EntityProperty(Id = "sensor22Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor22Visible { get { return RowVisible(21); } }

    [EntityProperty(Id = "sensor23Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor23Title { get { return RowName[22]; } }

    [EntityProperty(Id = "sensor23Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor23Value { get { return RowStatusText[22]; } }

    [EntityProperty(Id = "sensor23Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor23Visible { get { return RowVisible(22); } }

    [EntityProperty(Id = "sensor24Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor24Title { get { return RowName[23]; } }

    [EntityProperty(Id = "sensor24Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor24Value { get { return RowStatusText[23]; } }

    [EntityProperty(Id = "sensor24Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor24Visible { get { return RowVisible(23); } }

    [EntityProperty(Id = "sensor25Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor25Title { get { return RowName[24]; } }

    [EntityProperty(Id = "sensor25Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor25Value { get { return RowStatusText[24]; } }

    [EntityProperty(Id = "sensor25Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor25Visible { get { return RowVisible(24); } }

    [EntityProperty(Id = "sensor26Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor26Title { get { return RowName[25]; } }

    [EntityProperty(Id = "sensor26Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor26Value { get { return RowStatusText[25]; } }

    [EntityProperty(Id = "sensor26Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor26Visible { get { return RowVisible(25); } }

    [EntityProperty(Id = "sensor27Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor27Title { get { return RowName[26]; } }

    [EntityProperty(Id = "sensor27Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor27Value { get { return RowStatusText[26]; } }

    [EntityProperty(Id = "sensor27Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor27Visible { get { return RowVisible(26); } }

    [EntityProperty(Id = "sensor28Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor28Title { get { return RowName[27]; } }

    [EntityProperty(Id = "sensor28Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor28Value { get { return RowStatusText[27]; } }

    [EntityProperty(Id = "sensor28Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor28Visible { get { return RowVisible(27); } }

    [EntityProperty(Id = "sensor29Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor29Title { get { return RowName[28]; } }

    [EntityProperty(Id = "sensor29Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor29Value { get { return RowStatusText[28]; } }

    [EntityProperty(Id = "sensor29Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor29Visible { get { return RowVisible(28); } }

    /// <summary>
    /// Row 30 reads index 29 and is the last row exposed. A row index that has no property here
    /// still has its arrays updated by SetRow, and its notification ids are still built, but no
    /// getter reads that row.
    /// </summary>
    [EntityProperty(Id = "sensor30Title")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor30Title { get { return RowName[29]; } }

    [EntityProperty(Id = "sensor30Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Sensor30Value { get { return RowStatusText[29]; } }

    /// <summary>
    /// Last visibility getter. Like the others, it reflects RowVisible(29) and changes only when
    /// SetRow writes row index 29.
    /// </summary>
    [EntityProperty(Id = "sensor30Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Sensor30Visible { get { return RowVisible(29); } }
}
