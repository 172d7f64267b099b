using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

/// <summary>
/// A "Number" tag: up to 30 number members (number.* and input_number.*) shown as one row each in the UX 360 app.
/// The gauge and the switch are Home Assistant levels between a member's own minimum and maximum;
/// the text input is the level as a percentage.
/// </summary>
public class HaNumberGroup : HaGroup
{
    /// <summary>The Crestron Home page.</summary>
    public const string UiDefinitionFile = "NumberGroup.xml";

    /// <summary>
    /// How long after a request the rows' switches and gauges are pushed again.
    /// </summary>
    private const int RecheckMs = 5000;

    /// <summary>How many values the tile shows after its name.</summary>
    private const int SummaryValues = 3;

    private readonly RuntimeUi _ui;
    /// <summary>
    /// Thirty fixed rows; the page's properties are registered for all of them whether or not a
    /// member fills them.
    /// </summary>
    private readonly HaNumber[] _rowNumber = new HaNumber[MaxMembers];
    private readonly RestartableTimer _recheck;
    private readonly List<string> _writableIds = new List<string>();

    public HaNumberGroup(string controllerId, string name, Func<IList<string>, string, bool> send,
                         string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, GroupKind.Numbers, name, send, uiDefinitionPath, logger, HaNumber.Icon)
    {
        AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, logger));

        _ui = new RuntimeUi("number group \"" + name + "\"", (id, p) => AddProperty(this, id, p),
                            (id, c) => AddCommand(this, id, c), (id, v) => NotifyPropertyChanged(id, v));
        _recheck = new RestartableTimer(RecheckMs, PushRowValues);

        for (int i = 0; i < MaxMembers; i++)
        {
            AddRow(i);
        }

        _ui.Registered = true;
    }

    protected override void SetRows(List<KeyValuePair<string, IGroupMember>> members)
    {
        for (int i = 0; i < MaxMembers; i++)
        {
            // Rows past the member count, or members that are not numbers, are left empty and
            // hidden.
            HaNumber number = i < members.Count ? members[i].Value as HaNumber : null;
            _rowNumber[i] = number;
            RowEntity[i] = number != null ? number.EntityId : "";
            RowName[i] = number != null ? members[i].Key : "";
            PushRow(i);
        }

        UpdateSummary();
    }

    protected override void UpdateMember(IGroupMember member)
    {
        int row = RowOf(member);
        if (row >= 0)
        {
            PushRow(row);
            UpdateSummary();
        }
    }

    private void AddRow(int i)
    {
        string n = (i + 1).ToString();
        _ui.AddText("number" + n + "Label", "");
        _ui.AddText("number" + n + "Status", "");
        _ui.AddBool("number" + n + "On", false);               // The switch
        _ui.AddNumber("number" + n + "Percent", 0, 100, 1, 0); // The gauge and the input field
        _ui.AddBool("number" + n + "Visible", false);
        // Only the switches and gauges are re-pushed later, since they are the parts the user can
        // move.
        _writableIds.Add("number" + n + "On");                 // The page's switches and inputs
        _writableIds.Add("number" + n + "Percent");
        _ui.AddSetter("number" + n + "On", DriverEntityValueType.Boolean,
                      v => RowCommand(i, delegate(HaNumber number) { number.SetOn(RuntimeUi.BoolArg(v)); }));
        _ui.AddSetter("number" + n + "Percent", DriverEntityValueType.Number,
                      v => RowCommand(i, delegate(HaNumber number) { number.SetPercent(RuntimeUi.NumberArg(v)); }));
    }

    private void PushRow(int i)
    {
        string n = (i + 1).ToString();
        HaNumber number = _rowNumber[i];
        bool used = number != null;

        // Stored per row so the tile summary can be built without asking the members again.
        RowStatusText[i] = used ? (number.Status ?? "") : "";   // The value the page and the summary show

        _ui.PushText("number" + n + "Label", RowName[i]);
        _ui.PushText("number" + n + "Status", RowStatusText[i]);
        _ui.PushBool("number" + n + "On", used && number.IsAboveMin);
        _ui.PushNumber("number" + n + "Percent", used ? number.Percent : 0);
        _ui.PushBool("number" + n + "Visible", used);           // The blank spare rows stay hidden
    }

    /// <summary>Sends a member's command and schedules the rows' refresh.</summary>
    private void RowCommand(int i, Action<HaNumber> command)
    {
        // A setter from a row beyond the current members, or an empty row, does nothing.
        HaNumber number = i < Count ? _rowNumber[i] : null;
        if (number == null) { return; }
        Log.Debug("CH -> " + number.EntityId + " (number group \"" + Name + "\")");
        command(number);
        // One shared timer, so many quick row changes give a single refresh five seconds after the
        // last.
        _recheck.Restart();
    }

    /// <summary>Pushes the switches and the gauges again.</summary>
    private void PushRowValues()
    {
        try
        {
            using (PropertyChangeTracker.StartBatchedUpdate())
            {
                _ui.Repush(_writableIds);
            }
        }
        catch (Exception exception)
        {
            Log.Error("Refreshing number group \"" + Name + "\" FAILED: " + exception.Message);
        }
    }

    /// <summary>The tile: the group's name and the first values.</summary>
    private void UpdateSummary()
    {
        var shown = new List<string>();
        // Takes the first three rows that have a value, skipping rows with no status yet, joined
        // with " · ".
        for (int i = 0; i < Count && shown.Count < SummaryValues; i++)
        {
            if (RowStatusText[i].Length > 0) { shown.Add(RowStatusText[i]); }
        }
        SetTile(string.Join(" · ", shown.ToArray()), HaNumber.Icon);
    }
}
