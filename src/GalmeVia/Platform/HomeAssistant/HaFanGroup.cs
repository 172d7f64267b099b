/*
 * Drives the Fans tile. The constructor registers 30 rows of properties and setters through
 * RuntimeUi. SetRows binds sorted members to rows and UpdateMember refreshes one member's row,
 * each pushing row values and then recounting the summary. Writes from the tile go through
 * RowCommand to the row's HaFan: a failed write re-pushes the writable values at once, and a
 * successful one restarts a timer that re-pushes them later. _rowFan, RowEntity, RowName and
 * RowStatusText stay index-aligned, and UpdateSummary reads the RowStatusText that PushRow fills,
 * so PushRow must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace GalmeVia.Platform.HomeAssistant
{
    /// <summary>
    /// The Fans summary tile: a status line, All On/Off, and 30 identical rows - name, status, an On/Off switch, a speed set
    /// (two to five steps) or a slider (continuous speeds).
    /// </summary>
    public class HaFanGroup : HaGroup
    {
        public const string UiDefinitionFile = "FanGroup.xml";

        private readonly RuntimeUi _ui;
        /// <summary>
        /// The fan bound to each row, or null for an empty row, at the same index as RowEntity.
        /// </summary>
        private readonly HaFan[] _rowFan = new HaFan[MaxMembers];
        private readonly RestartableTimer _recheck;
        /// <summary>
        /// The ids the tile can write, re-pushed together so the tile drops a value the fan did not
        /// take.
        /// </summary>
        private readonly List<string> _writableIds = new List<string>();

        public HaFanGroup(string controllerId, string name, Func<IList<string>, string, bool> send, string uiDefinitionPath,
            IComponentLogger logger)
            : base(controllerId, GroupKind.Fans, name, send, uiDefinitionPath, logger, "icFanOffDisabled")
        {
            AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, logger));

            _ui = new RuntimeUi("fan group \"" + name + "\"",
                (id, p) => AddProperty(this, id, p),
                (id, c) => AddCommand(this, id, c),
                (id, value) => NotifyPropertyChanged(id, value));
            // Fires PushRowValues once HaFan.RecheckMs has passed since the last restart.
            _recheck = new RestartableTimer(HaFan.RecheckMs, PushRowValues);
            for (int i = 0; i < MaxMembers; i++)
                AddRow(i);

            _ui.Registered = true;
        }

        [EntityCommand(Id = "allOn"), EntityCommandMetadata(Programmable = true)]
        public void AllOn()
        {
            SendAll("turn_on", null);
        }

        [EntityCommand(Id = "allOff"), EntityCommandMetadata(Programmable = true)]
        public void AllOff()
        {
            SendAll("turn_off", null);
        }

        protected override void SetRows(List<KeyValuePair<string, IGroupMember>> members)
        {
            for (int i = 0; i < MaxMembers; i++)
            {
                // Only the first Count members arrive here. Rows past them, or holding a member
                // that is not an HaFan, are cleared; with 3 fans, rows 4 to 30 are cleared.
                HaFan fan = i < members.Count ? members[i].Value as HaFan : null;
                _rowFan[i] = fan;
                RowEntity[i] = fan != null ? fan.EntityId : "";
                RowName[i] = fan != null ? members[i].Key : "";

                PushRow(i);
            }

            UpdateSummary();
        }

        protected override void UpdateMember(IGroupMember member)
        {
            int i = RowOf(member);
            if (i >= 0)
            {
                PushRow(i);
                UpdateSummary();
            }
        }

        private void AddRow(int i)
        {
            string p = "fan" + (i + 1);
            _ui.AddText(p + "Label", "");
            _ui.AddText(p + "Status", "");
            _ui.AddBool(p + "On", false);
            // A 0 to 100 range in steps of 1, starting at 0.
            _ui.AddNumber(p + "Percentage", 0, 100, 1, 0);
            _ui.AddBool(p + "ShowSlider", false);
            _writableIds.Add(p + "On");
            _writableIds.Add(p + "Percentage");
            // Each row carries one option set and one visibility flag for every possible step
            // count, and PushRow shows at most one of them.
            for (int steps = HaFan.MinSegments; steps <= HaFan.MaxSegments; steps++)
            {
                _ui.AddOptions(p + "Speed" + steps, HaFan.SegmentOptions(steps), "0");
                _ui.AddBool(p + "ShowSpeed" + steps, false);
                _writableIds.Add(p + "Speed" + steps);
            }

            _ui.AddSetter(p + "On", DriverEntityValueType.Boolean,
                v => RowCommand(i, fan => fan.SetOn(RuntimeUi.BoolArg(v))));
            _ui.AddSetter(p + "Percentage", DriverEntityValueType.Number,
                v => RowCommand(i, fan => { fan.SetPercentage(RuntimeUi.NumberArg(v)); return true; }));
            for (int steps = HaFan.MinSegments; steps <= HaFan.MaxSegments; steps++)
                _ui.AddSetter(p + "Speed" + steps, DriverEntityValueType.String, v =>
                    RowCommand(i, fan => fan.SetSegment(HaFan.SegmentArg(v))));
        }

        private void PushRow(int i)
        {
            string p = "fan" + (i + 1);
            HaFan fan = _rowFan[i];

            bool fanSet = fan != null;
            bool on = fanSet && fan.IsOn;
            double percentage = fanSet ? fan.Percentage : 0;
            int speedCount = fanSet ? fan.SpeedCount : 0;
            // A result of 0 means continuous speeds, which show the slider; any other result
            // selects the speed set with that many steps.
            int segments = HaFan.SegmentsFor(speedCount);

            RowStatusText[i] = fanSet ? fan.Status ?? "" : "";
            _ui.PushText(p + "Label", RowName[i]);
            _ui.PushText(p + "Status", RowStatusText[i]);
            _ui.PushBool(p + "On", on);
            _ui.PushNumber(p + "Percentage", percentage);
            _ui.PushBool(p + "ShowSlider", fanSet && segments == 0);
            for (int steps = HaFan.MinSegments; steps <= HaFan.MaxSegments; steps++)
                _ui.PushBool(p + "ShowSpeed" + steps, fanSet && segments == steps);
            // Only the visible speed set gets a new value; the hidden sets keep their last one.
            if (fanSet && segments > 0)
                _ui.PushText(p + "Speed" + segments, HaFan.SegmentOf(on, percentage, speedCount).ToString(CultureInfo.InvariantCulture));
        }

        // On a failed send, re-push the writable values from the last real state; on success, re-check later.
        private void RowCommand(int i, Func<HaFan, bool> command)
        {
            // A row at or past Count has no member, so the write is dropped.
            HaFan fan = i < Count ? _rowFan[i] : null;
            if (fan == null)
                return;

            Log.Debug("CH -> " + fan.EntityId + " (fan group \"" + Name + "\")");
            if (command(fan))
            {
                _recheck.Restart();
                return;
            }

            PushRowValues();
        }

        private void PushRowValues()
        {
            try
            {
                // The batch sends all the re-pushed values as one update.
                using (PropertyChangeTracker.StartBatchedUpdate())
                    _ui.Repush(_writableIds);
            }
            catch (Exception e)
            {
                // The error is logged and not rethrown, because the timer also calls this method.
                Log.Error("Refreshing fan group \"" + Name + "\" FAILED: " + e.Message);
            }
        }

        private void UpdateSummary()
        {
            int on = 0, off = 0;
            for (int i = 0; i < Count; i++)
            {
                // A status starting with "On" counts as on and only an exact "Off" counts as off.
                // Empty or other text counts as neither.
                if (RowStatusText[i].StartsWith("On"))
                    on++;
                else if (RowStatusText[i] == "Off")
                    off++;
            }

            // With Count 3, two rows on and one off give "2 on" and icFanOn; zero on and three off
            // give "All off" and icFanOffDisabled.
            SetTile(OnOffSummary(on, off, Count), on > 0 ? "icFanOn" : "icFanOffDisabled");
        }
    }
}
