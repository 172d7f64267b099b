/*
 * Shows a group of HaSelect members as numbered UI rows, each with a label, a visibility flag, an
 * option list and a command that picks an option. SetRows takes the full member list, binds row i
 * to member i and clears the unused rows. UpdateMember refreshes only the row that owns a changed
 * member. Both paths go through PushRow, which writes the row's status into the shared
 * RowStatusText array and raises change notifications only when the cached label or options
 * differ. They then call UpdateSummary, which reads RowStatusText to build the tile text. Commands
 * flow the other way, from the per-row command methods through SelectRowOption to the bound
 * member's SelectOption.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

/// <summary>
/// A "Home Assistant Select Group" — up to 30 input selects rendered as a
/// vertical stack of pickers.
///
/// The group's status line shows up to 3 of the rows' current values on the tile.
/// </summary>
public class HaSelectGroup : HaGroup
{
    public const string UiDefinitionFile = "SelectGroup.xml";

    /// <summary>
    /// Cap on how many row values UpdateSummary puts on the tile; rows past the third non-blank
    /// value are not shown there.
    /// </summary>
    private const int SummaryValues = 3;

    /// <summary>
    /// Row-to-member binding, indexed from 0, while the UI IDs count from 1. A null entry marks an
    /// empty row, and SelectRowOption and PushRow both treat it as having no member.
    /// </summary>
    private readonly HaSelect[] _rowSelect = new HaSelect[MaxMembers];
    /// <summary>
    /// Last label sent to the UI for each row. PushRow compares against it to skip duplicate
    /// notifications, and the SelectNLabel getters return it directly.
    /// </summary>
    private readonly string[] _rowLabel = new string[MaxMembers];
    /// <summary>
    /// Last option array sent for each row, kept and compared the same way as _rowLabel and
    /// returned by the SelectNOptions getters.
    /// </summary>
    private readonly SelectOptionItem[][] _rowOptions = new SelectOptionItem[MaxMembers][];

    /// <summary>
    /// Passes GroupKind.Selects and the "icSettings" icon to the base class; UpdateSummary sends
    /// the same icon name each time it sets the tile.
    /// </summary>
    public HaSelectGroup(string controllerId, string name, Func<IList<string>, string, bool> send,
                         string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, GroupKind.Selects, name, send, uiDefinitionPath, logger, "icSettings")
    {
        // Seeds every row with an empty label and an empty option array, so the getters never
        // return null before the first SetRows. Because the cached label is already "", a row that
        // stays empty raises no label notification on its first push.
        for (int i = 0; i < MaxMembers; i++)
        {
            _rowLabel[i] = "";
            _rowOptions[i] = new SelectOptionItem[0];
        }
    }

    /// <summary>
    /// Rebinds every row, not just the rows that changed. Row i takes members[i]; rows past
    /// members.Count are reset to empty, so a shorter list clears the trailing rows. For example,
    /// going from 5 members to 3 empties rows 4 and 5.
    /// </summary>
    protected override void SetRows(List<KeyValuePair<string, IGroupMember>> members)
    {
        for (int i = 0; i < MaxMembers; i++)
        {
            // The "as" cast turns any member that is not an HaSelect into an empty row, the same
            // as a missing member.
            var sel = i < members.Count ? members[i].Value as HaSelect : null;
            // Visibility is sampled before the row's entity, name and status are replaced and
            // checked again afterwards. This way "selectNVisible" is raised only when the row
            // actually flips between shown and hidden.
            bool wasVisible = RowVisible(i);
            _rowSelect[i] = sel;
            // RowEntity and RowName are base-class arrays; an empty row gets "" in both rather
            // than null.
            RowEntity[i] = sel != null ? sel.EntityId : "";
            RowName[i] = sel != null ? members[i].Key : "";
            // PushRow runs before the second visibility read, so RowVisible sees this row's new
            // status text as well as its new entity and name.
            PushRow(i);
            if (RowVisible(i) != wasVisible)
                base.NotifyPropertyChanged("select" + (i + 1) + "Visible",
                    new DriverEntityValue(RowVisible(i)));
        }
        // The tile summary is rebuilt once, after all rows are settled, instead of once per row.
        UpdateSummary();
    }

    /// <summary>
    /// Called when a single member changes. Only that member's row is pushed, and then the summary
    /// is rebuilt, because the changed value may be one of the first three shown on the tile.
    /// </summary>
    protected override void UpdateMember(IGroupMember member)
    {
        int row = RowOf(member);
        // RowOf returns a negative index for a member that is not bound to any row, and such
        // updates are dropped.
        if (row < 0)
            return;
        PushRow(row);
        UpdateSummary();
    }

    #region Selects rows (up to 30)

    /// <summary>
    /// Returns the cached label, which is the last value PushRow sent, not a value freshly built
    /// from the member.
    /// </summary>
    private string RowLabel(int i) { return _rowLabel[i]; }

    private SelectOptionItem[] RowOptions(int i) { return _rowOptions[i]; }

    /// <summary>
    /// Target of every SelectNOption command. A row index at or beyond Count, or a row with no
    /// bound select, makes the command a silent no-op.
    /// </summary>
    private void SelectRowOption(int i, string option)
    {
        var sel = i < Count ? _rowSelect[i] : null;
        if (sel != null)
        {
            // Logged before forwarding, so a command that reaches a member shows up in the debug
            // log even if SelectOption does nothing with it.
            Log.Debug("CH -> " + sel.EntityId + " (select group \"" + Name + "\")");
            sel.SelectOption(option);
        }
    }

    /// <summary>
    /// Pushes one select row to the UI: the "selectN<Prop>" IDs (1-based UI row).
    /// Label = the member's name, with the current value (" · value") when the
    /// member has a status; options = the member's options.
    /// </summary>
    private void PushRow(int i)
    {
        // The row number used in the property IDs is 1-based: index 0 becomes "select1Label",
        // "select1Options" and so on. These strings must match the EntityProperty IDs below.
        string row = (i + 1).ToString();
        var sel = _rowSelect[i];
        // A null member status is stored as "". UpdateSummary reads this array, so PushRow has to
        // run before UpdateSummary for the tile to reflect the new value.
        RowStatusText[i] = sel != null ? (sel.Status ?? "") : "";

        // With a status the label reads name · status, for example "Mode" with status "Eco" gives
        // "Mode · Eco". With an empty status it is just the name, and an empty row gets "".
        string label = RowStatusText[i].Length > 0 ? RowName[i] + " · " + RowStatusText[i] : RowName[i];
        // Uses string equality, so pushing an unchanged label, for example on an UpdateMember call
        // where only the options changed, sends no notification.
        if (label != _rowLabel[i])
        {
            _rowLabel[i] = label;
            base.NotifyPropertyChanged("select" + row + "Label", new DriverEntityValue(label));
        }

        // An empty row gets a freshly created zero-length array.
        var options = sel != null ? sel.Options : new SelectOptionItem[0];
        // This compares array references, not contents. A new array instance counts as a change
        // and is sent again even if its items are the same, so whether unchanged options are
        // re-sent depends on whether sel.Options returns the same instance.
        if (options != _rowOptions[i])
        {
            _rowOptions[i] = options;
            // The array is converted for the UI by HaSelect.OptionsValue, while the getter hands
            // out the cached array itself.
            base.NotifyPropertyChanged("select" + row + "Options",
                HaSelect.OptionsValue(options));
        }
    }

    #endregion

    // Tile status line — the first non-blank row values joined with " · "
    // (at most 3).
    private void UpdateSummary()
    {
        // Scans rows in order and stops as soon as SummaryValues values are collected or the rows
        // run out. Only rows below Count are considered.
        var values = new List<string>();
        for (int i = 0; i < Count && values.Count < SummaryValues; i++)
        {
            var v = RowStatusText[i];
            // Blank statuses are skipped, not shown as gaps. For example, statuses "", "Eco",
            // "Auto", "On" give "Eco · Auto · On".
            if (v.Length > 0)
                values.Add(v);
        }
        // With no non-blank status, Join on an empty array yields "", so the tile text is cleared
        // rather than keeping the old value.
        SetTile(string.Join(" · ", values.ToArray()), "icSettings");
    }

    #region UI properties and commands (30 rows)

    /// <summary>
    /// Each UI row N has four members: Label, Visible and Options properties plus an Option
    /// command. Their IDs carry N while their accessors pass N − 1. The IDs must stay in step with
    /// the strings built in PushRow and SetRows, or change notifications will not reach these
    /// properties.
    /// </summary>
    [EntityProperty(Id = "select1Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select1Label { get { return RowLabel(0); } }

    /// <summary>
    /// Visibility itself comes from the base class. This getter only exposes it under the row's ID,
    /// which SetRows notifies when the value flips.
    /// </summary>
    [EntityProperty(Id = "select1Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select1Visible { get { return RowVisible(0); } }

    /// <summary>
    /// Returns the cached array from the last PushRow, so the UI reads the same options it was last
    /// notified about.
    /// </summary>
    [EntityProperty(Id = "select1Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select1Options { get { return RowOptions(0); } }

    /// <summary>
    /// The command passes the chosen option string through unchanged. Row 1 with no bound member,
    /// or beyond Count, ignores it.
    /// </summary>
    [EntityCommand(Id = "select1Option")]
    public void Select1Option(string option) { SelectRowOption(0, option); }

    [EntityProperty(Id = "select2Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select2Label { get { return RowLabel(1); } }

    [EntityProperty(Id = "select2Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select2Visible { get { return RowVisible(1); } }

    [EntityProperty(Id = "select2Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select2Options { get { return RowOptions(1); } }

    [EntityCommand(Id = "select2Option")]
    public void Select2Option(string option) { SelectRowOption(1, option); }

    [EntityProperty(Id = "select3Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select3Label { get { return RowLabel(2); } }

    [EntityProperty(Id = "select3Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select3Visible { get { return RowVisible(2); } }

    [EntityProperty(Id = "select3Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select3Options { get { return RowOptions(2); } }

    [EntityCommand(Id = "select3Option")]
    public void Select3Option(string option) { SelectRowOption(2, option); }

    [EntityProperty(Id = "select4Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select4Label { get { return RowLabel(3); } }

    [EntityProperty(Id = "select4Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select4Visible { get { return RowVisible(3); } }

    [EntityProperty(Id = "select4Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select4Options { get { return RowOptions(3); } }

    [EntityCommand(Id = "select4Option")]
    public void Select4Option(string option) { SelectRowOption(3, option); }

    [EntityProperty(Id = "select5Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select5Label { get { return RowLabel(4); } }

    [EntityProperty(Id = "select5Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select5Visible { get { return RowVisible(4); } }

    [EntityProperty(Id = "select5Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select5Options { get { return RowOptions(4); } }

    [EntityCommand(Id = "select5Option")]
    public void Select5Option(string option) { SelectRowOption(4, option); }

    [EntityProperty(Id = "select6Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select6Label { get { return RowLabel(5); } }

    [EntityProperty(Id = "select6Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select6Visible { get { return RowVisible(5); } }

    [EntityProperty(Id = "select6Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select6Options { get { return RowOptions(5); } }

    [EntityCommand(Id = "select6Option")]
    public void Select6Option(string option) { SelectRowOption(5, option); }

    [EntityProperty(Id = "select7Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select7Label { get { return RowLabel(6); } }

    [EntityProperty(Id = "select7Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select7Visible { get { return RowVisible(6); } }

    [EntityProperty(Id = "select7Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select7Options { get { return RowOptions(6); } }

    [EntityCommand(Id = "select7Option")]
    public void Select7Option(string option) { SelectRowOption(6, option); }

    [EntityProperty(Id = "select8Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select8Label { get { return RowLabel(7); } }

    [EntityProperty(Id = "select8Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select8Visible { get { return RowVisible(7); } }

    [EntityProperty(Id = "select8Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select8Options { get { return RowOptions(7); } }

    [EntityCommand(Id = "select8Option")]
    public void Select8Option(string option) { SelectRowOption(7, option); }

    [EntityProperty(Id = "select9Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select9Label { get { return RowLabel(8); } }

    [EntityProperty(Id = "select9Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select9Visible { get { return RowVisible(8); } }

    [EntityProperty(Id = "select9Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select9Options { get { return RowOptions(8); } }

    [EntityCommand(Id = "select9Option")]
    public void Select9Option(string option) { SelectRowOption(8, option); }

    /// <summary>
    /// Row 10 follows the same pattern, with index 9 behind every accessor.
    /// </summary>
    [EntityProperty(Id = "select10Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select10Label { get { return RowLabel(9); } }

    [EntityProperty(Id = "select10Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select10Visible { get { return RowVisible(9); } }

    [EntityProperty(Id = "select10Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select10Options { get { return RowOptions(9); } }

    /// <summary>
    /// As with every row, choosing an option here only reaches the member bound at index 9; changes
    /// in the UI come back through UpdateMember and PushRow, not from this call.
    /// </summary>
    [EntityCommand(Id = "select10Option")]
    public void Select10Option(string option) { SelectRowOption(9, option); }

    [EntityProperty(Id = "select11Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select11Label { get { return RowLabel(10); } }

    [EntityProperty(Id = "select11Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select11Visible { get { return RowVisible(10); } }

    [EntityProperty(Id = "select11Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select11Options { get { return RowOptions(10); } }

    [EntityCommand(Id = "select11Option")]
    public void Select11Option(string option) { SelectRowOption(10, option); }

    [EntityProperty(Id = "select12Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select12Label { get { return RowLabel(11); } }

    [EntityProperty(Id = "select12Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select12Visible { get { return RowVisible(11); } }

    [EntityProperty(Id = "select12Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select12Options { get { return RowOptions(11); } }

    [EntityCommand(Id = "select12Option")]
    public void Select12Option(string option) { SelectRowOption(11, option); }

    [EntityProperty(Id = "select13Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select13Label { get { return RowLabel(12); } }

    [EntityProperty(Id = "select13Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select13Visible { get { return RowVisible(12); } }

    [EntityProperty(Id = "select13Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select13Options { get { return RowOptions(12); } }

    [EntityCommand(Id = "select13Option")]
    public void Select13Option(string option) { SelectRowOption(12, option); }

    [EntityProperty(Id = "select14Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select14Label { get { return RowLabel(13); } }

    [EntityProperty(Id = "select14Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select14Visible { get { return RowVisible(13); } }

    [EntityProperty(Id = "select14Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select14Options { get { return RowOptions(13); } }

    [EntityCommand(Id = "select14Option")]
    public void Select14Option(string option) { SelectRowOption(13, option); }

    [EntityProperty(Id = "select15Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select15Label { get { return RowLabel(14); } }

    [EntityProperty(Id = "select15Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select15Visible { get { return RowVisible(14); } }

    [EntityProperty(Id = "select15Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select15Options { get { return RowOptions(14); } }

    [EntityCommand(Id = "select15Option")]
    public void Select15Option(string option) { SelectRowOption(14, option); }

    [EntityProperty(Id = "select16Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select16Label { get { return RowLabel(15); } }

    [EntityProperty(Id = "select16Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select16Visible { get { return RowVisible(15); } }

    [EntityProperty(Id = "select16Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select16Options { get { return RowOptions(15); } }

    [EntityCommand(Id = "select16Option")]
    public void Select16Option(string option) { SelectRowOption(15, option); }

    [EntityProperty(Id = "select17Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select17Label { get { return RowLabel(16); } }

    [EntityProperty(Id = "select17Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select17Visible { get { return RowVisible(16); } }

    [EntityProperty(Id = "select17Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select17Options { get { return RowOptions(16); } }

    [EntityCommand(Id = "select17Option")]
    public void Select17Option(string option) { SelectRowOption(16, option); }

    [EntityProperty(Id = "select18Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select18Label { get { return RowLabel(17); } }

    [EntityProperty(Id = "select18Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select18Visible { get { return RowVisible(17); } }

    [EntityProperty(Id = "select18Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select18Options { get { return RowOptions(17); } }

    [EntityCommand(Id = "select18Option")]
    public void Select18Option(string option) { SelectRowOption(17, option); }

    [EntityProperty(Id = "select19Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select19Label { get { return RowLabel(18); } }

    [EntityProperty(Id = "select19Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select19Visible { get { return RowVisible(18); } }

    [EntityProperty(Id = "select19Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select19Options { get { return RowOptions(18); } }

    [EntityCommand(Id = "select19Option")]
    public void Select19Option(string option) { SelectRowOption(18, option); }

    /// <summary>
    /// Row 20 maps to index 19, and its IDs are among those SetRows and PushRow build from (i + 1).
    /// </summary>
    [EntityProperty(Id = "select20Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select20Label { get { return RowLabel(19); } }

    [EntityProperty(Id = "select20Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select20Visible { get { return RowVisible(19); } }

    [EntityProperty(Id = "select20Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select20Options { get { return RowOptions(19); } }

    /// <summary>
    /// Forwards to index 19, so a mismatch between this index and the ID would send the choice to a
    /// different member.
    /// </summary>
    [EntityCommand(Id = "select20Option")]
    public void Select20Option(string option) { SelectRowOption(19, option); }

    [EntityProperty(Id = "select21Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select21Label { get { return RowLabel(20); } }

    [EntityProperty(Id = "select21Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select21Visible { get { return RowVisible(20); } }

    [EntityProperty(Id = "select21Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select21Options { get { return RowOptions(20); } }

    [EntityCommand(Id = "select21Option")]
    public void Select21Option(string option) { SelectRowOption(20, option); }

    [EntityProperty(Id = "select22Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select22Label { get { return RowLabel(21); } }

    [EntityProperty(Id = "select22Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select22Visible { get { return RowVisible(21); } }

    [EntityProperty(Id = "select22Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select22Options { get { return RowOptions(21); } }

    [EntityCommand(Id = "select22Option")]
    public void Select22Option(string option) { SelectRowOption(21, option); }

    [EntityProperty(Id = "select23Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select23Label { get { return RowLabel(22); } }

    [EntityProperty(Id = "select23Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select23Visible { get { return RowVisible(22); } }

    [EntityProperty(Id = "select23Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select23Options { get { return RowOptions(22); } }

    [EntityCommand(Id = "select23Option")]
    public void Select23Option(string option) { SelectRowOption(22, option); }

    [EntityProperty(Id = "select24Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select24Label { get { return RowLabel(23); } }

    [EntityProperty(Id = "select24Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select24Visible { get { return RowVisible(23); } }

    [EntityProperty(Id = "select24Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select24Options { get { return RowOptions(23); } }

    [EntityCommand(Id = "select24Option")]
    public void Select24Option(string option) { SelectRowOption(23, option); }

    [EntityProperty(Id = "select25Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select25Label { get { return RowLabel(24); } }

    [EntityProperty(Id = "select25Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select25Visible { get { return RowVisible(24); } }

    [EntityProperty(Id = "select25Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select25Options { get { return RowOptions(24); } }

    [EntityCommand(Id = "select25Option")]
    public void Select25Option(string option) { SelectRowOption(24, option); }

    [EntityProperty(Id = "select26Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select26Label { get { return RowLabel(25); } }

    [EntityProperty(Id = "select26Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select26Visible { get { return RowVisible(25); } }

    [EntityProperty(Id = "select26Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select26Options { get { return RowOptions(25); } }

    [EntityCommand(Id = "select26Option")]
    public void Select26Option(string option) { SelectRowOption(25, option); }

    [EntityProperty(Id = "select27Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select27Label { get { return RowLabel(26); } }

    [EntityProperty(Id = "select27Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select27Visible { get { return RowVisible(26); } }

    [EntityProperty(Id = "select27Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select27Options { get { return RowOptions(26); } }

    [EntityCommand(Id = "select27Option")]
    public void Select27Option(string option) { SelectRowOption(26, option); }

    [EntityProperty(Id = "select28Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select28Label { get { return RowLabel(27); } }

    [EntityProperty(Id = "select28Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select28Visible { get { return RowVisible(27); } }

    [EntityProperty(Id = "select28Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select28Options { get { return RowOptions(27); } }

    [EntityCommand(Id = "select28Option")]
    public void Select28Option(string option) { SelectRowOption(27, option); }

    [EntityProperty(Id = "select29Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select29Label { get { return RowLabel(28); } }

    [EntityProperty(Id = "select29Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select29Visible { get { return RowVisible(28); } }

    [EntityProperty(Id = "select29Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select29Options { get { return RowOptions(28); } }

    [EntityCommand(Id = "select29Option")]
    public void Select29Option(string option) { SelectRowOption(28, option); }

    /// <summary>
    /// Row 30 is index 29. Adding rows needs a matching set of four members here and room for them
    /// in the MaxMembers-sized arrays.
    /// </summary>
    [EntityProperty(Id = "select30Label")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Select30Label { get { return RowLabel(29); } }

    [EntityProperty(Id = "select30Visible")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Select30Visible { get { return RowVisible(29); } }

    [EntityProperty(Id = "select30Options")]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public SelectOptionItem[] Select30Options { get { return RowOptions(29); } }

    /// <summary>
    /// Last command. Like the others it is dropped when fewer than 30 members are bound.
    /// </summary>
    [EntityCommand(Id = "select30Option")]
    public void Select30Option(string option) { SelectRowOption(29, option); }
    #endregion
}
