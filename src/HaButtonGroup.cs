/*
 * Exposes numbered touchpanel rows for a group of button entities, each with a label, a visibility
 * flag and a press command. SetRows places the group's ordered members into rows by position and
 * blanks the rest, while UpdateMember refreshes one member's row in place. Both go through SetRow,
 * which writes the row arrays held by the base class. SetRow raises change notifications only for
 * label and visibility values that actually changed. The numbered properties read those same
 * arrays on demand, and each press command forwards its row index to the base class's SendRow.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

/// <summary>
/// The group entity + touchpanel extension for HA `button`-domain entities.
/// Each row is a touchpanel group join set (label, visible, press) and goes
/// blank/hidden when no member occupies the slot.
/// Buttons carry no state, so there are no status joins.
/// </summary>
public class HaButtonGroup : HaGroup
{
    /// <summary>
    /// Carries only the UI definition's file name; the constructor receives a path separately
    /// through uiDefinitionPath and hands that to the base class.
    /// </summary>
    public const string UiDefinitionFile = "ButtonGroup.xml";

    /// <summary>
    /// Passes the arguments through unchanged and fixes the group kind to GroupKind.Buttons and the
    /// icon name to "icGenericDeviceOn"; this class declares no instance fields, so all row state
    /// lives in the base class.
    /// </summary>
    public HaButtonGroup(string controllerId, string name,
        System.Func<System.Collections.Generic.IList<string>, string, bool> send,
        string uiDefinitionPath, Crestron.DeviceDrivers.SDK.IComponentLogger logger)
        : base(controllerId, GroupKind.Buttons, name, send,
               uiDefinitionPath, logger, "icGenericDeviceOn") { }

    /// <summary>All 30 slots always: member in slot, otherwise blanked/hidden.</summary>
    protected override void SetRows(List<KeyValuePair<string, IGroupMember>> members)
    {
        // Walks every slot up to MaxMembers rather than just the members, so rows left over from a
        // longer previous list are cleared, and members past MaxMembers get no row. With three
        // members, rows 0 to 2 take them in list order and rows 3 onward are blanked. The list
        // must not be null, since Count is read on each pass.
        for (int i = 0; i < MaxMembers; i++)
        {
            // Past the end of the list the default pair stands in, whose Value is null, so the
            // cast below yields null and the row is blanked.
            var entry = i < members.Count ? members[i] : default(KeyValuePair<string, IGroupMember>);
            // A member that is not an HaButton also yields null here and gets a blank row, though
            // it still occupies its slot position.
            var button = entry.Value as HaButton;
            // The row's name comes from the pair's key, not from the button, and UpdateMember
            // later reuses it; blanking passes empty strings so RowLabel gives "" for that slot.
            if (button != null) SetRow(i, button.EntityId, entry.Key, button.Status);
            else SetRow(i, "", "", "");
        }
    }

    /// <summary>Refreshes the member's row with its current status.</summary>
    protected override void UpdateMember(IGroupMember member)
    {
        // Only HaButton members found in a row are refreshed; anything else, or a member for which
        // RowOf returns a negative index, is ignored without error.
        var button = member as HaButton;
        int i = RowOf(member);
        // Keeps the name stored by SetRows in RowName[i] and refreshes only the entity id and
        // status, so a status change alters the label while the friendly name stays as it was.
        if (button != null && i >= 0) SetRow(i, button.EntityId, RowName[i], button.Status);
    }

    /// <summary>
    /// Shared by SetRows and UpdateMember as the only place in this class that writes a row, so the
    /// change checks below cover both paths.
    /// </summary>
    private void SetRow(int i, string entityId, string name, string status)
    {
        // The old label and visibility are read before the arrays are written, because both are
        // computed from those arrays; reading them afterwards would always compare equal and no
        // notification would be sent.
        bool oldVisible = RowVisible(i);
        string oldLabel = RowLabel(i);
        // The entity id is stored as given, while name and status are coerced from null to "" so
        // RowLabel can read Length and concatenate without a null check.
        RowEntity[i] = entityId;
        RowName[i] = name ?? "";
        RowStatusText[i] = status ?? "";
        // Property Ids are 1-based while rows are 0-based: row 0 notifies "button1Label" and
        // "button1Visible", matching the attributes on the numbered properties below.
        string n = (i + 1).ToString();
        // Notifications fire only on change, so re-applying the same member or blanking an already
        // blank row sends nothing. A change to the entity id alone raises no notification here
        // unless it shifts the label or visibility.
        if (RowLabel(i) != oldLabel) NotifyPropertyChanged("button" + n + "Label",
            new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue(RowLabel(i)));
        // Visibility comes from the base class's RowVisible, evaluated on the row state just
        // written, so whether a blanked row hides depends on that method rather than on anything
        // set here.
        if (RowVisible(i) != oldVisible) NotifyPropertyChanged("button" + n + "Visible",
            new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue(RowVisible(i)));
    }

    /// <summary>friendly name, then ": " and the status text when the entity has one.</summary>
    private string RowLabel(int i)
    {
        // For example, name "Garage" with status "open" gives "Garage: open", and with an empty
        // status the label is just "Garage". An empty name with a non-empty status gives ": open".
        return RowStatusText[i].Length == 0 ? RowName[i] : RowName[i] + ": " + RowStatusText[i];
    }

    /// <summary>
    /// Each numbered block binds row N-1. The Label and Visible getters compute their values from
    /// the row arrays at read time rather than storing them, and both are marked as extension UI
    /// properties.
    /// </summary>
    [EntityProperty(Id = "button1Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button1Label { get { return RowLabel(0); } }
    [EntityProperty(Id = "button1Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button1Visible { get { return RowVisible(0); } }
    /// <summary>
    /// Forwards the press for row 0 to the base class's SendRow with the action "press"; what is
    /// sent, and what happens for a blank row, is decided there.
    /// </summary>
    [EntityCommand(Id = "button1Press")]
    public void Button1Press() { SendRow(0, "press"); }
    /// <summary>
    /// Blocks 2 to 30 repeat the same pattern with the index shifted by one. Each Id must equal the
    /// name SetRow builds for that row, so a renamed Id would no longer match its change
    /// notification.
    /// </summary>
    [EntityProperty(Id = "button2Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button2Label { get { return RowLabel(1); } }
    [EntityProperty(Id = "button2Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button2Visible { get { return RowVisible(1); } }
    [EntityCommand(Id = "button2Press")]
    public void Button2Press() { SendRow(1, "press"); }
    [EntityProperty(Id = "button3Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button3Label { get { return RowLabel(2); } }
    [EntityProperty(Id = "button3Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button3Visible { get { return RowVisible(2); } }
    [EntityCommand(Id = "button3Press")]
    public void Button3Press() { SendRow(2, "press"); }
    [EntityProperty(Id = "button4Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button4Label { get { return RowLabel(3); } }
    [EntityProperty(Id = "button4Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button4Visible { get { return RowVisible(3); } }
    [EntityCommand(Id = "button4Press")]
    public void Button4Press() { SendRow(3, "press"); }
    [EntityProperty(Id = "button5Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button5Label { get { return RowLabel(4); } }
    [EntityProperty(Id = "button5Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button5Visible { get { return RowVisible(4); } }
    [EntityCommand(Id = "button5Press")]
    public void Button5Press() { SendRow(4, "press"); }
    [EntityProperty(Id = "button6Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button6Label { get { return RowLabel(5); } }
    [EntityProperty(Id = "button6Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button6Visible { get { return RowVisible(5); } }
    [EntityCommand(Id = "button6Press")]
    public void Button6Press() { SendRow(5, "press"); }
    [EntityProperty(Id = "button7Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button7Label { get { return RowLabel(6); } }
    [EntityProperty(Id = "button7Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button7Visible { get { return RowVisible(6); } }
    [EntityCommand(Id = "button7Press")]
    public void Button7Press() { SendRow(6, "press"); }
    [EntityProperty(Id = "button8Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button8Label { get { return RowLabel(7); } }
    [EntityProperty(Id = "button8Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button8Visible { get { return RowVisible(7); } }
    [EntityCommand(Id = "button8Press")]
    public void Button8Press() { SendRow(7, "press"); }
    [EntityProperty(Id = "button9Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button9Label { get { return RowLabel(8); } }
    [EntityProperty(Id = "button9Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button9Visible { get { return RowVisible(8); } }
    [EntityCommand(Id = "button9Press")]
    public void Button9Press() { SendRow(8, "press"); }
    [EntityProperty(Id = "button10Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button10Label { get { return RowLabel(9); } }
    [EntityProperty(Id = "button10Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button10Visible { get { return RowVisible(9); } }
    [EntityCommand(Id = "button10Press")]
    public void Button10Press() { SendRow(9, "press"); }
    [EntityProperty(Id = "button11Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button11Label { get { return RowLabel(10); } }
    [EntityProperty(Id = "button11Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button11Visible { get { return RowVisible(10); } }
    [EntityCommand(Id = "button11Press")]
    public void Button11Press() { SendRow(10, "press"); }
    [EntityProperty(Id = "button12Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button12Label { get { return RowLabel(11); } }
    [EntityProperty(Id = "button12Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button12Visible { get { return RowVisible(11); } }
    [EntityCommand(Id = "button12Press")]
    public void Button12Press() { SendRow(11, "press"); }
    [EntityProperty(Id = "button13Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button13Label { get { return RowLabel(12); } }
    [EntityProperty(Id = "button13Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button13Visible { get { return RowVisible(12); } }
    [EntityCommand(Id = "button13Press")]
    public void Button13Press() { SendRow(12, "press"); }
    [EntityProperty(Id = "button14Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button14Label { get { return RowLabel(13); } }
    [EntityProperty(Id = "button14Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button14Visible { get { return RowVisible(13); } }
    [EntityCommand(Id = "button14Press")]
    public void Button14Press() { SendRow(13, "press"); }
    [EntityProperty(Id = "button15Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button15Label { get { return RowLabel(14); } }
    [EntityProperty(Id = "button15Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button15Visible { get { return RowVisible(14); } }
    [EntityCommand(Id = "button15Press")]
    public void Button15Press() { SendRow(14, "press"); }
    [EntityProperty(Id = "button16Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button16Label { get { return RowLabel(15); } }
    [EntityProperty(Id = "button16Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button16Visible { get { return RowVisible(15); } }
    [EntityCommand(Id = "button16Press")]
    public void Button16Press() { SendRow(15, "press"); }
    [EntityProperty(Id = "button17Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button17Label { get { return RowLabel(16); } }
    [EntityProperty(Id = "button17Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button17Visible { get { return RowVisible(16); } }
    [EntityCommand(Id = "button17Press")]
    public void Button17Press() { SendRow(16, "press"); }
    [EntityProperty(Id = "button18Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button18Label { get { return RowLabel(17); } }
    [EntityProperty(Id = "button18Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button18Visible { get { return RowVisible(17); } }
    [EntityCommand(Id = "button18Press")]
    public void Button18Press() { SendRow(17, "press"); }
    [EntityProperty(Id = "button19Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button19Label { get { return RowLabel(18); } }
    [EntityProperty(Id = "button19Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button19Visible { get { return RowVisible(18); } }
    [EntityCommand(Id = "button19Press")]
    public void Button19Press() { SendRow(18, "press"); }
    [EntityProperty(Id = "button20Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button20Label { get { return RowLabel(19); } }
    [EntityProperty(Id = "button20Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button20Visible { get { return RowVisible(19); } }
    [EntityCommand(Id = "button20Press")]
    public void Button20Press() { SendRow(19, "press"); }
    [EntityProperty(Id = "button21Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button21Label { get { return RowLabel(20); } }
    [EntityProperty(Id = "button21Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button21Visible { get { return RowVisible(20); } }
    [EntityCommand(Id = "button21Press")]
    public void Button21Press() { SendRow(20, "press"); }
    [EntityProperty(Id = "button22Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button22Label { get { return RowLabel(21); } }
    [EntityProperty(Id = "button22Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button22Visible { get { return RowVisible(21); } }
    [EntityCommand(Id = "button22Press")]
    public void Button22Press() { SendRow(21, "press"); }
    [EntityProperty(Id = "button23Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button23Label { get { return RowLabel(22); } }
    [EntityProperty(Id = "button23Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button23Visible { get { return RowVisible(22); } }
    [EntityCommand(Id = "button23Press")]
    public void Button23Press() { SendRow(22, "press"); }
    [EntityProperty(Id = "button24Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button24Label { get { return RowLabel(23); } }
    [EntityProperty(Id = "button24Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button24Visible { get { return RowVisible(23); } }
    [EntityCommand(Id = "button24Press")]
    public void Button24Press() { SendRow(23, "press"); }
    [EntityProperty(Id = "button25Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button25Label { get { return RowLabel(24); } }
    [EntityProperty(Id = "button25Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button25Visible { get { return RowVisible(24); } }
    [EntityCommand(Id = "button25Press")]
    public void Button25Press() { SendRow(24, "press"); }
    [EntityProperty(Id = "button26Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button26Label { get { return RowLabel(25); } }
    [EntityProperty(Id = "button26Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button26Visible { get { return RowVisible(25); } }
    [EntityCommand(Id = "button26Press")]
    public void Button26Press() { SendRow(25, "press"); }
    [EntityProperty(Id = "button27Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button27Label { get { return RowLabel(26); } }
    [EntityProperty(Id = "button27Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button27Visible { get { return RowVisible(26); } }
    [EntityCommand(Id = "button27Press")]
    public void Button27Press() { SendRow(26, "press"); }
    [EntityProperty(Id = "button28Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button28Label { get { return RowLabel(27); } }
    [EntityProperty(Id = "button28Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button28Visible { get { return RowVisible(27); } }
    [EntityCommand(Id = "button28Press")]
    public void Button28Press() { SendRow(27, "press"); }
    [EntityProperty(Id = "button29Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button29Label { get { return RowLabel(28); } }
    [EntityProperty(Id = "button29Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button29Visible { get { return RowVisible(28); } }
    [EntityCommand(Id = "button29Press")]
    public void Button29Press() { SendRow(28, "press"); }
    /// <summary>
    /// The last block binds row index 29. This class declares no properties or commands for rows
    /// beyond it, so any row past 29 that SetRows fills has no binding here.
    /// </summary>
    [EntityProperty(Id = "button30Label")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string Button30Label { get { return RowLabel(29); } }
    [EntityProperty(Id = "button30Visible")] [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool Button30Visible { get { return RowVisible(29); } }
    [EntityCommand(Id = "button30Press")]
    public void Button30Press() { SendRow(29, "press"); }
}
