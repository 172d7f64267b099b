using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.SDK;
using Newtonsoft.Json.Linq;

/// <summary>
/// One to-do list (todo.*): the tile counts its open items, the page shows its first items, and a
/// press on an item marks it done or not done.
/// </summary>
public class HaTodo : HaMemberDevice
{
    public const string Domain = "todo";
    public const string UiDefinitionFile = "Todo.xml";
    public const string Icon = "icCalendarCheck";

    /// <summary>The page's item rows.</summary>
    public const int MaxItems = 10;

    private readonly RuntimeUi _ui;
    private readonly object _lock = new object();

    /// <summary>The items the rows show, replaced whole by every list from Home Assistant.</summary>
    private List<Item> _rows = new List<Item>();

    private sealed class Item
    {
        public string Uid;
        public string Summary;
        public bool Done;
    }

    public HaTodo(string controllerId, string entityId, HaEntityState initialState, Func<string, JObject, bool> call,
                  string uiDefinitionPath, IComponentLogger logger)
        : base(controllerId, entityId, initialState, call, uiDefinitionPath, logger)
    {
        _ui = new RuntimeUi(entityId, (id, p) => AddProperty(this, id, p), (id, c) => AddCommand(this, id, c),
                            (id, v) => NotifyPropertyChanged(id, v));

        // The rows stay empty until the subscription delivers the list.
        for (int i = 0; i < MaxItems; i++)
        {
            string n = (i + 1).ToString();
            _ui.AddText("item" + n + "Label", "");
            _ui.AddBool("item" + n + "Done", false);
            _ui.AddBool("item" + n + "Visible", false);
            int index = i;                                   // One command per row
            _ui.AddPageCommand("item" + n, delegate() { ToggleItem(index); });
        }

        Status = StatusOf(initialState);                     // "3 to do"
        TileIcon = Icon;
        _ui.Registered = true;
    }

    public override GroupKind GroupKind { get { return global::GroupKind.TodoLists; } }

    public override Definitions.DeviceUxCategory Category { get { return Definitions.DeviceUxCategory.Other; } }
    public override string Model { get { return "To-do List"; } }
    public override string SavedKind { get { return "TodoList"; } }

    /// <summary>
    /// The whole list, from the todo/item/subscribe subscription: {"items":[{"uid","summary","status"}, …]}.
    /// Runs on the connection's receive thread.
    /// </summary>
    public void ItemsReceived(JToken evt)
    {
        try
        {
            JArray items = evt is JObject ? evt["items"] as JArray : null;
            if (items == null)
            {
                return;
            }
            // Open items first, then completed ones, each in Home Assistant's order.
            var rows = new List<Item>();
            var done = new List<Item>();
            foreach (JToken token in items)
            {
                JObject item = token as JObject;
                if (item == null)
                {
                    continue;
                }
                var row = new Item
                {
                    Uid = HaAttributes.TextOf(item, "uid"),
                    Summary = HaAttributes.TextOf(item, "summary"),
                    Done = HaAttributes.TextOf(item, "status") == "completed"
                };
                (row.Done ? done : rows).Add(row);
            }
            rows.AddRange(done);
            if (rows.Count > MaxItems)
            {
                rows.RemoveRange(MaxItems, rows.Count - MaxItems);
            }
            lock (_lock)
            {
                _rows = rows;
            }

            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                for (int i = 0; i < MaxItems; i++)
                {
                    string n = (i + 1).ToString();
                    _ui.PushText("item" + n + "Label", i < rows.Count ? rows[i].Summary : "");
                    _ui.PushBool("item" + n + "Done", i < rows.Count && rows[i].Done);
                    _ui.PushBool("item" + n + "Visible", i < rows.Count);
                }
            }
            Log.Debug("HA -> " + EntityId + ": " + items.Count + " items");
        }
        catch (Exception exception)
        {
            // Caught here, or HaConnection would report it as a bad message from HA.
            Log.Error(EntityId + ": reading its items FAILED: " + exception.Message);
        }
    }

    protected override void UpdateState(HaEntityState state, bool fromHa)
    {
        // The state is the count of open items; the rows follow the subscription instead.
        if (SetStatus(StatusOf(state))) { NotifyChanged(); }
    }

    private void ToggleItem(int index)
    {
        Item row;
        lock (_lock)
        {
            // An index past the list is ignored, as a hidden row can still send its command.
            if (index >= _rows.Count) { return; }
            row = _rows[index];
        }
        var data = new JObject();
        data["item"] = row.Uid ?? row.Summary;
        data["status"] = row.Done ? "needs_action" : "completed";
        Call("update_item", data);
    }

    private void Call(string service, JObject data)
    {
        Log.Debug("CH -> " + EntityId + ": " + service + (data != null ? " " + data.ToString(Newtonsoft.Json.Formatting.None) : ""));
        CallService(service, data);
    }

    private static string StatusOf(HaEntityState state)
    {
        string value = state != null ? state.State : null;
        if (value == null) { return ""; }
        if (value == "unavailable") { return "Unavailable"; }
        int open;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out open)) { return "Unknown"; }
        return open == 0 ? "All done" : open + " to do";
    }
}
