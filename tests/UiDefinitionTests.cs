/*
 * Checks the shipped UI definition files against the controllers that use them. For each
 * controller that exposes extension:uiDefinition, the test matches the XML to one file in
 * UiDefinitions, ignoring tile start tags. It then checks that each property id the XML names is
 * among the controller's values, and it runs each setter and command through ExecuteCommand to
 * prove the controller knows it. Failures are gathered and reported together. A second test
 * changes the show settings of a device and of its group, and reads the tile flags back from the
 * definition the host is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Xunit;

// The UI definition files of the member devices and groups, and the tile flags the settings set in them.
public class UiDefinitionTests
{
    /// <summary>
    /// A tile start tag holds the per-device show flags. Removing every such tag lets a
    /// controller's definition be compared with its file whatever the flags are set to.
    /// </summary>
    private static readonly Regex Tile = new Regex(@"<tile\b[^>]*>");

    // Attributes whose value (unless it starts with '#', a literal) is a property id.
    private static readonly string[] PropertyAttributes = { "status", "icon", "title", "value", "items", "unit", "visible", "label", "property" };

    [Fact]
    public void EveryIdAUiFileNamesIsOfferedByItsDeviceOrGroup()
    {
        using (var h = new Harness())
        {
            // A second shade, fan and siren, so that every groupable kind has two members.
            h.Server.Command("state cover.office_shade closed {\"current_position\":0,\"device_class\":\"shade\",\"friendly_name\":\"Office Shade\",\"supported_features\":15}");
            h.Server.Command("state fan.attic on {\"percentage\":50,\"friendly_name\":\"Attic\",\"supported_features\":1}");
            h.Server.Command("state siren.garden off {\"friendly_name\":\"Garden Siren\",\"supported_features\":3}");
            h.Until(() => new[] { "ha_cover_office_shade", "ha_fan_attic", "ha_siren_garden" }.All(h.Controller.ControllerIds.Contains), "the added devices");
            var members = new[] { "cover_living_room_shade", "cover_office_shade", "valve_garden_water", "valve_radiator_main",
                "switch_coffee_machine", "input_boolean_guest_mode", "siren_alarm", "siren_garden", "button_router_restart",
                "input_button_wake_up", "fan_bedroom_ceiling", "fan_attic", "sensor_house_power", "sensor_outdoor_humidity",
                "number_desk_height", "input_number_target_volume", "select_washer_program", "input_select_house_mode" };
            // Every member gets the same group name G. The test then expects one group per kind,
            // nine in all, each with an id that contains group_g.
            foreach (var member in members)
                h.Controller.ApplyConfiguration("ha_" + member, new Dictionary<string, string> { { "_Group_", "G" } });
            h.Until(() => h.Controller.ControllerIds.Count(id => id.Contains("group_g")) == 9, "the nine groups");

            var files = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "UiDefinitions"), "*.xml");
            // Exactly 28 definition files are expected in the output folder, and every one must be
            // used by some controller by the end.
            Assert.Equal(28, files.Length);
            var covered = new HashSet<string>();
            var missing = new List<string>();
            foreach (var controllerId in h.Controller.ControllerIds)
            {
                var values = h.Controller.GetState(controllerId).Values;
                DriverEntityValue? ui;
                // A controller without the key is skipped. A controller that has the key but no
                // value fails the test.
                if (!values.TryGetValue("extension:uiDefinition", out ui)) continue;
                Assert.True(ui.HasValue, controllerId + " has no UI definition");
                string text = Tile.Replace(ui.Value.ToString(), "");
                // A match is the first file whose text, with the tile tags removed, equals the
                // controller's definition with its tile tags removed.
                var file = files.FirstOrDefault(f => Tile.Replace(File.ReadAllText(f), "") == text);
                Assert.True(file != null, controllerId + " has a UI definition of no file");
                // All files with the same full text as the matched one are marked as covered,
                // because FirstOrDefault names only the first of them.
                covered.UnionWith(files.Where(f => File.ReadAllText(f) == File.ReadAllText(file)));
                foreach (var element in XDocument.Parse(ui.Value.ToString()).Descendants())
                {
                    foreach (var attribute in element.Attributes())
                    {
                        string name = attribute.Name.LocalName, id = attribute.Value;
                        // Values starting with '#' are literals and are skipped. Of the other
                        // attributes, only the property attributes and commandid are checked.
                        if (id.StartsWith("#") || !PropertyAttributes.Contains(name) && name != "commandid") continue;
                        // A commandid names a command, not a value, so only the other attributes
                        // are looked up among the controller's values.
                        if (name != "commandid" && !values.ContainsKey(id))
                            missing.Add(Path.GetFileName(file) + " " + controllerId + " property " + id);
                        string command = (string)element.Attribute("command");
                        if (name == "property")
                            Assert.Equal("extension:setPropertyValue", command);
                        if (name == "commandid")
                            Assert.Equal("extension:doCommand", command);
                        // The setter is run with the property's current value, or with an empty
                        // value when the property has none. This way the call can fail only on an
                        // unknown command.
                        if (name == "property" && Unknown(h, controllerId, command, "propertyId", new DriverEntityValue(id), "value",
                                values.ContainsKey(id) && values[id].HasValue ? values[id].Value : new DriverEntityValue("")))
                            missing.Add(Path.GetFileName(file) + " " + controllerId + " setter of " + id);
                        if (name == "commandid" && Unknown(h, controllerId, command, "command", new DriverEntityValue(id)))
                            missing.Add(Path.GetFileName(file) + " " + controllerId + " command " + id);
                    }
                }
            }
            // Missing ids from every controller and file are joined into one failure message, so a
            // single run reports them all.
            Assert.True(missing.Count == 0, string.Join("\n", missing));
            // Each file was looked up for a device the program created, and some device showed its text.
            foreach (var file in files)
                Assert.True(covered.Contains(file) && h.LogLines.Any(l => l.Contains("UI file: ") && l.EndsWith("/" + Path.GetFileName(file))),
                    Path.GetFileName(file) + " is used by no device");
        }
    }

    [Fact]
    public void ShowSettingsSetTheTileFlagsOfTheUiDefinitionTheHostGets()
    {
        using (var h = new Harness())
        {
            h.Controller.ApplyConfiguration("ha_switch_coffee_machine", new Dictionary<string, string> { { "_Group_", "G" } });
            h.Until(() => h.Controller.ControllerIds.Any(id => id.StartsWith("ha_switchgroup_")), "the group");
            string group = h.Controller.ControllerIds.First(id => id.StartsWith("ha_switchgroup_"));
            // Hiding the member's tile and setting _ShowInRoom_ false on the group are both
            // expected to give the same flags: not in the room page, but in the home page.
            h.Controller.ApplyConfiguration("ha_switch_coffee_machine", new Dictionary<string, string> { { "_ShowTile_", "false" }, { "_ShowInHome_", "true" } });
            h.Controller.ApplyConfiguration(group, new Dictionary<string, string> { { "_ShowInRoom_", "false" }, { "_ShowInHome_", "true" } });
            foreach (var id in new[] { "ha_switch_coffee_machine", group })
            {
                // The new definition arrives through a change, so the test waits for it in the
                // change list. It then checks that the current value holds the same flags.
                h.Until(() => h.Changes.Any(c => c.StartsWith(id + " extension:uiDefinition = ")
                    && c.Contains("showinroompage=\"#false\" showinhomepage=\"#true\"")), id + "'s hidden tile");
                Assert.Contains("showinroompage=\"#false\" showinhomepage=\"#true\"", h.Value(id, "extension:uiDefinition"));
            }
            h.Controller.ApplyConfiguration("ha_switch_coffee_machine", new Dictionary<string, string> { { "_ShowTile_", "true" } });
            // Turning the tile back on puts the device back on the room page, while the home page
            // flag stays set.
            h.Until(() => h.Value("ha_switch_coffee_machine", "extension:uiDefinition").Contains("showinroompage=\"#true\" showinhomepage=\"#true\""), "the tile back in the room");
        }
    }

    // Runs a command the way the page does; true when the device has no such command.
    private static bool Unknown(Harness h, string controllerId, string command, string name, DriverEntityValue value,
        string name2 = null, DriverEntityValue value2 = default(DriverEntityValue))
    {
        var args = new Dictionary<string, DriverEntityValue> { { name, value } };
        if (name2 != null) args[name2] = value2;
        DriverEntityCommandResult result = null;
        using (var done = new ManualResetEventSlim())
        {
            // The result comes through a callback. The event lets the test wait up to ten seconds
            // for it, and result is set before the event, so it can be read once Wait returns.
            h.Controller.ExecuteCommand(controllerId, command, args, r => { result = r; done.Set(); });
            Assert.True(done.Wait(10000), command + " gave no result");
        }
        // Only a failure whose message starts with "Unknown command" counts. Any other outcome,
        // including another failure, means the command exists.
        return result.Failed && result.ErrorMessage.StartsWith("Unknown command");
    }
}
