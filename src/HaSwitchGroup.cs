/*
 * Maps the members of a switch group onto up to thirty numbered UI rows and a summary tile, and
 * forwards on/off commands from the UI. SetRows (the full ordered member list) and UpdateMember
 * (one changed member) are the HaGroup overrides that feed state in. Both go through SetRow, which
 * stores each row's entity, name, status and on state in shared arrays and notifies only what
 * changed; UpdateSummary then recounts the tile. The per-row properties just read those arrays. A
 * setSwitchNValue command goes through SetRowValue to SendRow, and the _recheck timer later calls
 * PushRowValues to push every Value again from the stored state.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Collections.Generic;

/// <summary>
/// Each of the switch pages (Outlets, Chimes, Sirens, Switches & Sensors)
/// holds up to thirty rows, each with a Name/Status/Value/Visible property
/// set. One entity drives all thirty rows positionally.
///
/// Visibility: a row with no member is blank and hidden, so the list grows
/// as members arrive.
///
/// Row commands set a row's Value; after sending, a one-shot recheck pushes
/// every row's Value to the UI again. The page-wide actions (All On / All Off)
/// drive every switch in the group at once.
/// </summary>
public class HaSwitchGroup : HaGroup
{
    /// <summary>
    /// Neither file name is referenced inside this class; the constructor receives its UI
    /// definition only as the uiDefinitionPath argument.
    /// </summary>
    public const string UiDefinitionFile   = "SwitchGroup.xml";
    public const string SirenUiDefinitionFile = "SirenGroup.xml";

    /// <summary>
    /// Last on state given to SetRow for each row, and the only source for the Value properties and
    /// PushRowValues. Row commands never write it, so a row's Value moves only when a member update
    /// comes back.
    /// </summary>
    private readonly bool[] _rowOn = new bool[MaxMembers];
    /// <summary>
    /// Calls PushRowValues once, HaSwitch.RecheckMs after the most recent restart by SetRowValue.
    /// </summary>
    private readonly RestartableTimer _recheck;
    /// <summary>
    /// Tile icon used while at least one row's status reads "On".
    /// </summary>
    private readonly string _iconOn;

    /// <summary>
    /// The base receives "icGenericDeviceOff", the same icon UpdateSummary uses when no row is on,
    /// so the tile starts in its off look.
    /// </summary>
    public HaSwitchGroup(string controllerId, GroupKind kind, string name,
                         Func<IList<string>, string, bool> send, string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, kind, name, send, uiDefinitionPath, logger, "icGenericDeviceOff")
    {
        // Sirens get the police icon; every other GroupKind gets the quick-action icon.
        _iconOn = kind == GroupKind.Sirens ? "icPoliceRegular" : "icQuickAction";

        // Registers extension:setPropertyValue on this entity, with an executor that is handed
        // GetCommand for looking up commands.
        AddCommand(this, "extension:setPropertyValue",
                   new ExtensionSetPropertyValueExecutor(GetCommand, logger));

        // A service call reports its result before HA necessarily reflects it; this one-shot
        // recheck re-pushes the row Values instead of waiting for the next update.
        _recheck = new RestartableTimer(HaSwitch.RecheckMs, PushRowValues);
    }

    /// <summary>
    /// Drives every switch in the group ON - the SIMPL All On pulse.
    /// </summary>
    [EntityCommand(Id = "allOn")]
    [EntityCommandMetadata(Programmable = true)]
    public void AllOn()
    {
        // The same service goes to every member through SendAll. No row state and no _recheck are
        // touched here, so the rows change only when member updates arrive.
        SendAll("turn_on", null);
    }

    /// <summary>The All Off counterpart of AllOn: drive every switch in the group OFF.</summary>
    [EntityCommand(Id = "allOff")]
    [EntityCommandMetadata(Programmable = true)]
    public void AllOff()
    {
        // As with AllOn, the rows are left to the member updates that follow.
        SendAll("turn_off", null);
    }

    /// <summary>
    /// Fills the rows from the members in order; rows without a switch are blanked.
    /// </summary>
    protected override void SetRows(List<KeyValuePair<string, IGroupMember>> members)
    {
        // Runs over all MaxMembers rows, not just members.Count, so rows left over from a longer
        // earlier list are blanked. Members past MaxMembers get no row.
        for (int i = 0; i < MaxMembers; i++)
        {
            // A member that is not an HaSwitch casts to null and gets a blank, hidden row, but it
            // still takes up its position. Example: [switch A, other B, switch C] fills rows 1 and
            // 3 and hides row 2.
            HaSwitch switchItem = i < members.Count ? members[i].Value as HaSwitch : null;
            if (switchItem != null)
            {
                // The dictionary key, not the entity id, becomes the display name.
                SetRow(i, switchItem.EntityId, members[i].Key, switchItem.Status, switchItem.IsOn);
            }
            else
            {
                // Blank rows pass "" rather than null: SetRow reads entityId.Length, and an empty
                // id is what makes the row hidden.
                SetRow(i, "", "", "", false);
            }
        }
        // The tile is recounted once after all rows are set, not once per row.
        UpdateSummary();
    }

    /// <summary>
    /// Refreshes the row of one changed member, keeping the row's name.
    /// </summary>
    protected override void UpdateMember(IGroupMember member)
    {
        HaSwitch switchItem = member as HaSwitch;
        // RowOf gives a negative index when the member has no row, for example one past
        // MaxMembers.
        int row = RowOf(member);
        // Members that are not switches, or that have no row, are ignored without a notification.
        if (switchItem != null && row >= 0)
        {
            // Reuses the stored RowName, so a name set by SetRows stays in place, and this call
            // never fires a Label notification.
            SetRow(row, switchItem.EntityId, RowName[row], switchItem.Status, switchItem.IsOn);
            UpdateSummary();
        }
    }

    /// <summary>
    /// Installs one row's member identity and radiates each Name, Status,
    /// Value and Visible that actually CHANGED.
    /// </summary>
    private void SetRow(int i, string entityId, string name, string status, bool on)
    {
        // Previous values are captured before any write because each notification below compares
        // old and new. RowVisible must be read before RowEntity is overwritten.
        bool wasVisible = RowVisible(i);
        string previousName = RowName[i];
        string previousStatus = RowStatusText[i];
        bool previousOn = _rowOn[i];

        // RowEntity is stored without a notification; no property in this class exposes it.
        RowEntity[i] = entityId;
        // Null names and statuses become "", so the comparisons and the UI only ever see strings.
        RowName[i] = name ?? "";
        RowStatusText[i] = status ?? "";
        _rowOn[i] = on;
        // Property ids are 1-based while rows are 0-based: index 0 gives "switch1…" and index 29
        // gives "switch30…".
        string p = (i + 1).ToString();
        // Each property is notified only when its value really changed, so repeating an identical
        // member state emits nothing.
        if (RowName[i] != previousName)
        {
            NotifyPropertyChanged("switch" + p + "Label", new DriverEntityValue(RowName[i]));
        }
        if (RowStatusText[i] != previousStatus)
        {
            NotifyPropertyChanged("switch" + p + "Status", new DriverEntityValue(RowStatusText[i]));
        }
        if (on != previousOn)
        {
            NotifyPropertyChanged("switch" + p + "Value", new DriverEntityValue(on));
        }
        // Visibility is whether the entity id is non-empty, compared with the state captured
        // before the write. Example: a blank row that receives "switch.x" flips from hidden to
        // visible and sends true.
        if ((entityId.Length > 0) != wasVisible)
        {
            NotifyPropertyChanged("switch" + p + "Visible", new DriverEntityValue(entityId.Length > 0));
        }
    }

    // --- Tile summary ---

    private void UpdateSummary()
    {
        // Only rows below Count are examined.
        int on = 0, off = 0;
        for (int i = 0; i < Count; i++)
        {
            // The comparison is exact and case-sensitive. A status such as "Unavailable" counts as
            // neither on nor off, but it still counts toward Count.
            if (RowStatusText[i] == "On") { on++; }
            else if (RowStatusText[i] == "Off") { off++; }
        }
        // Example: statuses On, Off and Unavailable with Count 3 give OnOffSummary(1, 1, 3) and
        // _iconOn. With no "On" row, the off icon is shown.
        SetTile(HaGroup.OnOffSummary(on, off, Count), on > 0 ? _iconOn : "icGenericDeviceOff");
    }

    // --- Row commands ---

    private void SetRowValue(int i, bool on)
    {
        // Rows at or beyond Count have no member, so the command is dropped without a send or a
        // push.
        if (i >= Count) { return; }
        // The service is chosen from the requested value, not from the row's current _rowOn.
        if (SendRow(i, on ? "turn_on" : "turn_off"))
        {
            // A successful send restarts the recheck, so the re-push follows the latest send
            // instead of running once per command.
            _recheck.Restart();
            return;
        }
        // When the send fails, the stored states are pushed right away. The command never changed
        // _rowOn, so the UI control goes back to the last known state.
        PushRowValues();
    }

    /// <summary>
    /// Radiates every row's Value in one batched update; a failure is logged.
    /// </summary>
    private void PushRowValues()
    {
        // The whole push is wrapped because it also runs as the timer callback, where an exception
        // has no caller to reach; it is logged instead.
        try
        {
            // Groups all the row notifications into one batched update that is closed by the using
            // block.
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                // Unlike SetRow, every row's Value is sent whether or not it changed. That is the
                // point: it overwrites any toggle the UI shows that differs from _rowOn.
                for (int i = 0; i < Count; i++)
                {
                    NotifyPropertyChanged("switch" + (i + 1) + "Value",
                                          new DriverEntityValue(_rowOn[i]));
                }
            }
        }
        catch (Exception e)
        {
            // Only e.Message is logged, with the group's noun and name for context.
            Log.Error("Refreshing " + Kind.Noun + " group \"" + Name + "\" FAILED: " + e.Message);
        }
    }

    // --- Switch rows: one Label/Status/Value/Visible property set and one
    // Value command per row.

    [EntityProperty(Id = "switch1Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch1Label { get { return RowName[0]; } }

    /// <summary>
    /// This status text is what UpdateSummary counts as "On" or "Off".
    /// </summary>
    [EntityProperty(Id = "switch1Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch1Status { get { return RowStatusText[0]; } }

    /// <summary>
    /// Reads the last reported state in _rowOn, not the value last sent by setSwitch1Value.
    /// </summary>
    [EntityProperty(Id = "switch1Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch1Value { get { return _rowOn[0]; } }

    /// <summary>
    /// True once SetRow has given row 1 a non-empty entity id.
    /// </summary>
    [EntityProperty(Id = "switch1Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch1Visible { get { return RowVisible(0); } }

    /// <summary>
    /// Command numbers are 1-based and row indexes 0-based, so setSwitch1Value calls SetRowValue(0,
    /// …).
    /// </summary>
    [EntityCommand(Id = "setSwitch1Value")]
    public void SetSwitch1Value(bool value) { SetRowValue(0, value); }

    [EntityProperty(Id = "switch2Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch2Label { get { return RowName[1]; } }

    [EntityProperty(Id = "switch2Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch2Status { get { return RowStatusText[1]; } }

    [EntityProperty(Id = "switch2Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch2Value { get { return _rowOn[1]; } }

    [EntityProperty(Id = "switch2Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch2Visible { get { return RowVisible(1); } }

    [EntityCommand(Id = "setSwitch2Value")]
    public void SetSwitch2Value(bool value) { SetRowValue(1, value); }

    [EntityProperty(Id = "switch3Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch3Label { get { return RowName[2]; } }

    [EntityProperty(Id = "switch3Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch3Status { get { return RowStatusText[2]; } }

    [EntityProperty(Id = "switch3Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch3Value { get { return _rowOn[2]; } }

    [EntityProperty(Id = "switch3Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch3Visible { get { return RowVisible(2); } }

    [EntityCommand(Id = "setSwitch3Value")]
    public void SetSwitch3Value(bool value) { SetRowValue(2, value); }

    [EntityProperty(Id = "switch4Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch4Label { get { return RowName[3]; } }

    [EntityProperty(Id = "switch4Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch4Status { get { return RowStatusText[3]; } }

    [EntityProperty(Id = "switch4Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch4Value { get { return _rowOn[3]; } }

    [EntityProperty(Id = "switch4Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch4Visible { get { return RowVisible(3); } }

    [EntityCommand(Id = "setSwitch4Value")]
    public void SetSwitch4Value(bool value) { SetRowValue(3, value); }

    [EntityProperty(Id = "switch5Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch5Label { get { return RowName[4]; } }

    [EntityProperty(Id = "switch5Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch5Status { get { return RowStatusText[4]; } }

    [EntityProperty(Id = "switch5Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch5Value { get { return _rowOn[4]; } }

    [EntityProperty(Id = "switch5Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch5Visible { get { return RowVisible(4); } }

    [EntityCommand(Id = "setSwitch5Value")]
    public void SetSwitch5Value(bool value) { SetRowValue(4, value); }

    [EntityProperty(Id = "switch6Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch6Label { get { return RowName[5]; } }

    [EntityProperty(Id = "switch6Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch6Status { get { return RowStatusText[5]; } }

    [EntityProperty(Id = "switch6Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch6Value { get { return _rowOn[5]; } }

    [EntityProperty(Id = "switch6Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch6Visible { get { return RowVisible(5); } }

    [EntityCommand(Id = "setSwitch6Value")]
    public void SetSwitch6Value(bool value) { SetRowValue(5, value); }

    [EntityProperty(Id = "switch7Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch7Label { get { return RowName[6]; } }

    [EntityProperty(Id = "switch7Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch7Status { get { return RowStatusText[6]; } }

    [EntityProperty(Id = "switch7Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch7Value { get { return _rowOn[6]; } }

    [EntityProperty(Id = "switch7Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch7Visible { get { return RowVisible(6); } }

    [EntityCommand(Id = "setSwitch7Value")]
    public void SetSwitch7Value(bool value) { SetRowValue(6, value); }

    [EntityProperty(Id = "switch8Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch8Label { get { return RowName[7]; } }

    [EntityProperty(Id = "switch8Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch8Status { get { return RowStatusText[7]; } }

    [EntityProperty(Id = "switch8Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch8Value { get { return _rowOn[7]; } }

    [EntityProperty(Id = "switch8Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch8Visible { get { return RowVisible(7); } }

    [EntityCommand(Id = "setSwitch8Value")]
    public void SetSwitch8Value(bool value) { SetRowValue(7, value); }

    [EntityProperty(Id = "switch9Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch9Label { get { return RowName[8]; } }

    [EntityProperty(Id = "switch9Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch9Status { get { return RowStatusText[8]; } }

    [EntityProperty(Id = "switch9Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch9Value { get { return _rowOn[8]; } }

    [EntityProperty(Id = "switch9Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch9Visible { get { return RowVisible(8); } }

    [EntityCommand(Id = "setSwitch9Value")]
    public void SetSwitch9Value(bool value) { SetRowValue(8, value); }

    /// <summary>
    /// Rows 2 to 30 repeat the row-1 pattern, with the index one less than the number in the id;
    /// row 10 reads index 9.
    /// </summary>
    [EntityProperty(Id = "switch10Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch10Label { get { return RowName[9]; } }

    [EntityProperty(Id = "switch10Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch10Status { get { return RowStatusText[9]; } }

    [EntityProperty(Id = "switch10Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch10Value { get { return _rowOn[9]; } }

    [EntityProperty(Id = "switch10Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch10Visible { get { return RowVisible(9); } }

    /// <summary>
    /// This reaches SendRow only when Count is at least 10. With eight rows in use, it stops at the
    /// Count check in SetRowValue.
    /// </summary>
    [EntityCommand(Id = "setSwitch10Value")]
    public void SetSwitch10Value(bool value) { SetRowValue(9, value); }

    [EntityProperty(Id = "switch11Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch11Label { get { return RowName[10]; } }

    [EntityProperty(Id = "switch11Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch11Status { get { return RowStatusText[10]; } }

    [EntityProperty(Id = "switch11Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch11Value { get { return _rowOn[10]; } }

    [EntityProperty(Id = "switch11Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch11Visible { get { return RowVisible(10); } }

    [EntityCommand(Id = "setSwitch11Value")]
    public void SetSwitch11Value(bool value) { SetRowValue(10, value); }

    [EntityProperty(Id = "switch12Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch12Label { get { return RowName[11]; } }

    [EntityProperty(Id = "switch12Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch12Status { get { return RowStatusText[11]; } }

    [EntityProperty(Id = "switch12Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch12Value { get { return _rowOn[11]; } }

    [EntityProperty(Id = "switch12Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch12Visible { get { return RowVisible(11); } }

    [EntityCommand(Id = "setSwitch12Value")]
    public void SetSwitch12Value(bool value) { SetRowValue(11, value); }

    [EntityProperty(Id = "switch13Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch13Label { get { return RowName[12]; } }

    [EntityProperty(Id = "switch13Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch13Status { get { return RowStatusText[12]; } }

    [EntityProperty(Id = "switch13Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch13Value { get { return _rowOn[12]; } }

    [EntityProperty(Id = "switch13Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch13Visible { get { return RowVisible(12); } }

    [EntityCommand(Id = "setSwitch13Value")]
    public void SetSwitch13Value(bool value) { SetRowValue(12, value); }

    [EntityProperty(Id = "switch14Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch14Label { get { return RowName[13]; } }

    [EntityProperty(Id = "switch14Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch14Status { get { return RowStatusText[13]; } }

    [EntityProperty(Id = "switch14Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch14Value { get { return _rowOn[13]; } }

    [EntityProperty(Id = "switch14Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch14Visible { get { return RowVisible(13); } }

    [EntityCommand(Id = "setSwitch14Value")]
    public void SetSwitch14Value(bool value) { SetRowValue(13, value); }

    [EntityProperty(Id = "switch15Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch15Label { get { return RowName[14]; } }

    [EntityProperty(Id = "switch15Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch15Status { get { return RowStatusText[14]; } }

    [EntityProperty(Id = "switch15Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch15Value { get { return _rowOn[14]; } }

    [EntityProperty(Id = "switch15Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch15Visible { get { return RowVisible(14); } }

    [EntityCommand(Id = "setSwitch15Value")]
    public void SetSwitch15Value(bool value) { SetRowValue(14, value); }

    [EntityProperty(Id = "switch16Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch16Label { get { return RowName[15]; } }

    [EntityProperty(Id = "switch16Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch16Status { get { return RowStatusText[15]; } }

    [EntityProperty(Id = "switch16Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch16Value { get { return _rowOn[15]; } }

    [EntityProperty(Id = "switch16Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch16Visible { get { return RowVisible(15); } }

    /// <summary>
    /// Row 16 turns hidden again when a later SetRows call has fewer than sixteen members, because
    /// SetRow then compares an empty entity id with the earlier visible state.
    /// </summary>
    [EntityCommand(Id = "setSwitch16Value")]
    public void SetSwitch16Value(bool value) { SetRowValue(15, value); }

    [EntityProperty(Id = "switch17Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch17Label { get { return RowName[16]; } }

    [EntityProperty(Id = "switch17Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch17Status { get { return RowStatusText[16]; } }

    [EntityProperty(Id = "switch17Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch17Value { get { return _rowOn[16]; } }

    [EntityProperty(Id = "switch17Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch17Visible { get { return RowVisible(16); } }

    [EntityCommand(Id = "setSwitch17Value")]
    public void SetSwitch17Value(bool value) { SetRowValue(16, value); }

    [EntityProperty(Id = "switch18Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch18Label { get { return RowName[17]; } }

    [EntityProperty(Id = "switch18Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch18Status { get { return RowStatusText[17]; } }

    [EntityProperty(Id = "switch18Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch18Value { get { return _rowOn[17]; } }

    [EntityProperty(Id = "switch18Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch18Visible { get { return RowVisible(17); } }

    [EntityCommand(Id = "setSwitch18Value")]
    public void SetSwitch18Value(bool value) { SetRowValue(17, value); }

    [EntityProperty(Id = "switch19Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch19Label { get { return RowName[18]; } }

    [EntityProperty(Id = "switch19Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch19Status { get { return RowStatusText[18]; } }

    [EntityProperty(Id = "switch19Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch19Value { get { return _rowOn[18]; } }

    [EntityProperty(Id = "switch19Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch19Visible { get { return RowVisible(18); } }

    [EntityCommand(Id = "setSwitch19Value")]
    public void SetSwitch19Value(bool value) { SetRowValue(18, value); }

    [EntityProperty(Id = "switch20Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch20Label { get { return RowName[19]; } }

    [EntityProperty(Id = "switch20Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch20Status { get { return RowStatusText[19]; } }

    [EntityProperty(Id = "switch20Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch20Value { get { return _rowOn[19]; } }

    [EntityProperty(Id = "switch20Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch20Visible { get { return RowVisible(19); } }

    /// <summary>
    /// Row 20's label changes only through SetRows, since UpdateMember reuses the stored name.
    /// </summary>
    [EntityCommand(Id = "setSwitch20Value")]
    public void SetSwitch20Value(bool value) { SetRowValue(19, value); }

    [EntityProperty(Id = "switch21Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch21Label { get { return RowName[20]; } }

    [EntityProperty(Id = "switch21Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch21Status { get { return RowStatusText[20]; } }

    [EntityProperty(Id = "switch21Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch21Value { get { return _rowOn[20]; } }

    [EntityProperty(Id = "switch21Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch21Visible { get { return RowVisible(20); } }

    [EntityCommand(Id = "setSwitch21Value")]
    public void SetSwitch21Value(bool value) { SetRowValue(20, value); }

    [EntityProperty(Id = "switch22Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch22Label { get { return RowName[21]; } }

    [EntityProperty(Id = "switch22Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch22Status { get { return RowStatusText[21]; } }

    [EntityProperty(Id = "switch22Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch22Value { get { return _rowOn[21]; } }

    [EntityProperty(Id = "switch22Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch22Visible { get { return RowVisible(21); } }

    [EntityCommand(Id = "setSwitch22Value")]
    public void SetSwitch22Value(bool value) { SetRowValue(21, value); }

    [EntityProperty(Id = "switch23Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch23Label { get { return RowName[22]; } }

    [EntityProperty(Id = "switch23Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch23Status { get { return RowStatusText[22]; } }

    [EntityProperty(Id = "switch23Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch23Value { get { return _rowOn[22]; } }

    [EntityProperty(Id = "switch23Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch23Visible { get { return RowVisible(22); } }

    [EntityCommand(Id = "setSwitch23Value")]
    public void SetSwitch23Value(bool value) { SetRowValue(22, value); }

    [EntityProperty(Id = "switch24Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch24Label { get { return RowName[23]; } }

    [EntityProperty(Id = "switch24Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch24Status { get { return RowStatusText[23]; } }

    [EntityProperty(Id = "switch24Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch24Value { get { return _rowOn[23]; } }

    [EntityProperty(Id = "switch24Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch24Visible { get { return RowVisible(23); } }

    /// <summary>
    /// Like every row command, this leaves _rowOn untouched; the toggle the UI ends up showing
    /// comes from a member update or a later push.
    /// </summary>
    [EntityCommand(Id = "setSwitch24Value")]
    public void SetSwitch24Value(bool value) { SetRowValue(23, value); }

    [EntityProperty(Id = "switch25Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch25Label { get { return RowName[24]; } }

    [EntityProperty(Id = "switch25Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch25Status { get { return RowStatusText[24]; } }

    [EntityProperty(Id = "switch25Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch25Value { get { return _rowOn[24]; } }

    [EntityProperty(Id = "switch25Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch25Visible { get { return RowVisible(24); } }

    [EntityCommand(Id = "setSwitch25Value")]
    public void SetSwitch25Value(bool value) { SetRowValue(24, value); }

    [EntityProperty(Id = "switch26Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch26Label { get { return RowName[25]; } }

    [EntityProperty(Id = "switch26Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch26Status { get { return RowStatusText[25]; } }

    [EntityProperty(Id = "switch26Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch26Value { get { return _rowOn[25]; } }

    [EntityProperty(Id = "switch26Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch26Visible { get { return RowVisible(25); } }

    [EntityCommand(Id = "setSwitch26Value")]
    public void SetSwitch26Value(bool value) { SetRowValue(25, value); }

    [EntityProperty(Id = "switch27Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch27Label { get { return RowName[26]; } }

    [EntityProperty(Id = "switch27Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch27Status { get { return RowStatusText[26]; } }

    [EntityProperty(Id = "switch27Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch27Value { get { return _rowOn[26]; } }

    [EntityProperty(Id = "switch27Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch27Visible { get { return RowVisible(26); } }

    [EntityCommand(Id = "setSwitch27Value")]
    public void SetSwitch27Value(bool value) { SetRowValue(26, value); }

    [EntityProperty(Id = "switch28Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch28Label { get { return RowName[27]; } }

    [EntityProperty(Id = "switch28Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch28Status { get { return RowStatusText[27]; } }

    [EntityProperty(Id = "switch28Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch28Value { get { return _rowOn[27]; } }

    [EntityProperty(Id = "switch28Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch28Visible { get { return RowVisible(27); } }

    [EntityCommand(Id = "setSwitch28Value")]
    public void SetSwitch28Value(bool value) { SetRowValue(27, value); }

    [EntityProperty(Id = "switch29Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch29Label { get { return RowName[28]; } }

    [EntityProperty(Id = "switch29Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch29Status { get { return RowStatusText[28]; } }

    [EntityProperty(Id = "switch29Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch29Value { get { return _rowOn[28]; } }

    [EntityProperty(Id = "switch29Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch29Visible { get { return RowVisible(28); } }

    [EntityCommand(Id = "setSwitch29Value")]
    public void SetSwitch29Value(bool value) { SetRowValue(28, value); }

    /// <summary>
    /// Row 30 reads index 29, the highest index any getter here uses, so these getters stay in
    /// range only if the row arrays, sized MaxMembers for _rowOn, hold at least thirty entries.
    /// </summary>
    [EntityProperty(Id = "switch30Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch30Label { get { return RowName[29]; } }

    [EntityProperty(Id = "switch30Status")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Switch30Status { get { return RowStatusText[29]; } }

    /// <summary>
    /// A Value notification for row 30 comes either from SetRow on a change or from PushRowValues
    /// when Count reaches 30.
    /// </summary>
    [EntityProperty(Id = "switch30Value")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch30Value { get { return _rowOn[29]; } }

    [EntityProperty(Id = "switch30Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Switch30Visible { get { return RowVisible(29); } }

    /// <summary>
    /// The last row command: it sends only when Count exceeds 29, that is when all thirty rows are
    /// in use.
    /// </summary>
    [EntityCommand(Id = "setSwitch30Value")]
    public void SetSwitch30Value(bool value) { SetRowValue(29, value); }
}
