/*
 * Checks behaviour that spans the whole driver through the same Harness: per-device configuration
 * steps and the groups they create, the tab-separated lists saved under /nvram and read at the
 * next start, delayed removal of devices gone from Home Assistant, licence messages, online and
 * ready indicators, debug logging and the tracing wrapper. A restart test copies the files with
 * Files before its first Harness is disposed, writes them back with WriteBack, then starts a
 * second Harness with the same driver id and connect: false. It configures that Harness by hand,
 * against a dead port or the live one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Xunit;

// The driver-wide jobs: device settings and groups, saving and restoring under /nvram, removals, the licence,
// online status and debug logging, tracing.
public class PlatformTests
{
    /// <summary>
    /// Fetches the first configuration step, checks its id, and returns the item ids in order so
    /// the whole list can be compared.
    /// </summary>
    private static string[] StepItems(Harness h, string controllerId, string stepId)
    {
        var step = h.Controller.GetFirstConfigurationStep(controllerId);
        Assert.Equal(stepId, step.Id);
        return step.ConfigurationItems.Select(i => i.Id).ToArray();
    }

    private static string Setting(Harness h, string controllerId, string item)
    {
        // Reads the value stored for one configuration item of a controller.
        return h.Controller.GetAllConfigurationValues(controllerId).Values[item];
    }

    private static string NvramFile(string driverId, string suffix)
    {
        // Each saved list is one file per driver id, told apart by its suffix.
        return "/nvram/HomeAssistant_" + driverId + suffix;
    }

    // The files as a restart finds them: the harness deletes its files when it is disposed.
    private static Dictionary<string, string> Files(string driverId)
    {
        // Keyed by full path, so WriteBack puts every file back where it was.
        return Directory.GetFiles("/nvram", "HomeAssistant_" + driverId + "_*").ToDictionary(f => f, File.ReadAllText);
    }

    private static void WriteBack(Dictionary<string, string> files)
    {
        foreach (var file in files) File.WriteAllText(file.Key, file.Value);
    }

    private static void Wait(Harness h, string driverId, string suffix, string text)
    {
        // The third argument allows 5000 ms for the file to be written and to contain the text.
        h.Until(() => File.Exists(NvramFile(driverId, suffix)) && File.ReadAllText(NvramFile(driverId, suffix)).Contains(text),
            text + " in " + suffix, 5000);
    }

    [Fact]
    public void MemberSettingsJoinAndLeaveGroupsSetPageTitlesAndTilesAndAGroupStepSetsShowAll()
    {
        using (var h = new Harness())
        {
            // Counts StatusChanged events for the coffee machine. Interlocked keeps the count
            // correct if an event arrives on another thread.
            int configured = 0;
            h.Controller.StatusChanged += (s, e) => { if (e.ControllerId == "ha_switch_coffee_machine") Interlocked.Increment(ref configured); };
            // A groupable kind offers group, tile and Home page items.
            Assert.Equal(new[] { "_Group_", "_ShowTile_", "_ShowInHome_" }, StepItems(h, "ha_switch_coffee_machine", "Switch"));
            // ShowTile false appears as showinroompage="#false" in the UI definition.
            h.Apply("ha_switch_coffee_machine", "_Group_", "Kitchen", "_ShowTile_", "false");
            h.Until(() => h.Published("ha_switchgroup_kitchen"), "the group with its first member");
            // A group is published with category Other and the group name as typed.
            Assert.Contains("\"ha_switchgroup_kitchen\":{\"uxCategory\":\"Other\",\"name\":\"Kitchen\"", h.Value("$root", "platform:managedDevices"));
            Assert.Contains("showinroompage=\"#false\"", h.Value("ha_switch_coffee_machine", "extension:uiDefinition"));
            Assert.Equal("Coffee Machine", h.Value("ha_switchgroup_kitchen", "switch1Label"));
            Assert.Equal(DriverControllerStatus.ConfiguredStatus, h.Controller.GetStatus("ha_switch_coffee_machine"));
            // An apply with no values still configures; StatusChanged comes with the first apply only.
            h.Controller.ApplyConfiguration("ha_siren_alarm", null);
            Assert.Equal(DriverControllerStatus.ConfiguredStatus, h.Controller.GetStatus("ha_siren_alarm"));

            // Group names ignore case and runs of white space.
            h.Apply("ha_input_boolean_guest_mode", "_Group_", "  kitchen ");
            h.Until(() => h.Value("ha_switchgroup_kitchen", "switch2Label") == "Guest Mode", "the second member");
            // The saved setting keeps its case but is trimmed and has its white space collapsed.
            Assert.Equal("kitchen", Setting(h, "ha_input_boolean_guest_mode", "_Group_"));

            // A group's own step lists _ShowAll_ first; showAll starts true.
            Assert.Equal(new[] { "_ShowAll_", "_ShowInRoom_", "_ShowInHome_" }, StepItems(h, "ha_switchgroup_kitchen", "SwitchGroup"));
            Assert.Equal("true", h.Value("ha_switchgroup_kitchen", "showAll"));
            h.Apply("ha_switchgroup_kitchen", "_ShowAll_", "false", "_ShowInHome_", "true");
            h.Until(() => h.Value("ha_switchgroup_kitchen", "showAll") == "false"
                && h.Value("ha_switchgroup_kitchen", "extension:uiDefinition").Contains("showinhomepage=\"#true\""), "showAll off, on Home");

            // A sensor group has no All row.
            h.Apply("ha_sensor_outdoor_humidity", "_Group_", "Climate");
            h.Until(() => h.Controller.ControllerIds.Contains("ha_sensorgroup_climate"), "the sensor group");
            Assert.Equal(new[] { "_ShowInRoom_", "_ShowInHome_" }, StepItems(h, "ha_sensorgroup_climate", "SensorGroup"));

            // A kind that is not groupable takes a page title and ignores a group name.
            Assert.Equal(new[] { "_PageTitle_", "_ShowTile_", "_ShowInHome_" }, StepItems(h, "ha_vacuum_robot", "Vacuum"));
            // The title is trimmed, and a _Group_ given to a vacuum creates no group.
            h.Apply("ha_vacuum_robot", "_PageTitle_", " Robbie ", "_Group_", "Kitchen");
            h.Until(() => h.Value("ha_vacuum_robot", "mainPageTitle") == "Robbie", "the page title");
            Assert.DoesNotContain(h.Controller.ControllerIds, id => id.StartsWith("ha_vacuumgroup_"));

            // A lock's step holds only the PIN, and a PIN applied here is used by the next
            // command.
            Assert.Equal(new[] { "_PinCode_" }, StepItems(h, "ha_lock_back_door", "Lock"));
            h.Apply("ha_lock_back_door", "_PinCode_", "1234");
            h.Do("ha_lock_back_door", "lock:unlock");
            h.Call("call_service lock.unlock lock.back_door {\"code\":\"1234\"}");

            // The group goes when its last member leaves.
            h.Apply("ha_switch_coffee_machine", "_Group_", "");
            // With the coffee machine gone, Guest Mode moves up to row 1.
            h.Until(() => h.Value("ha_switchgroup_kitchen", "switch1Label") == "Guest Mode", "one member left");
            h.Apply("ha_input_boolean_guest_mode", "_Group_", "");
            h.Until(() => !h.Controller.ControllerIds.Contains("ha_switchgroup_kitchen"), "the group removed");
            Assert.DoesNotContain("ha_switchgroup_kitchen", h.Value("$root", "platform:managedDevices"));
            // Only the first apply raised StatusChanged, though the coffee machine was applied
            // twice.
            Assert.Equal(1, configured);
        }
    }

    [Fact]
    public void GroupIdsKeepNamesApartAndATileShowsThirtyMembers()
    {
        using (var h = new Harness())
        {
            // Living-Room and living room reduce to the same base id, so one of the two groups
            // gets a suffix to keep them apart. The ü becomes an underscore.
            h.Apply("ha_switch_coffee_machine", "_Group_", "Living-Room");
            h.Apply("ha_input_boolean_guest_mode", "_Group_", "living room");
            h.Apply("ha_siren_alarm", "_Group_", "Küche");
            h.Until(() => new[] { "ha_switchgroup_living_room_b7af2b88", "ha_switchgroup_living_room", "ha_sirengroup_k_che_e34b7ca1" }
                .All(h.Controller.ControllerIds.Contains), "three groups");

            // Thirty-one switches, s00 to s30, are announced through state commands.
            for (int i = 0; i < 31; i++) h.Server.Command("state switch.s" + i.ToString("00") + " off {\"friendly_name\":\"S" + i.ToString("00") + "\"}");
            h.Until(() => h.Controller.ControllerIds.Contains("ha_switch_s30"), "31 switches");
            for (int i = 0; i < 31; i++) h.Apply("ha_switch_s" + i.ToString("00"), "_Group_", "Many");
            // A tile shows at most 30 rows, sorted by name, and a log line gives the full count.
            h.Until(() => h.Logged("Switch group \"Many\" has 31 switches; only the first 30 (by name) are shown"), "the cap");
            // Row 30 holds S29 and S30 is left out, so there is no row 31.
            h.Until(() => h.Value("ha_switchgroup_many", "switch30Label") == "S29", "row 30");
            Assert.Null(h.Value("ha_switchgroup_many", "switch31Label"));
        }
    }

    [Fact]
    public void SavedListsComeBackAtTheNextStartBeforeHomeAssistantAnswers()
    {
        // Both variables outlive the first Harness so the second can reuse them.
        string id;
        Dictionary<string, string> files;
        using (var h = new Harness())
        {
            id = h.DriverId;
            h.Apply("ha_switch_coffee_machine", "_Group_", "Kitchen", "_ShowTile_", "false");
            h.Until(() => h.Controller.ControllerIds.Contains("ha_switchgroup_kitchen"), "the group");
            h.Apply("ha_switchgroup_kitchen", "_ShowAll_", "false");
            h.Apply("ha_vacuum_robot", "_PageTitle_", "Robbie", "_ShowInHome_", "true");
            // A ShadeGroups line holds the group id, a field of digits and the name; 010 is
            // written here after showAll was set false.
            Wait(h, id, "_ShadeGroups.txt", "ha_switchgroup_kitchen\t010\tKitchen");
            // A Devices line holds the entity id, kind, two numbers, group or page title, a
            // two-digit field and the name. The coffee machine has ShowTile false and gets 00; the
            // vacuum with ShowInHome true gets 11.
            Wait(h, id, "_Devices.txt", "switch.coffee_machine\tOutlet\t0\t0\tKitchen\t00\tCoffee Machine");
            Wait(h, id, "_Devices.txt", "vacuum.robot\tVacuum\t0\t0\tRobbie\t11\tRobot");
            // For a tunable light the two numbers are its kelvin limits, here 2700 and 6500.
            Assert.Contains("light.desk\tTunableWhite\t2700\t6500\tDesk", File.ReadAllText(NvramFile(id, "_Devices.txt")));
            // Select options are saved in _Climate.txt as JSON.
            Assert.Contains("select.washer_program\t{\"options\":[\"Cotton\",", File.ReadAllText(NvramFile(id, "_Climate.txt")));

            // Nothing is written when nothing changed; a tab in a name is saved as a space.
            h.DebugOn = true;
            // The title is the same as before, so no setting changes and the save logs that
            // nothing was written.
            h.Apply("ha_vacuum_robot", "_PageTitle_", "Robbie");
            h.Until(() => h.Logged("Saved lists: unchanged, nothing written"), "an unchanged save");
            // The \t is escaped in the JSON, and the tab in the name is saved as a space at the
            // end of the line.
            h.Server.Command("state switch.coffee_machine off {\"friendly_name\":\"Coffee\\tMaker\"}");
            Wait(h, id, "_Devices.txt", "Kitchen\t00\tCoffee Maker\n");
            // The files are copied before disposal deletes them.
            files = Files(id);
        }
        WriteBack(files);
        // Same driver id and no connection yet, so the saved lists are the only source of devices.
        using (var h = new Harness(id, connect: false))
        {
            // A dead port keeps Home Assistant unreachable while the restored state is checked.
            h.Configure("127.0.0.1", Harness.DeadPort(), Harness.Token);
            h.Until(() => h.Controller.ControllerIds.Contains("ha_switchgroup_kitchen"), "the restored devices and groups");
            // The restored devices are published first, then set offline until Home Assistant is connected.
            h.Until(() => h.Logged("saved devices offline until Home Assistant is connected"), "offline");
            Assert.Equal("false", h.Value("ha_switch_coffee_machine", "onlineIndicator:isOnline"));
            Assert.Equal("false", h.Value("ha_light_desk", "onlineIndicator:isOnline"));
            // The desk's saved minimum of 2700 K comes back in its range.
            Assert.Contains("\"minimum\":2700.0", h.Value("ha_light_desk", "lightColorTemperature:range"));
            Assert.NotNull(h.Value("ha_lock_front_door", "batteryInformation:level"));
            Assert.Contains("\"ha_cover_garage_door\":{\"uxCategory\":\"GarageDoor\"", h.Value("$root", "platform:managedDevices"));
            Assert.Equal("true", h.Value("ha_select_washer_program", "hasOptions"));
            Assert.Contains("\"ha_switch_coffee_machine\":{\"uxCategory\":\"Outlet\",\"name\":\"Coffee Maker\"", h.Value("$root", "platform:managedDevices"));
            Assert.Equal("Kitchen", Setting(h, "ha_switch_coffee_machine", "_Group_"));
            Assert.Equal("false", Setting(h, "ha_switch_coffee_machine", "_ShowTile_"));
            Assert.Equal("false", h.Value("ha_switchgroup_kitchen", "showAll"));
            Assert.Equal("Robbie", h.Value("ha_vacuum_robot", "mainPageTitle"));
            Assert.Contains("showinhomepage=\"#true\"", h.Value("ha_vacuum_robot", "extension:uiDefinition"));

            // Pointing at the live server brings the restored devices online.
            h.Configure("127.0.0.1", h.Port.ToString(), Harness.Token);
            h.Until(() => h.Value("ha_light_desk", "onlineIndicator:isOnline") == "true", "online once connected");
        }
    }

    [Fact]
    public void HandWrittenSavedLinesAreReadByTheirRules()
    {
        // A fresh driver id with no earlier files.
        string id = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // The lines try the reader's rules: light.a has only a name, light.b an unknown kind,
        // light.c one kelvin number and light.d two. switch.x has group Hall and flags 01,
        // switch.y empty fields, cover.g the kind Garage, and zone.home is a domain that is
        // skipped.
        WriteBack(new Dictionary<string, string>
        {
            { NvramFile(id, "_Devices.txt"), "light.a\tA\nlight.b\tBogus\tB\nlight.c\tTunableWhite\t3000\tC\n"
                + "light.d\tTunableWhite\t3000\t5000\tD\nswitch.x\tOutlet\t0\t0\tHall\t01\tX\nswitch.y\tOutlet\t0\t0\t\t\tY\n"
                + "cover.g\tGarage\t0\t0\tG\nzone.home\tZone\tZ\n" },
            { NvramFile(id, "_ShadeGroups.txt"), "ha_switchgroup_hall\t010\tignored\n" },
        });
        using (var h = new Harness(id, connect: false))
        {
            h.Configure("127.0.0.1", Harness.DeadPort(), Harness.Token);
            h.Until(() => h.Published("ha_switchgroup_hall"), "the restored devices");
            string devices = h.Value("$root", "platform:managedDevices");
            // A light saved with only a name is a Switched Light.
            Assert.Contains("\"ha_light_a\":{\"uxCategory\":\"Light\",\"name\":\"A\",\"manufacturer\":\"Home Assistant\",\"model\":\"Switched Light\"", devices);
            // An unknown kind gives a Dimmable Light.
            Assert.Contains("\"name\":\"B\",\"manufacturer\":\"Home Assistant\",\"model\":\"Dimmable Light\"", devices);
            // With one number, the range falls back to 2000 to 6500.
            Assert.Contains("\"minimum\":2000.0,\"maximum\":6500.0", h.Value("ha_light_c", "lightColorTemperature:range"));
            // Two numbers are read as the minimum and maximum.
            Assert.Contains("\"minimum\":3000.0,\"maximum\":5000.0", h.Value("ha_light_d", "lightColorTemperature:range"));
            Assert.Contains("\"ha_cover_g\":{\"uxCategory\":\"GarageDoor\"", devices);
            Assert.DoesNotContain("zone", devices);
            // switch.x with group Hall becomes row 1 of the restored group, whose 010 field gives
            // showAll false as in the earlier save.
            Assert.Equal("X", h.Value("ha_switchgroup_hall", "switch1Label"));
            Assert.Equal("false", h.Value("ha_switchgroup_hall", "showAll"));
            Assert.Equal(DriverControllerStatus.ConfiguredStatus, h.Controller.GetStatus("ha_switch_x"));
            // The 01 field reads as ShowTile false and ShowInHome true.
            Assert.Equal("false", Setting(h, "ha_switch_x", "_ShowTile_"));
            Assert.Equal("true", Setting(h, "ha_switch_x", "_ShowInHome_"));
            // switch.y has an empty group and flags, so it comes back unconfigured.
            Assert.Equal(DriverControllerStatus.UnconfiguredStatus, h.Controller.GetStatus("ha_switch_y"));
        }
    }

    // The one test that waits for the in-use check, about 2 minutes after the start.
    [Fact]
    public void RemovalsWaitForTheInUseCheckAndAListWhileStartingRemovesNothing()
    {
        string id;
        Dictionary<string, string> files;
        using (var h = new Harness())
        {
            id = h.DriverId;
            h.Apply("ha_switch_coffee_machine", "_Group_", "Kitchen");
            h.Apply("ha_input_boolean_guest_mode", "_Group_", "Kitchen");
            h.Apply("ha_vacuum_robot", "_PageTitle_", "Robbie");
            Wait(h, id, "_Devices.txt", "Robbie");
            // The Toggle kind and the group are both saved for guest mode before the files are
            // copied.
            Wait(h, id, "_Devices.txt", "guest_mode\tToggle\t0\t0\tKitchen");
            files = Files(id);
        }
        WriteBack(files);
        using (var h = new Harness(id, connect: false))
        {
            // Gone from Home Assistant while the driver was down, and one removed while it runs.
            h.Server.Command("remove switch.coffee_machine");
            // The coffee machine was removed before this connection, so the first list lacks it.
            h.Configure("127.0.0.1", h.Port.ToString(), Harness.Token);
            h.Until(() => h.Value("$root", "onlineIndicator:isOnline") == "true", "online");
            // The removal is held: the controller stays until the in-use check.
            h.Until(() => h.Logged("1 device is no longer in Home Assistant"), "the held removal");
            // Opening the guest mode's step counts as use since the start.
            h.Controller.GetFirstConfigurationStep("ha_input_boolean_guest_mode");
            h.Server.Command("remove siren.alarm");
            // A removal while running sets the device offline at once, but the controller also
            // waits for the check.
            h.Until(() => h.Value("ha_siren_alarm", "onlineIndicator:isOnline") == "false", "offline at once");
            Assert.Contains("ha_switch_coffee_machine", h.Controller.ControllerIds);
            Assert.Equal("Coffee Machine", h.Value("ha_switchgroup_kitchen", "switch1Label"));

            // 150000 ms allows for the check, which runs about two minutes after the start.
            h.Until(() => !h.Controller.ControllerIds.Contains("ha_siren_alarm"), "the removals after the in-use check", 150000);
            Assert.DoesNotContain("ha_switch_coffee_machine", h.Controller.ControllerIds);
            Assert.DoesNotContain("coffee_machine", h.Value("$root", "platform:managedDevices"));
            Assert.Equal("Guest Mode", h.Value("ha_switchgroup_kitchen", "switch1Label"));
            // Restored as set up, but never opened or applied since the start: cleared.
            Assert.Equal("", h.Value("ha_vacuum_robot", "mainPageTitle"));
            Assert.True(h.Logged("vacuum.robot is not in use in Crestron Home"));

            // While Home Assistant reports that it is starting, missing devices are kept.
            h.Server.Starting = true;
            h.Server.Command("remove input_boolean.guest_mode");
            int mark = h.Mark;
            // drop forces a reconnect, and the new get_states list is read while Starting is on.
            h.Server.Command("drop");
            h.Call("get_states", mark);
            h.Until(() => h.Logged("(Home Assistant still starting: missing devices are kept)"), "the list while starting");
            Assert.Contains("ha_input_boolean_guest_mode", h.Controller.ControllerIds);

            // Once starting ends, the next list removes guest mode, the group's last member, and
            // the group with it.
            h.Server.Starting = false;
            h.Server.Command("drop");
            h.Until(() => !h.Controller.ControllerIds.Contains("ha_switchgroup_kitchen"), "the member and its group removed");
            Assert.DoesNotContain("ha_input_boolean_guest_mode", h.Controller.ControllerIds);
        }
    }

    [Fact]
    public void WithoutAValidKeyTheDriverLogsTheMacAndRunsItsTrialHour()
    {
        // The processor's MAC is expected in the log message.
        string mac = License.ProcessorMac();
        Assert.NotEqual("00:00:00:00:00:00", mac);
        using (var h = new Harness())
        {
            Assert.True(h.Logged("License check: self-test OK"));
            // With no key, the trial runs for 60 minutes from each start.
            Assert.True(h.Logged("License: no license key entered. The driver works for 60 minutes after each start. Processor MAC address: " + mac));
        }
        using (var h = new Harness(connect: false))
        {
            // A key that does not match this processor also falls back to the trial.
            h.Configure("127.0.0.1", h.Port.ToString(), Harness.Token, "MFRGGZDFMZTWQ2LKNNWG23TPOBYXE43U");
            h.Until(() => h.Controller.ControllerIds.Contains("ha_switch_coffee_machine"), "the devices in the trial hour");
            Assert.True(h.Logged("License: the license key is not valid for this processor. The driver works for 60 minutes"));
            h.Do("ha_switch_coffee_machine", "on");
            // Commands still reach Home Assistant during the trial hour.
            h.Call("call_service switch.turn_on switch.coffee_machine");
        }
    }

    [Fact]
    public void LosingTheConnectionSetsEveryDeviceOfflineAndTheHostLogLevelSwitchesDebugLines()
    {
        using (var h = new Harness())
        {
            Assert.Equal("true", h.Value("$root", "readyIndicator:isReady"));
            // drop closes the connection; the devices and the root's ready indicator go false
            // until the reconnect.
            h.Server.Command("drop");
            h.Until(() => h.Value("ha_light_kitchen", "onlineIndicator:isOnline") == "false", "devices offline with the driver");
            Assert.Equal("false", h.Value("$root", "readyIndicator:isReady"));
            // The reconnect brings the devices and ready back.
            h.Until(() => h.Value("ha_light_kitchen", "onlineIndicator:isOnline") == "true", "devices online again");
            Assert.Equal("true", h.Value("$root", "readyIndicator:isReady"));

            Assert.DoesNotContain(h.LogLines, l => l.Contains("[debug]"));
            // DebugOn changes the host log level, and the driver notices the change within the
            // 7000 ms allowed.
            h.DebugOn = true;
            h.Until(() => h.Logged("Debug logging ON"), "debug noticed", 7000);
            h.Server.Command("state switch.coffee_machine on");
            h.Until(() => h.Logged("[debug] HA -> switch.coffee_machine"), "a debug line");
            h.DebugOn = false;
            h.Until(() => h.Logged("Debug logging off"), "debug off noticed", 7000);
            // Only the lines logged after debug is off are checked for [debug].
            int lines = h.LogLines.Count;
            h.Server.Command("state switch.coffee_machine off");
            h.Until(() => h.Value("ha_switch_coffee_machine", "isOn") == "false", "the change");
            Assert.DoesNotContain(h.LogLines.Skip(lines), l => l.Contains("[debug]"));
        }
    }

    [Fact]
    public void TracingForwardsEveryCallUnchangedAndTracesIt()
    {
        // Tracing is off by default, so the Harness controller is not the wrapper.
        Assert.False(TracingDriverController.Enabled);
        using (var h = new Harness())
        {
            Assert.IsNotType<TracingDriverController>(h.Controller);
            // Wraps the real controller: each call below goes through t and must give the same
            // answer as h.Controller.
            var t = new TracingDriverController(h.Controller);
            var changes = new List<string>();
            // Subscribing through the wrapper is itself traced, as subscribe ValuesChanged.
            t.ValuesChanged += (s, e) => { lock (changes) changes.Add(e.ControllerId); };
            Assert.Equal(h.Controller.ControllerIds, t.ControllerIds);
            Assert.Equal(h.Value("ha_light_kitchen", "lightDimmer:level"), t.GetState("ha_light_kitchen").Values["lightDimmer:level"].Value.ToString());
            Assert.Equal("Switch", t.GetFirstConfigurationStep("ha_switch_coffee_machine").Id);
            Assert.Equal("true", t.GetAllConfigurationValues("ha_switch_coffee_machine").Values["_ShowTile_"]);
            Assert.Equal(DriverControllerStatus.UnconfiguredStatus, t.GetStatus("ha_switch_coffee_machine"));
            t.ApplyConfiguration("ha_switch_coffee_machine", new Dictionary<string, string> { { "_Group_", "Kitchen" } });
            Assert.Equal("Kitchen", Setting(h, "ha_switch_coffee_machine", "_Group_"));

            DriverEntityCommandResult result = null;
            // ExecuteCommand reports through a callback, and the event waits up to 10000 ms for
            // it.
            using (var done = new ManualResetEventSlim())
            {
                t.ExecuteCommand("ha_switch_coffee_machine", "on", new Dictionary<string, DriverEntityValue>(), r => { result = r; done.Set(); });
                Assert.True(done.Wait(10000));
            }
            Assert.False(result.Failed);
            h.Call("call_service switch.turn_on switch.coffee_machine");
            h.Server.Command("state switch.coffee_machine on");
            h.Until(() => { lock (changes) return changes.Contains("ha_switch_coffee_machine"); }, "a value change through the wrapper");

            // Each call and each driver event shows as a [CH call] line. The GetStatus line is
            // checked only up to its arrow.
            foreach (var line in new[] { "subscribe ValuesChanged", "GetState ha_light_kitchen", "GetFirstConfigurationStep ha_switch_coffee_machine -> step Switch (3 items)",
                "GetAllConfigurationValues ha_switch_coffee_machine", "GetStatus ha_switch_coffee_machine -> ", "ApplyConfiguration ha_switch_coffee_machine {_Group_} -> OK",
                "ExecuteCommand ha_switch_coffee_machine on", "ExecuteCommand ha_switch_coffee_machine on -> OK", "driver -> StatusChanged ha_switch_coffee_machine",
                "driver -> ControllerIdsChanged added ha_switchgroup_kitchen removed -" })
                Assert.True(h.Logged("[CH call] " + line), line);
        }
    }
}
