/*
 * Presents a group of cover entities as one tile with numbered slot rows, turning membership and
 * member changes into change notifications and tile commands into cover service calls. SetRows
 * fills every slot from the membership list and UpdateMember refreshes a single slot. Both go
 * through SetRow, which writes the shared row arrays, and then through UpdateSummary, which
 * derives the tile status, group icons and CanStop from those same arrays. Valve groups also keep
 * slider primitives per slot on a runtime UI. Slider writes run the member's SetOpen or
 * SetPosition and restart a timer that re-pushes the writable slider values once RecheckMs pass
 * with no new command.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Collections.Generic;

/// <summary>
/// A ganged group of cover-class entities - window shades (and blinds) or valves - driven
/// as one: openall/closeall/stopall, plus open/stop/close per slot.
/// </summary>
/// <remarks>
/// The group has a fixed set of 30 row slots. A row with no entity reports a blank label
/// and is not visible. Valve groups also get a slider row per slot on the runtime UI.
/// </remarks>
public class HaShadeGroup : HaGroup
{
    /// <summary>
    /// Per-slot stop capability, indexed like the base row arrays. StopAll filters on it,
    /// UpdateSummary ORs it into CanStop, and the shadeNCanStop getters read it.
    /// </summary>
    private readonly bool[] _rowCanStop = new bool[MaxMembers];
    /// <summary>
    /// Per-slot water flag taken from the member's IsSprinklerValve. In valve groups it selects
    /// sprinkler icons over generic device icons, and it feeds the all-water test in UpdateSummary.
    /// </summary>
    private readonly bool[] _rowWater = new bool[MaxMembers];
    /// <summary>
    /// Fixed at construction from the group kind. It decides which icon family IconOf returns and
    /// whether the runtime UI, the timer and the slider primitives exist at all.
    /// </summary>
    private readonly bool _valves;
    /// <summary>
    /// Created only for valve groups and left null for shade groups. Every use must therefore sit
    /// behind the _valves check, or in a setter that only valve groups register.
    /// </summary>
    private readonly RuntimeUi _ui;
    /// <summary>
    /// The HaShade behind each slot, or null when the slot is empty or its member is not an
    /// HaShade. Slider pushes and slider commands read the member from here, not from the base
    /// class.
    /// </summary>
    private readonly HaShade[] _rowShade = new HaShade[MaxMembers];
    /// <summary>
    /// Quiet period in milliseconds between the last slider command and the next re-push of the
    /// writable slider values.
    /// </summary>
    const int RecheckMs = 5000;
    /// <summary>
    /// Every slider command restarts it, so a burst of commands leads to a single PushSliderValues
    /// call after the last one. It is null for shade groups.
    /// </summary>
    private readonly RestartableTimer _recheck;
    /// <summary>
    /// Ids of the On and Percent primitives, two per slot in slot order. AddSliderRow builds the
    /// list and PushSliderValues re-pushes it as a whole.
    /// </summary>
    private readonly List<string> _writableIds = new List<string>();

    /// <summary>
    /// UI definition used for shade-group instances.
    /// </summary>
    public const string UiDefinitionFile = "ShadeGroup.xml";
    /// <summary>
    /// UI definition for valve groups: the shade group UI with a slider row per slot.
    /// Used instead of <see cref="UiDefinitionFile"/> for valve-group instances.
    /// </summary>
    public const string ValveUiDefinitionFile = "ValveGroup.xml";

    /// <summary>
    /// Creates the group. A valve group also registers the property-set command and
    /// a slider row for every slot on its runtime UI.
    /// </summary>
    public HaShadeGroup(string controllerId, GroupKind kind, string name,
        Func<IList<string>, string, bool> send, string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, kind, name, send, uiDefinitionPath, logger,
            kind == GroupKind.Valves ? "icGenericDeviceOn" : "icShadesOpen")
    {
        // Must be assigned before the IconOf calls below, because IconOf reads it to choose
        // between shade icons and device icons.
        _valves = kind == GroupKind.Valves;
        // Both kinds start with the water flag off. A shade group starts with icShadesOpen and
        // icShadesClosed, and a valve group with icGenericDeviceOn and icGenericDeviceOff, until
        // UpdateSummary sees an all-water membership.
        OpenIcon = IconOf(false, false);
        CloseIcon = IconOf(false, true);
        // Shade groups stop here, so _ui and _recheck stay null and no slider primitives or
        // property-set command are registered.
        if (!_valves) return;

        // Adds the extension:setPropertyValue command. Its executor is handed GetCommand, which it
        // uses to look up commands by id.
        AddCommand(this, "extension:setPropertyValue",
            new ExtensionSetPropertyValueExecutor(GetCommand, logger));
        // The UI receives callbacks into this entity's AddProperty, AddCommand and
        // NotifyPropertyChanged. Primitives it defines therefore become properties and commands of
        // this group, and its pushes arrive as ordinary change notifications. The quoted name
        // identifies the instance.
        _ui = new RuntimeUi("valve group \"" + name + "\"",
            (id, p) => AddProperty(this, id, p),
            (id, c) => AddCommand(this, id, c),
            (id, v) => NotifyPropertyChanged(id, v));
        // PushSliderValues is the timer's callback. The timer only runs once SliderCommand
        // restarts it.
        _recheck = new RestartableTimer(RecheckMs, PushSliderValues);
        // Each slot gets its slider primitives, numbered the same way as the per-slot properties
        // declared at the end of the class.
        for (int i = 0; i < MaxMembers; i++)
        {
            AddSliderRow(i);
        }
        // Set only after the loop, once every slot's primitives and setters have been added.
        _ui.Registered = true;
    }

    /// <summary>
    /// Group-level feedback: whether at least one member can be stopped, and the
    /// open/closed icons for the group's kind.
    /// </summary>
    [EntityPropertyAttribute]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool CanStop { get; private set; }
    [EntityPropertyAttribute]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string OpenIcon { get; private set; }
    [EntityPropertyAttribute]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string CloseIcon { get; private set; }

    /// <summary>
    /// Passes no row filter, unlike StopAll, so stop capability plays no part in which members are
    /// sent open_cover.
    /// </summary>
    [EntityCommandAttribute(Id = "openAll")]
    [EntityCommandMetadataAttribute(Programmable = true)]
    public void OpenAll() { SendAll("open_cover", null); }

    /// <summary>
    /// Same path as OpenAll, with close_cover as the service name and no row filter.
    /// </summary>
    [EntityCommandAttribute(Id = "closeAll")]
    [EntityCommandMetadataAttribute(Programmable = true)]
    public void CloseAll() { SendAll("close_cover", null); }

    /// <remarks>
    /// A member that cannot be stopped is skipped.
    /// </remarks>
    [EntityCommandAttribute(Id = "stopAll")]
    [EntityCommandMetadataAttribute(Programmable = true)]
    public void StopAll()
    {
        // The predicate receives a row index and checks _rowCanStop. A row is included only if its
        // latest SetRow call gave it canStop true.
        SendAll("stop_cover", i => _rowCanStop[i]);
    }

    /// <summary>
    /// Reflects the current membership onto the rows: each slot takes its member's name,
    /// status, stop capability and water flag, or is cleared; then the slider rows and
    /// the group summary are refreshed.
    /// </summary>
    protected override void SetRows(List<KeyValuePair<string, IGroupMember>> members)
    {
        // Walks every slot, not just the members, so slots beyond the list's end are cleared and
        // lose any entity they held before.
        for (int i = 0; i < MaxMembers; i++)
        {
            // Members past MaxMembers are never reached. A member that is not an HaShade leaves
            // its slot empty, as if it were absent.
            HaShade shade = i < members.Count ? members[i].Value as HaShade : null;
            // Stored before SetRow and PushSliderRow, because the slider push reads the member
            // back from this array.
            _rowShade[i] = shade;
            if (shade != null)
            {
                // The membership key becomes the row name, not a value read from the shade.
                // UpdateMember later keeps this stored name.
                SetRow(i, shade.EntityId, members[i].Key, shade.Status,
                    shade.CanStop, shade.IsSprinklerValve);
            }
            else
            {
                // An empty entity id hides the slot, empty name and status blank its label, and
                // the false flags clear its stop capability and water icons.
                SetRow(i, "", "", "", false, false);
            }
            // Runs after SetRow so it sees the slot's new name. For shade groups it returns at
            // once.
            PushSliderRow(i);
        }
        // Called once, after every slot is written, because the counts it derives read all member
        // rows.
        UpdateSummary();
    }
    #region Live updates
    /// <summary>
    /// A member changed: refresh its row, its slider row and the group summary.
    /// </summary>
    protected override void UpdateMember(IGroupMember member)
    {
        // Members of another type are ignored, and so are members RowOf cannot place, which it
        // reports with a negative index.
        HaShade shade = member as HaShade;
        int i = RowOf(member);
        if (shade != null && i >= 0)
        {
            // Reuses the name stored by SetRows, so only the entity id, status, stop capability
            // and water flag can change here.
            SetRow(i, shade.EntityId, RowName[i], shade.Status,
                shade.CanStop, shade.IsSprinklerValve);
            PushSliderRow(i);
            UpdateSummary();
        }
    }

    /// <summary>
    /// Writes one slot into the shared row arrays and raises notifications for its label,
    /// visibility, stop capability and icons. The old values are read first because RowLabel and
    /// RowVisible derive from the arrays this method overwrites. Both SetRows and UpdateMember rely
    /// on this to avoid resending unchanged values.
    /// </summary>
    private void SetRow(int i, string entityId, string name, string status, bool canStop,bool water)
    {
        // Each property notifies alone, and each only on an actual change.
        bool wasVisible = RowVisible(i);
        string formerLabel = RowLabel(i);

        bool formerCanStop = _rowCanStop[i];
        bool formerWater = _rowWater[i];

        // entityId's Length is read below without a null check, so callers pass an empty string
        // for an empty slot, as SetRows does.
        RowEntity[i] = entityId;
        // A null name or status is stored as empty, so RowLabel and UpdateSummary can compare and
        // measure it without a null check.
        RowName[i] = name ?? "";
        RowStatusText[i] = status ?? "";
        _rowCanStop[i] = canStop;
        _rowWater[i] = water;

        // Slot ids are one-based: index 0 becomes "1", so row 0 notifies shade1Label, matching the
        // Id on Shade1Label below.
        string slot = (i + 1).ToString();
        // Example: name Porch whose status moves from Open to Closing turns the label "Porch:
        // Open" into "Porch: Closing" and notifies. A call repeating the same name and status
        // sends nothing.
        if (RowLabel(i) != formerLabel) NotifyPropertyChanged("shade" + slot + "Label",
            new DriverEntityValue(RowLabel(i)));
        // The new visibility is a non-empty entity id, compared against the value RowVisible
        // returned before the write.
        if ((entityId.Length > 0) != wasVisible) NotifyPropertyChanged("shade" + slot + "Visible",
            new DriverEntityValue(entityId.Length > 0));
        if (canStop != formerCanStop) NotifyPropertyChanged("shade" + slot + "CanStop",
            new DriverEntityValue(canStop));
        // Both icons are notified together when the water flag flips. In a shade group they keep
        // the shade icons, but the notifications are still sent.
        if (water != formerWater)
        {
            NotifyPropertyChanged("shade" + slot + "OpenIcon",
                new DriverEntityValue(RowIcon(i, false)));
            NotifyPropertyChanged("shade" + slot + "CloseIcon",
                new DriverEntityValue(RowIcon(i, true)));
        }
    }
    #endregion
    #region Valve slider rows

    /// <summary>
    /// Defines one slot's slider-row primitives on the runtime UI and binds the writable
    /// On and Percent setters to the slot's member. Valve groups only.
    /// </summary>
    private void AddSliderRow(int i)
    {
        // Uses the same one-based prefix as the per-slot properties, so index 4 gets
        // shade5Buttons, shade5Slider and so on.
        string slot = "shade" + (i + 1).ToString();
        // Buttons and Slider are visibility flags that PushSliderRow sets. All six primitives
        // start off, empty or zero.
        _ui.AddBool(slot + "Buttons", false);
        _ui.AddBool(slot + "Slider", false);
        _ui.AddText(slot + "Name", "");
        _ui.AddText(slot + "Detail", "");
        _ui.AddBool(slot + "On", false);
        // The percent primitive for the slider. PushSliderRow feeds it the member's Position, or 0
        // when the row has no analog member.
        _ui.AddNumber(slot + "Percent", 0d, 100d, 1d, 0d);
        // Only On and Percent are kept for the timed re-push. The other four primitives change
        // only through PushSliderRow.
        _writableIds.Add(slot + "On");
        _writableIds.Add(slot + "Percent");
        // The lambda captures this call's parameter i, so each slot's setter stays bound to its
        // own index across the constructor's loop.
        _ui.AddSetter(slot + "On", DriverEntityValueType.Boolean,
            v => SliderCommand(i, valve => valve.SetOpen(RuntimeUi.BoolArg(v))));
        // The incoming value is converted with NumberArg and passed to SetPosition. SliderCommand
        // drops it when the slot has no analog member.
        _ui.AddSetter(slot + "Percent", DriverEntityValueType.Number,
            v => SliderCommand(i, valve => valve.SetPosition(RuntimeUi.NumberArg(v))));
    }
    #endregion

    /// <summary>
    /// Pushes one row's slider-row state: the buttons for a member that is not analog;
    /// the slider with its name, position text, on state and percent for an analog one.
    /// A row with no member shows neither. Does nothing for shade groups.
    /// </summary>
    private void PushSliderRow(int i)
    {
        // Shade groups have no _ui, so this guard is what keeps SetRows and UpdateMember from
        // touching a null UI.
        if (!_valves) return;
        string slot = "shade" + (i + 1).ToString();
        HaShade valve = _rowShade[i];
        // analog is false for an empty slot, so the valve dereferences below are reached only when
        // valve is non-null.
        bool analog = valve != null && valve.IsAnalog;
        // Example: a two-state valve in slot 2 turns shade2Buttons on and shade2Slider off, an
        // analog one does the reverse, and an empty slot turns both off.
        _ui.PushBool(slot + "Buttons", valve != null && !analog);
        _ui.PushBool(slot + "Slider", analog);
        // Name and detail are blanked for non-analog rows, so old slider text does not linger when
        // a member is replaced or leaves.
        _ui.PushText(slot + "Name", analog ? RowName[i] : "");
        _ui.PushText(slot + "Detail", analog ? valve.PositionText : "");
        _ui.PushBool(slot + "On", analog && valve.IsOpen);
        // A row without an analog member resets its percent to 0.
        _ui.PushNumber(slot + "Percent", analog ? valve.Position : 0);
    }

    /// <summary>
    /// Common body of the two slider setters: runs the command on the row's member only
    /// if the row is within the membership and the member is analog, then restarts the
    /// re-check timer.
    /// </summary>
    private void SliderCommand(int i, Action<HaShade> command)
    {
        // A slot at or past Count counts as empty, whatever _rowShade holds for it.
        HaShade valve = i < Count ? _rowShade[i] : null;
        // Commands for missing or non-analog members are dropped without a log entry, matching the
        // hidden slider on such rows.
        if (valve == null || !valve.IsAnalog) return;
        Log.Debug("CH -> " + valve.EntityId + " (valve group \"" + Name + "\")");
        command(valve);
        // Restarted after the command, so the re-push waits RecheckMs from the most recent slider
        // change.
        _recheck.Restart();
    }

    /// <summary>
    /// Re-pushes the writable slider values in one batched update. Runs RecheckMs
    /// after the last slider command.
    /// </summary>
    private void PushSliderValues()
    {
        try
        {
            // All On and Percent values go out inside one batched update rather than as separate
            // notifications.
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                _ui.Repush(_writableIds);
            }
        }
        catch (Exception e)
        {
            // The failure is logged with the group name and not rethrown, so the timer callback
            // returns normally.
            Log.Error("Refreshing valve group \"" + Name + "\" FAILED: " + e.Message);
        }
    }

    /// <summary>
    /// The row's label: its name, followed by its status when there is one.
    /// </summary>
    private string RowLabel(int i)
    {
        // Example: name Garage with status Closed gives "Garage: Closed", an empty status gives
        // just "Garage", and a cleared slot gives an empty label.
        return RowStatusText[i].Length > 0 ? RowName[i] + ": " + RowStatusText[i] : RowName[i];
    }
    /// <summary>
    /// Backs the shadeNCanStop getters with the flag SetRow last stored.
    /// </summary>
    private bool RowCanStop(int i) {
        return _rowCanStop[i];
    }
    /// <summary>
    /// In valve groups, the row's own water flag picks sprinkler icons or generic device icons.
    /// </summary>
    private string RowIcon(int i, bool closed) {
        return IconOf(_rowWater[i], closed);
    }
    /// <summary>
    /// Shade groups ignore water and give icShadesClosed or icShadesOpen. Valve groups give
    /// icSprinklersOff or icSprinklersOn when water is set, and icGenericDeviceOff or
    /// icGenericDeviceOn otherwise.
    /// </summary>
    private string IconOf(bool water, bool closed) {
        return !_valves ? (closed ? "icShadesClosed" : "icShadesOpen")
            : water ? (closed ? "icSprinklersOff" : "icSprinklersOn")
            : (closed ? "icGenericDeviceOff" : "icGenericDeviceOn");
    }
    #region Summary row

    /// <summary>
    /// Recomputes the group summary: the tile's status text and icon, the group icons
    /// and CanStop.
    /// </summary>
    private void UpdateSummary()
    {
        // Counts come from status text alone. Any status other than Opening, Closing, Open or
        // Closed counts toward nothing.
        int openCount = 0, closedCount = 0;
        bool moving = false, canStop = false;
        // Starts false for an empty group, so an empty valve group keeps the generic device icons.
        // With members, any non-water row turns it false.
        bool allWater = Count > 0;
        // Only the first Count rows are read. SetRows places members in the lowest slots, so these
        // are the member rows.
        for (int i = 0; i < Count; i++)
        {
            string status = RowStatusText[i];
            if (status == "Opening" || status == "Closing") moving = true;
            else if (status == "Open") openCount++;
            else if (status == "Closed") closedCount++;

            canStop = canStop || _rowCanStop[i];
            allWater = allWater && _rowWater[i];
        }

        // Priority: any moving row wins, then open, then closed. Example: four members with two
        // Open and two Closed give "2 open". Four Closed give "All closed", and no recognised
        // status gives an empty text.
        string summary = moving ? "Moving"
            : openCount > 0 ? (openCount == Count ? "All open" : openCount + " open")
            : closedCount > 0 ? (closedCount == Count ? "All closed" : closedCount + " closed")
            : "";

        // Group icons reflect the whole membership: they are sprinkler icons only when every row
        // is a water valve.
        string openIcon = IconOf(allWater, false);
        string closeIcon = IconOf(allWater, true);
        // True only when every member reports Closed, and false for an empty group.
        bool allClosed = Count > 0 && closedCount == Count;
        // An all-closed sprinkler valve group shows the disabled sprinkler icon.
        SetTile(summary, allClosed && _valves && allWater ? "icSprinklersOffDisabled" :
            allClosed ? closeIcon : openIcon);

        // CloseIcon derives from the same allWater value as OpenIcon, so checking OpenIcon alone
        // detects a change to either.
        if (OpenIcon != openIcon)
        {
            OpenIcon = openIcon;
            CloseIcon = closeIcon;
            NotifyPropertyChanged("openIcon", new DriverEntityValue(openIcon));
            NotifyPropertyChanged("closeIcon", new DriverEntityValue(closeIcon));
        }
        // canStop is notified only when the OR over member rows differs from the stored value.
        if (CanStop != canStop)
        {
            CanStop = canStop;
            NotifyPropertyChanged("canStop", new DriverEntityValue(canStop));
        }
    }
    #endregion

    // Per-slot properties and commands

    [EntityPropertyAttribute(Id = "shade1Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade1Label { get { return RowLabel(0); } }
    /// <summary>
    /// Slot 1 maps to row index 0. Its properties are computed on each read from the row arrays,
    /// and SetRow notifies them under these same Ids.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade1Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade1Visible { get { return RowVisible(0); } }
    /// <summary>
    /// Reads the stop flag SetRow stored for index 0. The stop command below does not read this
    /// flag itself.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade1CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade1CanStop { get { return RowCanStop(0); } }
    /// <summary>
    /// For a shade group, both icon getters return shade icons whatever the slot's water flag.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade1OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade1OpenIcon { get { return RowIcon(0, false); } }
    [EntityPropertyAttribute(Id = "shade1CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade1CloseIcon { get { return RowIcon(0, true); } }
    /// <summary>
    /// Row commands give SendRow the zero-based index and a service name. Unlike the group
    /// commands, they carry no Programmable metadata.
    /// </summary>
    [EntityCommandAttribute(Id = "shade1Open")]
    public void Shade1Open() { SendRow(0, "open_cover"); }
    [EntityCommandAttribute(Id = "shade1Stop")]
    public void Shade1Stop() { SendRow(0, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade1Close")]
    public void Shade1Close() { SendRow(0, "close_cover"); }

    /// <summary>
    /// Slot 2 reads row index 1 and repeats slot 1's five properties and three commands one index
    /// higher.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade2Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade2Label { get { return RowLabel(1); } }
    [EntityPropertyAttribute(Id = "shade2Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade2Visible { get { return RowVisible(1); } }
    [EntityPropertyAttribute(Id = "shade2CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade2CanStop { get { return RowCanStop(1); } }
    [EntityPropertyAttribute(Id = "shade2OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade2OpenIcon { get { return RowIcon(1, false); } }
    [EntityPropertyAttribute(Id = "shade2CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade2CloseIcon { get { return RowIcon(1, true); } }
    [EntityCommandAttribute(Id = "shade2Open")]
    public void Shade2Open() { SendRow(1, "open_cover"); }
    [EntityCommandAttribute(Id = "shade2Stop")]
    public void Shade2Stop() { SendRow(1, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade2Close")]
    public void Shade2Close() { SendRow(1, "close_cover"); }

    /// <summary>
    /// Slot 3 reads index 2. Its label shows "name: status" only while index 2 holds a non-empty
    /// status.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade3Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade3Label { get { return RowLabel(2); } }
    [EntityPropertyAttribute(Id = "shade3Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade3Visible { get { return RowVisible(2); } }
    [EntityPropertyAttribute(Id = "shade3CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade3CanStop { get { return RowCanStop(2); } }
    [EntityPropertyAttribute(Id = "shade3OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade3OpenIcon { get { return RowIcon(2, false); } }
    [EntityPropertyAttribute(Id = "shade3CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade3CloseIcon { get { return RowIcon(2, true); } }
    [EntityCommandAttribute(Id = "shade3Open")]
    public void Shade3Open() { SendRow(2, "open_cover"); }
    [EntityCommandAttribute(Id = "shade3Stop")]
    public void Shade3Stop() { SendRow(2, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade3Close")]
    public void Shade3Close() { SendRow(2, "close_cover"); }

    /// <summary>
    /// Slot 4 reads index 3. It becomes visible when SetRows or UpdateMember stores a non-empty
    /// entity id there.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade4Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade4Label { get { return RowLabel(3); } }
    [EntityPropertyAttribute(Id = "shade4Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade4Visible { get { return RowVisible(3); } }
    [EntityPropertyAttribute(Id = "shade4CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade4CanStop { get { return RowCanStop(3); } }
    [EntityPropertyAttribute(Id = "shade4OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade4OpenIcon { get { return RowIcon(3, false); } }
    [EntityPropertyAttribute(Id = "shade4CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade4CloseIcon { get { return RowIcon(3, true); } }
    [EntityCommandAttribute(Id = "shade4Open")]
    public void Shade4Open() { SendRow(3, "open_cover"); }
    [EntityCommandAttribute(Id = "shade4Stop")]
    public void Shade4Stop() { SendRow(3, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade4Close")]
    public void Shade4Close() { SendRow(3, "close_cover"); }

    /// <summary>
    /// Slot 5 reads index 4. Its Open command sends open_cover for that row alone, whereas OpenAll
    /// covers the whole group.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade5Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade5Label { get { return RowLabel(4); } }
    [EntityPropertyAttribute(Id = "shade5Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade5Visible { get { return RowVisible(4); } }
    [EntityPropertyAttribute(Id = "shade5CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade5CanStop { get { return RowCanStop(4); } }
    [EntityPropertyAttribute(Id = "shade5OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade5OpenIcon { get { return RowIcon(4, false); } }
    [EntityPropertyAttribute(Id = "shade5CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade5CloseIcon { get { return RowIcon(4, true); } }
    [EntityCommandAttribute(Id = "shade5Open")]
    public void Shade5Open() { SendRow(4, "open_cover"); }
    [EntityCommandAttribute(Id = "shade5Stop")]
    public void Shade5Stop() { SendRow(4, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade5Close")]
    public void Shade5Close() { SendRow(4, "close_cover"); }

    /// <summary>
    /// Slot 6 reads index 5. Its icons switch to sprinkler icons in a valve group once index 5's
    /// water flag is set.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade6Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade6Label { get { return RowLabel(5); } }
    [EntityPropertyAttribute(Id = "shade6Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade6Visible { get { return RowVisible(5); } }
    [EntityPropertyAttribute(Id = "shade6CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade6CanStop { get { return RowCanStop(5); } }
    [EntityPropertyAttribute(Id = "shade6OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade6OpenIcon { get { return RowIcon(5, false); } }
    [EntityPropertyAttribute(Id = "shade6CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade6CloseIcon { get { return RowIcon(5, true); } }
    [EntityCommandAttribute(Id = "shade6Open")]
    public void Shade6Open() { SendRow(5, "open_cover"); }
    [EntityCommandAttribute(Id = "shade6Stop")]
    public void Shade6Stop() { SendRow(5, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade6Close")]
    public void Shade6Close() { SendRow(5, "close_cover"); }

    /// <summary>
    /// Slot 7 reads index 6. Its CanStop follows the member's stop capability as of the last SetRow
    /// for that index.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade7Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade7Label { get { return RowLabel(6); } }
    [EntityPropertyAttribute(Id = "shade7Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade7Visible { get { return RowVisible(6); } }
    [EntityPropertyAttribute(Id = "shade7CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade7CanStop { get { return RowCanStop(6); } }
    [EntityPropertyAttribute(Id = "shade7OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade7OpenIcon { get { return RowIcon(6, false); } }
    [EntityPropertyAttribute(Id = "shade7CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade7CloseIcon { get { return RowIcon(6, true); } }
    [EntityCommandAttribute(Id = "shade7Open")]
    public void Shade7Open() { SendRow(6, "open_cover"); }
    [EntityCommandAttribute(Id = "shade7Stop")]
    public void Shade7Stop() { SendRow(6, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade7Close")]
    public void Shade7Close() { SendRow(6, "close_cover"); }

    /// <summary>
    /// Slot 8 reads index 7. Like every slot, its label is empty and it is hidden whenever the
    /// membership has fewer than eight HaShade members placed.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade8Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade8Label { get { return RowLabel(7); } }
    [EntityPropertyAttribute(Id = "shade8Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade8Visible { get { return RowVisible(7); } }
    [EntityPropertyAttribute(Id = "shade8CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade8CanStop { get { return RowCanStop(7); } }
    [EntityPropertyAttribute(Id = "shade8OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade8OpenIcon { get { return RowIcon(7, false); } }
    [EntityPropertyAttribute(Id = "shade8CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade8CloseIcon { get { return RowIcon(7, true); } }
    [EntityCommandAttribute(Id = "shade8Open")]
    public void Shade8Open() { SendRow(7, "open_cover"); }
    [EntityCommandAttribute(Id = "shade8Stop")]
    public void Shade8Stop() { SendRow(7, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade8Close")]
    public void Shade8Close() { SendRow(7, "close_cover"); }

    /// <summary>
    /// Slot 9 reads index 8. Its Ids must match the "shade9" strings SetRow and AddSliderRow build
    /// from the same index.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade9Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade9Label { get { return RowLabel(8); } }
    [EntityPropertyAttribute(Id = "shade9Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade9Visible { get { return RowVisible(8); } }
    [EntityPropertyAttribute(Id = "shade9CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade9CanStop { get { return RowCanStop(8); } }
    [EntityPropertyAttribute(Id = "shade9OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade9OpenIcon { get { return RowIcon(8, false); } }
    [EntityPropertyAttribute(Id = "shade9CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade9CloseIcon { get { return RowIcon(8, true); } }
    [EntityCommandAttribute(Id = "shade9Open")]
    public void Shade9Open() { SendRow(8, "open_cover"); }
    [EntityCommandAttribute(Id = "shade9Stop")]
    public void Shade9Stop() { SendRow(8, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade9Close")]
    public void Shade9Close() { SendRow(8, "close_cover"); }

    /// <summary>
    /// Slot 10 reads index 9, the first slot whose Ids have a two-digit number, built by the same
    /// (i + 1).ToString() path.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade10Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade10Label { get { return RowLabel(9); } }
    [EntityPropertyAttribute(Id = "shade10Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade10Visible { get { return RowVisible(9); } }
    [EntityPropertyAttribute(Id = "shade10CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade10CanStop { get { return RowCanStop(9); } }
    [EntityPropertyAttribute(Id = "shade10OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade10OpenIcon { get { return RowIcon(9, false); } }
    [EntityPropertyAttribute(Id = "shade10CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade10CloseIcon { get { return RowIcon(9, true); } }
    [EntityCommandAttribute(Id = "shade10Open")]
    public void Shade10Open() { SendRow(9, "open_cover"); }
    [EntityCommandAttribute(Id = "shade10Stop")]
    public void Shade10Stop() { SendRow(9, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade10Close")]
    public void Shade10Close() { SendRow(9, "close_cover"); }

    /// <summary>
    /// Slot 11 reads index 10. Its label and visibility getters hold no state of their own and
    /// always reflect the current arrays.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade11Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade11Label { get { return RowLabel(10); } }
    [EntityPropertyAttribute(Id = "shade11Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade11Visible { get { return RowVisible(10); } }
    [EntityPropertyAttribute(Id = "shade11CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade11CanStop { get { return RowCanStop(10); } }
    [EntityPropertyAttribute(Id = "shade11OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade11OpenIcon { get { return RowIcon(10, false); } }
    [EntityPropertyAttribute(Id = "shade11CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade11CloseIcon { get { return RowIcon(10, true); } }
    [EntityCommandAttribute(Id = "shade11Open")]
    public void Shade11Open() { SendRow(10, "open_cover"); }
    [EntityCommandAttribute(Id = "shade11Stop")]
    public void Shade11Stop() { SendRow(10, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade11Close")]
    public void Shade11Close() { SendRow(10, "close_cover"); }

    /// <summary>
    /// Slot 12 reads index 11. Its Stop command sends stop_cover for that row only.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade12Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade12Label { get { return RowLabel(11); } }
    [EntityPropertyAttribute(Id = "shade12Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade12Visible { get { return RowVisible(11); } }
    [EntityPropertyAttribute(Id = "shade12CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade12CanStop { get { return RowCanStop(11); } }
    [EntityPropertyAttribute(Id = "shade12OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade12OpenIcon { get { return RowIcon(11, false); } }
    [EntityPropertyAttribute(Id = "shade12CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade12CloseIcon { get { return RowIcon(11, true); } }
    [EntityCommandAttribute(Id = "shade12Open")]
    public void Shade12Open() { SendRow(11, "open_cover"); }
    [EntityCommandAttribute(Id = "shade12Stop")]
    public void Shade12Stop() { SendRow(11, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade12Close")]
    public void Shade12Close() { SendRow(11, "close_cover"); }

    /// <summary>
    /// Slot 13 reads index 12. In a valve group its open icon is icSprinklersOn for a water valve
    /// and icGenericDeviceOn otherwise.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade13Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade13Label { get { return RowLabel(12); } }
    [EntityPropertyAttribute(Id = "shade13Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade13Visible { get { return RowVisible(12); } }
    [EntityPropertyAttribute(Id = "shade13CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade13CanStop { get { return RowCanStop(12); } }
    [EntityPropertyAttribute(Id = "shade13OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade13OpenIcon { get { return RowIcon(12, false); } }
    [EntityPropertyAttribute(Id = "shade13CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade13CloseIcon { get { return RowIcon(12, true); } }
    [EntityCommandAttribute(Id = "shade13Open")]
    public void Shade13Open() { SendRow(12, "open_cover"); }
    [EntityCommandAttribute(Id = "shade13Stop")]
    public void Shade13Stop() { SendRow(12, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade13Close")]
    public void Shade13Close() { SendRow(12, "close_cover"); }

    /// <summary>
    /// Slot 14 reads index 13. Its Close command sends close_cover for that row only.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade14Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade14Label { get { return RowLabel(13); } }
    [EntityPropertyAttribute(Id = "shade14Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade14Visible { get { return RowVisible(13); } }
    [EntityPropertyAttribute(Id = "shade14CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade14CanStop { get { return RowCanStop(13); } }
    [EntityPropertyAttribute(Id = "shade14OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade14OpenIcon { get { return RowIcon(13, false); } }
    [EntityPropertyAttribute(Id = "shade14CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade14CloseIcon { get { return RowIcon(13, true); } }
    [EntityCommandAttribute(Id = "shade14Open")]
    public void Shade14Open() { SendRow(13, "open_cover"); }
    [EntityCommandAttribute(Id = "shade14Stop")]
    public void Shade14Stop() { SendRow(13, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade14Close")]
    public void Shade14Close() { SendRow(13, "close_cover"); }

    /// <summary>
    /// Slot 15 reads index 14. Its label and icons match the shade15 notifications SetRow raises
    /// for that index.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade15Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade15Label { get { return RowLabel(14); } }
    [EntityPropertyAttribute(Id = "shade15Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade15Visible { get { return RowVisible(14); } }
    [EntityPropertyAttribute(Id = "shade15CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade15CanStop { get { return RowCanStop(14); } }
    [EntityPropertyAttribute(Id = "shade15OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade15OpenIcon { get { return RowIcon(14, false); } }
    [EntityPropertyAttribute(Id = "shade15CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade15CloseIcon { get { return RowIcon(14, true); } }
    [EntityCommandAttribute(Id = "shade15Open")]
    public void Shade15Open() { SendRow(14, "open_cover"); }
    [EntityCommandAttribute(Id = "shade15Stop")]
    public void Shade15Stop() { SendRow(14, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade15Close")]
    public void Shade15Close() { SendRow(14, "close_cover"); }

    /// <summary>
    /// Slot 16 reads index 15. An empty slot here still answers with a blank label, hidden
    /// visibility and false CanStop.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade16Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade16Label { get { return RowLabel(15); } }
    [EntityPropertyAttribute(Id = "shade16Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade16Visible { get { return RowVisible(15); } }
    [EntityPropertyAttribute(Id = "shade16CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade16CanStop { get { return RowCanStop(15); } }
    [EntityPropertyAttribute(Id = "shade16OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade16OpenIcon { get { return RowIcon(15, false); } }
    [EntityPropertyAttribute(Id = "shade16CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade16CloseIcon { get { return RowIcon(15, true); } }
    [EntityCommandAttribute(Id = "shade16Open")]
    public void Shade16Open() { SendRow(15, "open_cover"); }
    [EntityCommandAttribute(Id = "shade16Stop")]
    public void Shade16Stop() { SendRow(15, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade16Close")]
    public void Shade16Close() { SendRow(15, "close_cover"); }

    /// <summary>
    /// Slot 17 reads index 16. Its close icon is icShadesClosed in a shade group, whatever the
    /// water flag.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade17Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade17Label { get { return RowLabel(16); } }
    [EntityPropertyAttribute(Id = "shade17Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade17Visible { get { return RowVisible(16); } }
    [EntityPropertyAttribute(Id = "shade17CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade17CanStop { get { return RowCanStop(16); } }
    [EntityPropertyAttribute(Id = "shade17OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade17OpenIcon { get { return RowIcon(16, false); } }
    [EntityPropertyAttribute(Id = "shade17CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade17CloseIcon { get { return RowIcon(16, true); } }
    [EntityCommandAttribute(Id = "shade17Open")]
    public void Shade17Open() { SendRow(16, "open_cover"); }
    [EntityCommandAttribute(Id = "shade17Stop")]
    public void Shade17Stop() { SendRow(16, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade17Close")]
    public void Shade17Close() { SendRow(16, "close_cover"); }

    /// <summary>
    /// Slot 18 reads index 17. Its row name comes from the membership key set by SetRows.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade18Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade18Label { get { return RowLabel(17); } }
    [EntityPropertyAttribute(Id = "shade18Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade18Visible { get { return RowVisible(17); } }
    [EntityPropertyAttribute(Id = "shade18CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade18CanStop { get { return RowCanStop(17); } }
    [EntityPropertyAttribute(Id = "shade18OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade18OpenIcon { get { return RowIcon(17, false); } }
    [EntityPropertyAttribute(Id = "shade18CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade18CloseIcon { get { return RowIcon(17, true); } }
    [EntityCommandAttribute(Id = "shade18Open")]
    public void Shade18Open() { SendRow(17, "open_cover"); }
    [EntityCommandAttribute(Id = "shade18Stop")]
    public void Shade18Stop() { SendRow(17, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade18Close")]
    public void Shade18Close() { SendRow(17, "close_cover"); }

    /// <summary>
    /// Slot 19 reads index 18. Its status text is the last one SetRow stored from the member's
    /// Status.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade19Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade19Label { get { return RowLabel(18); } }
    [EntityPropertyAttribute(Id = "shade19Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade19Visible { get { return RowVisible(18); } }
    [EntityPropertyAttribute(Id = "shade19CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade19CanStop { get { return RowCanStop(18); } }
    [EntityPropertyAttribute(Id = "shade19OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade19OpenIcon { get { return RowIcon(18, false); } }
    [EntityPropertyAttribute(Id = "shade19CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade19CloseIcon { get { return RowIcon(18, true); } }
    [EntityCommandAttribute(Id = "shade19Open")]
    public void Shade19Open() { SendRow(18, "open_cover"); }
    [EntityCommandAttribute(Id = "shade19Stop")]
    public void Shade19Stop() { SendRow(18, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade19Close")]
    public void Shade19Close() { SendRow(18, "close_cover"); }

    /// <summary>
    /// Slot 20 reads index 19. Its commands send only to that one row's member.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade20Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade20Label { get { return RowLabel(19); } }
    [EntityPropertyAttribute(Id = "shade20Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade20Visible { get { return RowVisible(19); } }
    [EntityPropertyAttribute(Id = "shade20CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade20CanStop { get { return RowCanStop(19); } }
    [EntityPropertyAttribute(Id = "shade20OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade20OpenIcon { get { return RowIcon(19, false); } }
    [EntityPropertyAttribute(Id = "shade20CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade20CloseIcon { get { return RowIcon(19, true); } }
    [EntityCommandAttribute(Id = "shade20Open")]
    public void Shade20Open() { SendRow(19, "open_cover"); }
    [EntityCommandAttribute(Id = "shade20Stop")]
    public void Shade20Stop() { SendRow(19, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade20Close")]
    public void Shade20Close() { SendRow(19, "close_cover"); }

    /// <summary>
    /// Slot 21 reads index 20. Its visibility turns off when SetRows clears the slot with an empty
    /// entity id.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade21Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade21Label { get { return RowLabel(20); } }
    [EntityPropertyAttribute(Id = "shade21Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade21Visible { get { return RowVisible(20); } }
    [EntityPropertyAttribute(Id = "shade21CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade21CanStop { get { return RowCanStop(20); } }
    [EntityPropertyAttribute(Id = "shade21OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade21OpenIcon { get { return RowIcon(20, false); } }
    [EntityPropertyAttribute(Id = "shade21CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade21CloseIcon { get { return RowIcon(20, true); } }
    [EntityCommandAttribute(Id = "shade21Open")]
    public void Shade21Open() { SendRow(20, "open_cover"); }
    [EntityCommandAttribute(Id = "shade21Stop")]
    public void Shade21Stop() { SendRow(20, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade21Close")]
    public void Shade21Close() { SendRow(20, "close_cover"); }

    /// <summary>
    /// Slot 22 reads index 21. Its CanStop property and StopAll's filter read the same _rowCanStop
    /// entry.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade22Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade22Label { get { return RowLabel(21); } }
    [EntityPropertyAttribute(Id = "shade22Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade22Visible { get { return RowVisible(21); } }
    [EntityPropertyAttribute(Id = "shade22CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade22CanStop { get { return RowCanStop(21); } }
    [EntityPropertyAttribute(Id = "shade22OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade22OpenIcon { get { return RowIcon(21, false); } }
    [EntityPropertyAttribute(Id = "shade22CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade22CloseIcon { get { return RowIcon(21, true); } }
    [EntityCommandAttribute(Id = "shade22Open")]
    public void Shade22Open() { SendRow(21, "open_cover"); }
    [EntityCommandAttribute(Id = "shade22Stop")]
    public void Shade22Stop() { SendRow(21, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade22Close")]
    public void Shade22Close() { SendRow(21, "close_cover"); }

    /// <summary>
    /// Slot 23 reads index 22. In a valve group its icons follow the row's own water flag,
    /// independent of the group's all-water icons.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade23Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade23Label { get { return RowLabel(22); } }
    [EntityPropertyAttribute(Id = "shade23Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade23Visible { get { return RowVisible(22); } }
    [EntityPropertyAttribute(Id = "shade23CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade23CanStop { get { return RowCanStop(22); } }
    [EntityPropertyAttribute(Id = "shade23OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade23OpenIcon { get { return RowIcon(22, false); } }
    [EntityPropertyAttribute(Id = "shade23CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade23CloseIcon { get { return RowIcon(22, true); } }
    [EntityCommandAttribute(Id = "shade23Open")]
    public void Shade23Open() { SendRow(22, "open_cover"); }
    [EntityCommandAttribute(Id = "shade23Stop")]
    public void Shade23Stop() { SendRow(22, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade23Close")]
    public void Shade23Close() { SendRow(22, "close_cover"); }

    /// <summary>
    /// Slot 24 reads index 23. Its label changes, and is notified, whenever the member's status
    /// text changes.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade24Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade24Label { get { return RowLabel(23); } }
    [EntityPropertyAttribute(Id = "shade24Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade24Visible { get { return RowVisible(23); } }
    [EntityPropertyAttribute(Id = "shade24CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade24CanStop { get { return RowCanStop(23); } }
    [EntityPropertyAttribute(Id = "shade24OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade24OpenIcon { get { return RowIcon(23, false); } }
    [EntityPropertyAttribute(Id = "shade24CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade24CloseIcon { get { return RowIcon(23, true); } }
    [EntityCommandAttribute(Id = "shade24Open")]
    public void Shade24Open() { SendRow(23, "open_cover"); }
    [EntityCommandAttribute(Id = "shade24Stop")]
    public void Shade24Stop() { SendRow(23, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade24Close")]
    public void Shade24Close() { SendRow(23, "close_cover"); }

    /// <summary>
    /// Slot 25 reads index 24. Its Open, Stop and Close commands map to open_cover, stop_cover and
    /// close_cover.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade25Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade25Label { get { return RowLabel(24); } }
    [EntityPropertyAttribute(Id = "shade25Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade25Visible { get { return RowVisible(24); } }
    [EntityPropertyAttribute(Id = "shade25CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade25CanStop { get { return RowCanStop(24); } }
    [EntityPropertyAttribute(Id = "shade25OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade25OpenIcon { get { return RowIcon(24, false); } }
    [EntityPropertyAttribute(Id = "shade25CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade25CloseIcon { get { return RowIcon(24, true); } }
    [EntityCommandAttribute(Id = "shade25Open")]
    public void Shade25Open() { SendRow(24, "open_cover"); }
    [EntityCommandAttribute(Id = "shade25Stop")]
    public void Shade25Stop() { SendRow(24, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade25Close")]
    public void Shade25Close() { SendRow(24, "close_cover"); }

    /// <summary>
    /// Slot 26 reads index 25. In valve groups it also has slider primitives prefixed shade26,
    /// defined by AddSliderRow.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade26Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade26Label { get { return RowLabel(25); } }
    [EntityPropertyAttribute(Id = "shade26Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade26Visible { get { return RowVisible(25); } }
    [EntityPropertyAttribute(Id = "shade26CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade26CanStop { get { return RowCanStop(25); } }
    [EntityPropertyAttribute(Id = "shade26OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade26OpenIcon { get { return RowIcon(25, false); } }
    [EntityPropertyAttribute(Id = "shade26CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade26CloseIcon { get { return RowIcon(25, true); } }
    [EntityCommandAttribute(Id = "shade26Open")]
    public void Shade26Open() { SendRow(25, "open_cover"); }
    [EntityCommandAttribute(Id = "shade26Stop")]
    public void Shade26Stop() { SendRow(25, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade26Close")]
    public void Shade26Close() { SendRow(25, "close_cover"); }

    /// <summary>
    /// Slot 27 reads index 26. Its getters are evaluated on each read, so no caching needs updating
    /// when the arrays change.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade27Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade27Label { get { return RowLabel(26); } }
    [EntityPropertyAttribute(Id = "shade27Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade27Visible { get { return RowVisible(26); } }
    [EntityPropertyAttribute(Id = "shade27CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade27CanStop { get { return RowCanStop(26); } }
    [EntityPropertyAttribute(Id = "shade27OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade27OpenIcon { get { return RowIcon(26, false); } }
    [EntityPropertyAttribute(Id = "shade27CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade27CloseIcon { get { return RowIcon(26, true); } }
    [EntityCommandAttribute(Id = "shade27Open")]
    public void Shade27Open() { SendRow(26, "open_cover"); }
    [EntityCommandAttribute(Id = "shade27Stop")]
    public void Shade27Stop() { SendRow(26, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade27Close")]
    public void Shade27Close() { SendRow(26, "close_cover"); }

    /// <summary>
    /// Slot 28 reads index 27. Its visibility comes from RowVisible, the same source SetRow
    /// compares against before writing.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade28Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade28Label { get { return RowLabel(27); } }
    [EntityPropertyAttribute(Id = "shade28Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade28Visible { get { return RowVisible(27); } }
    [EntityPropertyAttribute(Id = "shade28CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade28CanStop { get { return RowCanStop(27); } }
    [EntityPropertyAttribute(Id = "shade28OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade28OpenIcon { get { return RowIcon(27, false); } }
    [EntityPropertyAttribute(Id = "shade28CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade28CloseIcon { get { return RowIcon(27, true); } }
    [EntityCommandAttribute(Id = "shade28Open")]
    public void Shade28Open() { SendRow(27, "open_cover"); }
    [EntityCommandAttribute(Id = "shade28Stop")]
    public void Shade28Stop() { SendRow(27, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade28Close")]
    public void Shade28Close() { SendRow(27, "close_cover"); }

    /// <summary>
    /// Slot 29 reads index 28. Its icon Ids are notified only when the water flag for index 28
    /// flips.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade29Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade29Label { get { return RowLabel(28); } }
    [EntityPropertyAttribute(Id = "shade29Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade29Visible { get { return RowVisible(28); } }
    [EntityPropertyAttribute(Id = "shade29CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade29CanStop { get { return RowCanStop(28); } }
    [EntityPropertyAttribute(Id = "shade29OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade29OpenIcon { get { return RowIcon(28, false); } }
    [EntityPropertyAttribute(Id = "shade29CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade29CloseIcon { get { return RowIcon(28, true); } }
    [EntityCommandAttribute(Id = "shade29Open")]
    public void Shade29Open() { SendRow(28, "open_cover"); }
    [EntityCommandAttribute(Id = "shade29Stop")]
    public void Shade29Stop() { SendRow(28, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade29Close")]
    public void Shade29Close() { SendRow(28, "close_cover"); }

    /// <summary>
    /// Slot 30 reads index 29, the last of the declared slots. Membership beyond this point gets no
    /// row.
    /// </summary>
    [EntityPropertyAttribute(Id = "shade30Label")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade30Label { get { return RowLabel(29); } }
    [EntityPropertyAttribute(Id = "shade30Visible")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade30Visible { get { return RowVisible(29); } }
    [EntityPropertyAttribute(Id = "shade30CanStop")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public bool Shade30CanStop { get { return RowCanStop(29); } }
    [EntityPropertyAttribute(Id = "shade30OpenIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade30OpenIcon { get { return RowIcon(29, false); } }
    [EntityPropertyAttribute(Id = "shade30CloseIcon")]
    [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
    public string Shade30CloseIcon { get { return RowIcon(29, true); } }
    /// <summary>
    /// Like every row command, this passes the zero-based index, here 29 for slot 30.
    /// </summary>
    [EntityCommandAttribute(Id = "shade30Open")]
    public void Shade30Open() { SendRow(29, "open_cover"); }
    [EntityCommandAttribute(Id = "shade30Stop")]
    public void Shade30Stop() { SendRow(29, "stop_cover"); }
    [EntityCommandAttribute(Id = "shade30Close")]
    public void Shade30Close() { SendRow(29, "close_cover"); }
}
