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
    /// A user-defined, home-wide group of one domain: a summary tile with 30 identical fixed rows and the row and summary
    /// commands. Membership is kept elsewhere; this class only shows and controls the members.
    /// </summary>
    public abstract class HaGroup : ReflectedAttributeDriverEntity
    {
        // The size of the fixed tile; members past it are not shown.
        public const int MaxMembers = 30;

        /// <summary>
        /// Builds the tile's UI definition from the file, re-rendered when room or home visibility
        /// changes.
        /// </summary>
        private readonly TileUiDefinition _ui;
        private readonly Func<IList<string>, string, bool> _send;
        /// <summary>
        /// The too-many-members error is logged once per group, not on every membership update.
        /// </summary>
        private bool _tooManyLogged;

        // Per-row member state, index order, for the tile's command guards and commands.
        protected readonly string[] RowEntity;
        protected readonly string[] RowName;
        protected readonly string[] RowStatusText;

        /// <summary>
        /// Binds the members to the fixed rows; updates the summary status.
        /// </summary>
        protected abstract void SetRows(List<KeyValuePair<string, IGroupMember>> members);

        /// <summary>
        /// Refreshes a member's row and the summary after the member reports a changed state.
        /// </summary>
        protected abstract void UpdateMember(IGroupMember member);

        protected HaGroup(string controllerId, GroupKind kind, string name, Func<IList<string>, string, bool> send,
            string uiDefinitionPath, IComponentLogger logger, string tileIcon)
            : base(controllerId)
        {
            // All three arrays start as empty strings, never null, so the row reads and
            // comparisons below need no null checks.
            RowEntity = new string[MaxMembers];
            RowName = new string[MaxMembers];
            RowStatusText = new string[MaxMembers];
            for (int i = 0; i < MaxMembers; i++)
            {
                RowEntity[i] = "";
                RowName[i] = "";
                RowStatusText[i] = "";
            }

            Kind = kind;
            Name = name;
            _send = send;
            Status = "";
            TileIcon = tileIcon;

            _ui = new TileUiDefinition(uiDefinitionPath, logger);
            // The definition is published as a property so panels can load the tile's layout.
            AddProperty(_ui.Property, "extension:uiDefinition", _ui.Property);

            AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, logger));
            ShowAll = true;
        }

        /// <summary>
        /// What this group controls; fixed at creation.
        /// </summary>
        public GroupKind Kind { get; private set; }

        /// <summary>
        /// The tile's name and the group's identity.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The tile's window title - the group's name.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string MainPageTitle { get { return Name; } }

        /// <summary>
        /// The current number of real members; the rest of the rows are empty. Capped at MaxMembers.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// This group's saved settings.
        /// </summary>
        internal GroupSettings Settings { get; set; }

        /// <summary>
        /// The tile's summary status line.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Status { get; private set; }

        /// <summary>
        /// Which domain icon the tile shows.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get; private set; }

        /// <summary>
        /// Whether the tile is shown.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ShowAll { get; private set; }

        internal void SetVisibility(bool showAll, bool inRoom, bool inHome)
        {
            using (PropertyChangeTracker.StartBatchedUpdate())
            {
                if (ShowAll != showAll)
                {
                    ShowAll = showAll;
                    NotifyPropertyChanged("showAll", new DriverEntityValue(showAll));
                }

                // A null definition means nothing changed, so no notification goes out.
                string definition = _ui.Update(inRoom, inHome);
                if (definition != null)
                    NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(definition));
            }
        }

        // The batch brackets the row and tile updates.
        internal void SetMembers(List<KeyValuePair<string, IGroupMember>> members)
        {
            // Sorting by name, ignoring case, decides which members keep the rows when there are
            // more than thirty.
            members.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            if (members.Count > MaxMembers && !_tooManyLogged)
            {
                _tooManyLogged = true;
                Log.Error(Kind.Title + " group \"" + Name + "\" has " + members.Count + " " + Kind.Plural + "; only the first " + MaxMembers
                    + " (by name) are shown in its tile; give the others a new group name");
            }

            // With 35 members, Count is 30 and members 31 to 35 by name are dropped from the tile.
            Count = Math.Min(members.Count, MaxMembers);
            using (PropertyChangeTracker.StartBatchedUpdate())
                SetRows(members.GetRange(0, Count));
        }

        internal void MemberChanged(IGroupMember member)
        {
            using (PropertyChangeTracker.StartBatchedUpdate())
                UpdateMember(member);
        }

        /// <summary>
        /// One service call to every real member, filtered by an optional row predicate.
        /// </summary>
        protected void SendAll(string service, Predicate<int> include)
        {
            Log.Debug("CH -> " + Kind.Noun + " group \"" + Name + "\": " + service);
            var targets = new List<string>();
            // Only rows below Count are targeted, so leftover empty rows never receive a call.
            for (int i = 0; i < Count; i++)
            {
                if (include == null || include(i))
                    targets.Add(RowEntity[i]);
            }
            // No call is made when nothing matches, including a group with no members.
            if (targets.Count > 0)
                _send(targets, service);
        }

        /// <summary>
        /// One service call to one row's member; false when the row is empty or the platform rejected the call.
        /// </summary>
        protected bool SendRow(int i, string service)
        {
            // Rows past Count are empty, so nothing is sent and the call reports failure.
            if (i >= Count)
                return false;

            Log.Debug("CH -> " + RowEntity[i] + " (" + Kind.Noun + " group \"" + Name + "\"): " + service);
            // The member is sent as a one-item list through the same path as the group-wide calls.
            return _send(new[] {RowEntity[i]}, service);
        }

        /// <summary>
        /// Whether a row holds a member, read by the tile's command guards.
        /// </summary>
        protected bool RowVisible(int i)
        {
            // An empty entity id marks an empty row.
            return RowEntity[i].Length > 0;
        }

        /// <summary>
        /// The row a member's state arrived for; -1 when the group no longer lists it.
        /// </summary>
        protected int RowOf(IGroupMember member)
        {
            for (int i = 0; i < Count; i++)
            {
                // Only the first Count rows are searched, so a member that fell beyond the cap is
                // reported as not listed.
                if (RowEntity[i] == member.EntityId)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Sets the summary status and icon, notifying only on change.
        /// </summary>
        protected void SetTile(string status, string icon)
        {
            if (Status != status)
            {
                Status = status;
                NotifyPropertyChanged("status", new DriverEntityValue(status));
            }

            if (TileIcon != icon)
            {
                TileIcon = icon;
                NotifyPropertyChanged("tileIcon", new DriverEntityValue(icon));
            }
        }

        /// <summary>
        /// The On/Off summary wording: "N on", "All on", "All off", "Off", or "" for no members.
        /// </summary>
        protected static string OnOffSummary(int on, int off, int count)
        {
            // On takes priority: any member on gives "N on", or "All on" when every member is on.
            if (on > 0)
                return on == count ? "All on" : on.ToString(CultureInfo.InvariantCulture) + " on";
            if (off > 0)
                return off == count ? "All off" : "Off";

            // Empty when no row is on or off, including when there are no members.
            return "";
        }
    }
}
