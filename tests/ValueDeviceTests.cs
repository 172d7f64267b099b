/*
 * Checks value-setting and value-showing devices end to end through a Harness, whose server
 * records the service calls each device makes and pushes Home Assistant states back. Device ids
 * are "ha_" plus the entity id with dots turned into underscores. Most checks take h.Mark before
 * an action and then wait for the matching call after it, or count calls since the mark to prove
 * that an action sent nothing. The timing checks sleep against each device's hold window after a
 * send. Group tests join members through their _Group_ setting, and stopping the server checks
 * that dropped sends fall back to the last known value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// The jobs of devices that set or show a value (shades, valves, climate, fans, humidifiers, water heaters, numbers,
// selects, to-do lists, sensors), each through EntryPoint and the stand-in server. JSON in these strings is written with ' for ".
public class ValueDeviceTests
{
    /// <summary>
    /// Every single quote becomes a double quote, so "{'position':42}" turns into {"position":42};
    /// any apostrophe meant as text is converted too.
    /// </summary>
    static string J(string text) { return text.Replace('\'', '"'); }

    /// <summary>
    /// Sets the property through the setPropertyValue extension command with name/value pairs and
    /// waits for nothing. The tests use it for entries that must send nothing or be superseded by a
    /// later one.
    /// </summary>
    static void Set(Harness h, string id, string property, object value)
    {
        h.Do(id, "extension:setPropertyValue", "propertyId", property, "value", value);
    }

    // Sets a property as the page does and waits for the call it makes.
    static void Sends(Harness h, string id, string property, object value, string call)
    {
        // The mark is taken before the set, so a matching call made earlier in the test cannot
        // satisfy the wait. Tests pass either a full service line or only its data part.
        int mark = h.Mark;
        Set(h, id, property, value);
        h.Call(J(call), mark);
    }

    // Runs a command and waits for the call it makes.
    static void Runs(Harness h, string id, string command, string call, params object[] args)
    {
        // Same marking as Sends; args are name/value pairs forwarded to the command, such as
        // "value", 150.4.
        int mark = h.Mark;
        h.Do(id, command, args);
        h.Call(J(call), mark);
    }

    // Pushes a new entity from the stand-in and waits for its device.
    static void Add(Harness h, string entityId, string state, string attributes)
    {
        // The id awaited is built the same way as device ids, so cover.bedroom_blind is awaited as
        // ha_cover_bedroom_blind.
        h.Push(entityId, state, attributes);
        h.Until(() => h.Controller.ControllerIds.Contains("ha_" + entityId.Replace('.', '_')), entityId);
    }

    // Puts the members in one group, as their settings dialog does, and waits for its rows.
    static void Group(Harness h, string groupId, string name, string rowProperty, params string[] members)
    {
        // Every member gets the same group name, which is what puts them under one group
        // controller.
        foreach (string member in members)
            h.Apply(member, "_Group_", name);
        // Waits for both the group's id and a row property of the last row, such as shade2Visible
        // for two members, so every member has joined before the test reads rows.
        h.Until(() => h.Controller.ControllerIds.Contains(groupId) && h.Value(groupId, rowProperty) == "true", groupId);
    }

    static string[] Events(Harness h, string id)
    {
        // Keeps the change entries of the form "event <id> <name>" and drops the prefix: "event "
        // is 6 characters plus the id plus one space, hence 7 + id.Length. "event ha_fan_x
        // turnedOn" gives "turnedOn".
        return h.Changes.Where(c => c.StartsWith("event " + id + " ")).Select(c => c.Substring(7 + id.Length)).ToArray();
    }

    // Just after a send: a state comes late in its hold, a newer one just after the hold. The newer one stays,
    // and the hold's timer does not put the older one back over it.
    static void NewerStateStays(Harness h, string id, int holdMs, string entityId, string held, string newer, string property, string value)
    {
        // Timings run from the return of the send just made. With a 3000 ms hold, the held state
        // arrives at about 2600 ms, inside the hold, and the newer one at about 3300 ms, after it.
        Thread.Sleep(holdMs - 400);
        h.Server.Command(J("state " + entityId + " " + held));
        Thread.Sleep(700);
        h.Server.Command(J("state " + entityId + " " + newer));
        h.Until(() => h.Value(id, property) == value, "the newer state");
        // Waiting longer than the hold again outlasts any timer the held state could have started,
        // so the final check proves that the older value never returned.
        Thread.Sleep(holdMs + 300);
        Assert.Equal(value, h.Value(id, property));
    }

    // The page a device got: the UI definition file as it is.
    static void HasPage(Harness h, string id, string file)
    {
        // Compares the whole uiDefinition value with the file copied beside the test binaries, so
        // any difference in text fails.
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UiDefinitions", file)), h.Value(id, "extension:uiDefinition"));
    }

    [Fact]
    public void ShadeCommandsReachTheCoverServicesAndItsEndStatesRaiseEvents()
    {
        using (var h = new Harness())
        {
            const string id = "ha_cover_living_room_shade";
            Runs(h, id, "open", "cover.open_cover cover.living_room_shade {}");
            Runs(h, id, "close", "cover.close_cover cover.living_room_shade {}");
            Runs(h, id, "stop", "cover.stop_cover cover.living_room_shade {}");
            HasPage(h, id, "Shade.xml");
            // The discovery state (open) is the first end state; a state between two equal end states raises nothing.
            foreach (string state in new[] { "closed", "opening", "closed", "open", "closed" })
                h.Push("cover.living_room_shade", state);
            h.Until(() => Events(h, id).Length == 3, "three events");
            Assert.Equal(new[] { "closed", "opened", "closed" }, Events(h, id));
            Assert.Equal("Closed", h.Value(id, "status"));
            Assert.Equal("icShadesClosed", h.Value(id, "tileIcon"));
        }
    }

    [Fact]
    public void ValvesOpenAndCloseAndOnlyAValveWithSetPositionTakesAPosition()
    {
        using (var h = new Harness())
        {
            Runs(h, "ha_valve_garden_water", "open", "valve.open_valve valve.garden_water {}");
            Runs(h, "ha_valve_garden_water", "close", "valve.close_valve valve.garden_water {}");
            HasPage(h, "ha_valve_garden_water", "Valve.xml");
            // The garden valve has no set-position support and gets the button page rather than
            // the slider page.
            Assert.Equal("icSprinklersOffDisabled", h.Value("ha_valve_garden_water", "tileIcon"));

            const string id = "ha_valve_radiator_main";
            HasPage(h, id, "ValvePosition.xml");
            Assert.Equal("Open · 40 %", h.Value(id, "positionText"));
            // Only the last of quick entries is sent, clamped and rounded to even.
            int mark = h.Mark;
            // Set sends nothing on its own. CallsSince(mark) equal to 1 below proves that the 10
            // was replaced by 42.5, and 42.5 rounded to even is 42.
            Set(h, id, "position", 10);
            Sends(h, id, "position", 42.5, "valve.set_valve_position valve.radiator_main {'position':42}");
            Assert.Equal(1, h.CallsSince(mark));
            // 150.4 is clamped to the top of the range and sent as 100.
            Runs(h, id, "setPosition", "{'position':100}", "value", 150.4);
            Sends(h, id, "isOpen", false, "valve.close_valve valve.radiator_main {}");
            // HA's position is held for 3 s after a send, then applied; its status is not.
            h.Push("valve.radiator_main", "opening", "{'current_position':70,'supported_features':15}");
            // The status changes at once while the position stays at the last sent 100 until the
            // hold ends; the longer 5000 ms wait covers the rest of the hold.
            h.Until(() => h.Value(id, "status") == "Opening", "Opening");
            Assert.Equal("100", h.Value(id, "position"));
            h.Until(() => h.Value(id, "position") == "70", "the held position", 5000);
            // A fresh send starts a new hold, which NewerStateStays measures from.
            Sends(h, id, "position", 30, "{'position':30}");
            NewerStateStays(h, id, 3000, "valve.radiator_main", "open {'current_position':40,'supported_features':15}",
                "open {'current_position':80,'supported_features':15}", "position", "80");

            // A position that could not be sent goes back to what is known: nothing, once the connection is lost.
            h.Server.Stop();
            // Once the connection is gone, the known position is nothing, shown as 0.
            h.Until(() => h.Value(id, "position") == "0", "the position cleared");
            // The entry shows at once; after the call is logged as dropped it falls back to 0.
            Set(h, id, "position", 10);
            Assert.Equal("10", h.Value(id, "position"));
            h.Until(() => h.Logged("dropped valve.set_valve_position valve.radiator_main"), "the dropped call");
            h.Until(() => h.Value(id, "position") == "0", "no position", 2000);
        }
    }

    [Fact]
    public void AShadeGroupAndAValveGroupSendOneCallForTheirMembers()
    {
        using (var h = new Harness())
        {
            // The blind's features leave out stop, as shade1CanStop false shows below.
            Add(h, "cover.bedroom_blind", "closed", "{'friendly_name':'Bedroom Blind','supported_features':3}");
            const string g = "ha_shadegroup_blinds";
            Group(h, g, "Blinds", "shade2Visible", "ha_cover_living_room_shade", "ha_cover_bedroom_blind");
            // Rows do not follow the order passed to Group: Bedroom Blind, passed second, is row
            // 1.
            Assert.Equal("Bedroom Blind: Closed", h.Value(g, "shade1Label"));
            Assert.Equal("false", h.Value(g, "shade1CanStop"));
            Assert.Equal("Living Room Shade: Open", h.Value(g, "shade2Label"));
            // Only the living room shade is open; the added blind is closed.
            Assert.Equal("1 open", h.Value(g, "status"));
            int mark = h.Mark;
            // One call carries every member as a comma-joined entity list.
            Runs(h, g, "openAll", "cover.open_cover cover.bedroom_blind,cover.living_room_shade {}");
            // Only the members that can stop get stop; a row past the members sends nothing.
            Runs(h, g, "stopAll", "cover.stop_cover cover.living_room_shade {}");
            // Row 3 does not exist with two members. The count of 3 below covers openAll, stopAll
            // and shade1Close only.
            h.Do(g, "shade3Close");
            Runs(h, g, "shade1Close", "cover.close_cover cover.bedroom_blind {}");
            Assert.Equal(3, h.CallsSince(mark));
            h.Push("cover.living_room_shade", "opening");
            // A moving member turns the group status to Moving.
            h.Until(() => h.Value(g, "status") == "Moving", "Moving");

            const string v = "ha_valvegroup_garden";
            // The valve group reuses the shade row names; waiting on shade2Slider means the
            // positioned radiator valve holds row 2.
            Group(h, v, "Garden", "shade2Slider", "ha_valve_garden_water", "ha_valve_radiator_main");
            Assert.Equal("true", h.Value(v, "shade1Buttons"));
            Assert.Equal("false", h.Value(v, "shade1Slider"));
            mark = h.Mark;
            Runs(h, v, "closeAll", "valve.close_valve valve.garden_water,valve.radiator_main {}");
            Sends(h, v, "shade2Percent", 25, "valve.set_valve_position valve.radiator_main {'position':25}");
            // The binary valve's row takes no position.
            Set(h, v, "shade1Percent", 25);
            Runs(h, v, "shade1Open", "valve.open_valve valve.garden_water {}");
            Assert.Equal(3, h.CallsSince(mark));
        }
    }

    [Fact]
    public void ClimateCommandsReachTheClimateServicesAndItsValuesFollowHomeAssistant()
    {
        using (var h = new Harness())
        {
            const string ac = "ha_climate_living_room_ac";
            HasPage(h, ac, "ClimateAc.xml");
            HasPage(h, "ha_climate_bathroom_radiator", "ClimateHeating.xml");
            // The status joins mode, target and current temperature.
            Assert.Equal("Cool 22° · now 24.5°", h.Value(ac, "status"));
            Runs(h, ac, "turnOff", "climate.turn_off climate.living_room_ac {}");
            Runs(h, ac, "turnOn", "climate.turn_on climate.living_room_ac {}");
            Sends(h, ac, "hvacMode", "dry", "climate.set_hvac_mode climate.living_room_ac {'hvac_mode':'dry'}");
            Sends(h, ac, "fanMode", "high", "climate.set_fan_mode climate.living_room_ac {'fan_mode':'high'}");
            Sends(h, ac, "swingMode", "both", "climate.set_swing_mode climate.living_room_ac {'swing_mode':'both'}");
            Runs(h, ac, "setPreset", "climate.set_preset_mode climate.living_room_ac {'preset_mode':'eco'}", "value", "Eco");
            // A single target, clamped to max_temp.
            Sends(h, ac, "setpointCool", 40, "climate.set_temperature climate.living_room_ac {'temperature':30.0}");
            // This prefix is deliberately left open; each use appends a temperature and the
            // closing brace.
            const string acState = "cool {'hvac_modes':['off','cool','heat'],'min_temp':16,'max_temp':30,'current_temperature':24.5,'supported_features':385,";
            NewerStateStays(h, ac, 2500, "climate.living_room_ac", acState + "'temperature':22}", acState + "'temperature':25}", "setpointCool", "25");
            h.Push("climate.living_room_ac", "heat", "{'hvac_modes':['off','cool','heat'],'min_temp':16,'max_temp':30,"
                + "'current_temperature':19,'temperature':23,'supported_features':385}");
            // The 6000 ms wait allows for any hold still running from the sends above.
            h.Until(() => h.Value(ac, "status") == "Heat 23° · now 19°", "the new state", 6000);
            Assert.Equal("heat", h.Value(ac, "hvacMode"));
            // The heat mode is enabled because hvac_modes lists heat.
            Assert.Equal("true", h.Value(ac, "heatModeEnabled"));

            // A heat/cool band: a dial sets its end, the other end comes from the current band.
            const string hall = "ha_climate_hall";
            Add(h, "climate.hall", "heat_cool", "{'hvac_modes':['off','heat_cool'],'min_temp':7,'max_temp':35,"
                + "'current_temperature':22,'target_temp_low':20,'target_temp_high':24,'humidity':45,'supported_features':391}");
            Assert.Equal("Heat & Cool 20–24° · now 22°", h.Value(hall, "status"));
            // Only the low end is given: 18 becomes target_temp_low, and target_temp_high keeps
            // the current band's 24.
            Sends(h, hall, "setpointHeat", 18, "climate.set_temperature climate.hall {'target_temp_low':18.0,'target_temp_high':24.0}");
            // Both ends arrive as the low and high command arguments.
            Runs(h, hall, "setTemperatureRange", "{'target_temp_low':19.0,'target_temp_high':26.0}", "low", 19, "high", 26);
            Sends(h, hall, "targetHumidity", 50, "climate.set_humidity climate.hall {'humidity':50.0}");

            // A setpoint that could not be sent goes back to the one Home Assistant last reported.
            h.Server.Stop();
            // The root online indicator going false confirms the device knows it is offline before
            // the setpoint is set.
            h.Until(() => h.Value("$root", "onlineIndicator:isOnline") == "false", "offline");
            Set(h, ac, "setpointHeat", 26);
            h.Until(() => h.Logged("dropped climate.set_temperature climate.living_room_ac"), "the dropped call");
            // The status falls back to the last reported heat setpoint, 23°.
            h.Until(() => h.Value(ac, "status") == "Heat 23° · now 19°", "the reported setpoint", 2000);
        }
    }

    [Fact]
    public void ClimateAndWaterHeaterUseFahrenheitAndItsDefaultRangeWhereHomeAssistantSaysSo()
    {
        // A Guid in "N" form gives each run its own states file, which is deleted in the finally
        // block even when an assertion fails.
        string path = Path.Combine(Path.GetTempPath(), "states-f-" + Guid.NewGuid().ToString("N") + ".json");
        // The unit_system says °F, and neither entity has min_temp or max_temp, so the default
        // Fahrenheit ranges apply.
        File.WriteAllText(path, J("{'unit_system':{'temperature':'°F'},'states':["
            + "{'entity_id':'switch.coffee_machine','state':'off','attributes':{}},"
            + "{'entity_id':'climate.den','state':'heat','attributes':{'hvac_modes':['off','heat'],'temperature':68,'supported_features':1}},"
            + "{'entity_id':'water_heater.tank','state':'eco','attributes':{'operation_list':['eco'],'temperature':120,'supported_features':1}}]}"));
        try
        {
            using (var h = new Harness(statesPath: path))
            {
                Assert.Equal("Fahrenheit", h.Value("ha_climate_den", "temperatureUnits"));
                Assert.Equal("Fahrenheit", h.Value("ha_water_heater_tank", "temperatureUnits"));
                // Without min_temp / max_temp: 45-95 °F for climate, 110-140 °F for a water heater.
                Sends(h, "ha_climate_den", "setpointHeat", 200, "climate.set_temperature climate.den {'temperature':95.0}");
                // 20 is below the 110 °F water heater bottom, so 110.0 is sent.
                Sends(h, "ha_water_heater_tank", "setpointHeat", 20, "water_heater.set_temperature water_heater.tank {'temperature':110.0}");
            }
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void FanCommandsReachTheFanServicesAndAFanGroupSwitchesItsMembers()
    {
        using (var h = new Harness())
        {
            const string id = "ha_fan_bedroom_ceiling";
            Assert.Equal("On · Speed 3", h.Value(id, "status"));
            // speed4 shows the discovered state as a step of the three speeds its percentage step
            // gives.
            Assert.Equal("3", h.Value(id, "speed4"));
            Runs(h, id, "off", "fan.turn_off fan.bedroom_ceiling {}");
            Runs(h, id, "toggle", "fan.toggle fan.bedroom_ceiling {}");
            // Speed 2 of 3 is sent as 66 % and held against HA's older state for 1.5 s.
            Sends(h, id, "speed4", "2", "fan.set_percentage fan.bedroom_ceiling {'percentage':66}");
            // The push lands inside the 1.5 s hold, so oscillating is applied at once while the
            // percentage stays at the sent 66 until the hold ends.
            h.Push("fan.bedroom_ceiling", "on", "{'percentage':100,'percentage_step':33.333333333333336,'supported_features':63,"
                + "'preset_modes':['auto'],'direction':'forward','oscillating':true}");
            h.Until(() => h.Value(id, "oscillating") == "true", "oscillating");
            Assert.Equal("66", h.Value(id, "percentage"));
            h.Until(() => h.Value(id, "percentage") == "100", "the held percentage", 4000);
            // Speed "1" of three is sent as 33.
            Runs(h, id, "setSpeed", "{'percentage':33}", "value", "1");
            const string fan = "{'percentage_step':33.333333333333336,'supported_features':63,'preset_modes':['auto'],'direction':'forward','oscillating':true,";
            NewerStateStays(h, id, 1500, "fan.bedroom_ceiling", "on " + fan + "'percentage':100}", "on " + fan + "'percentage':67}", "percentage", "67");
            // A dragged percentage sends only where it settles; 0 turns the fan off.
            int mark = h.Mark;
            // A 30 replaced by 0 sends a single turn_off, as the count of 1 shows.
            Set(h, id, "percentage", 30);
            Sends(h, id, "percentage", 0, "fan.turn_off");
            Assert.Equal(1, h.CallsSince(mark));
            // The string "off" maps to oscillating false.
            Runs(h, id, "setOscillation", "fan.oscillate fan.bedroom_ceiling {'oscillating':false}", "value", "off");
            Sends(h, id, "direction", "reverse", "fan.set_direction fan.bedroom_ceiling {'direction':'reverse'}");
            Sends(h, id, "presetMode", "auto", "fan.set_preset_mode fan.bedroom_ceiling {'preset_mode':'auto'}");
            // Going off and then on raises turnedOn.
            h.Push("fan.bedroom_ceiling", "off");
            h.Push("fan.bedroom_ceiling", "on");
            h.Until(() => Events(h, id).Contains("turnedOn"), "turnedOn");

            // The attic fan has a step of 1, so it shows a slider rather than speed steps.
            Add(h, "fan.attic", "off", "{'percentage':0,'percentage_step':1,'friendly_name':'Attic Fan','supported_features':1}");
            const string g = "ha_fangroup_fans";
            // Waiting on fan1ShowSlider means the attic fan holds row 1, and the bedroom fan with
            // its stepped speeds is row 2.
            Group(h, g, "Fans", "fan1ShowSlider", id, "ha_fan_attic");
            Assert.Equal("true", h.Value(g, "fan2ShowSpeed4"));
            h.Until(() => h.Value(g, "status") == "1 on", "1 on");
            mark = h.Mark;
            Runs(h, g, "allOff", "fan.turn_off fan.attic,fan.bedroom_ceiling {}");
            // Row 3 does not exist, so nothing is sent; the count of 2 below is allOff and
            // fan1Percentage.
            Set(h, g, "fan3On", true);
            Sends(h, g, "fan1Percentage", 40, "fan.set_percentage fan.attic {'percentage':40}");
            Assert.Equal(2, h.CallsSince(mark));
            h.Until(() => h.Value(g, "status") == "All on", "All on");
        }
    }

    [Fact]
    public void HumidifierCommandsReachTheHumidifierServicesAndItsStatusShowsWhatItDoes()
    {
        using (var h = new Harness())
        {
            const string id = "ha_humidifier_bedroom";
            Assert.Equal("Humidifying to 45 % · now 38 %", h.Value(id, "status"));
            Runs(h, id, "off", "humidifier.turn_off humidifier.bedroom {}");
            Sends(h, id, "isOn", true, "humidifier.turn_on humidifier.bedroom {}");
            // Sent rounded, once the slider stops.
            Set(h, id, "targetHumidity", 52);
            Sends(h, id, "targetHumidity", 55.4, "humidifier.set_humidity humidifier.bedroom {'humidity':55.0}");
            const string on = "on {'min_humidity':30,'max_humidity':80,'available_modes':['normal','eco'],'current_humidity':38,'supported_features':1,";
            NewerStateStays(h, id, 2500, "humidifier.bedroom", on + "'humidity':45}", on + "'humidity':50}", "targetHumidity", "50");
            Sends(h, id, "mode", "eco", "humidifier.set_mode humidifier.bedroom {'mode':'eco'}");
            // The action drying sets the status wording, together with the target and current
            // humidity.
            h.Push("humidifier.bedroom", "on", "{'current_humidity':52,'humidity':40,'action':'drying','supported_features':1}");
            h.Until(() => h.Value(id, "status") == "Drying to 40 % · now 52 %", "drying", 5000);
            h.Push("humidifier.bedroom", "off");
            h.Until(() => h.Value(id, "status") == "Off · now 52 %", "off");
            // Discovery and the on pushes agree, so only the off raises an event.
            Assert.Equal(new[] { "turnedOff" }, Events(h, id));
            // Modes only with feature bit 1.
            Add(h, "humidifier.plain", "on", "{'available_modes':['eco'],'humidity':40,'supported_features':0}");
            // Modes stay hidden because supported_features is 0, even though available_modes is
            // present.
            Assert.Equal("false", h.Value("ha_humidifier_plain", "hasModes"));
        }
    }

    [Fact]
    public void WaterHeaterCommandsReachTheWaterHeaterServices()
    {
        using (var h = new Harness())
        {
            const string id = "ha_water_heater_boiler";
            Assert.Equal("Eco · 55° · now 50°", h.Value(id, "status"));
            Sends(h, id, "setpointHeat", 52, "water_heater.set_temperature water_heater.boiler {'temperature':52.0}");
            const string eco = "eco {'operation_list':['eco','electric','performance','off'],'operation_mode':'eco','current_temperature':50,'supported_features':15,";
            NewerStateStays(h, id, 2500, "water_heater.boiler", eco + "'temperature':55}", eco + "'temperature':48}", "setpointHeat", "48");
            Sends(h, id, "operationMode", "performance", "water_heater.set_operation_mode water_heater.boiler {'operation_mode':'performance'}");
            Sends(h, id, "isOn", false, "water_heater.turn_off water_heater.boiler {}");
            Sends(h, id, "awayMode", true, "water_heater.set_away_mode water_heater.boiler {'away_mode':true}");
            h.Push("water_heater.boiler", "eco", "{'operation_list':['eco','off'],'operation_mode':'eco','away_mode':'on',"
                + "'current_temperature':47.5,'temperature':50,'supported_features':15}");
            // Away mode appears in the status as "away".
            h.Until(() => h.Value(id, "status") == "Eco · 50° · away · now 47.5°", "the new state", 5000);
            // Without ON_OFF, off and on go through the operation modes.
            Add(h, "water_heater.tank", "eco", "{'operation_list':['off','eco','electric'],'temperature':50,'supported_features':3}");
            // Without ON_OFF, off selects the off operation mode and on selects eco.
            Sends(h, "ha_water_heater_tank", "isOn", false, "water_heater.set_operation_mode water_heater.tank {'operation_mode':'off'}");
            Sends(h, "ha_water_heater_tank", "isOn", true, "water_heater.set_operation_mode water_heater.tank {'operation_mode':'eco'}");
        }
    }

    [Fact]
    public void NumbersSetTheirValueInTheirOwnStepsAndANumberGroupSetsItsRows()
    {
        using (var h = new Harness())
        {
            const string id = "ha_number_desk_height";
            // 75 within 60–120 is (75 − 60) / (120 − 60) = 25 %.
            Assert.Equal("75.0 cm", h.Value(id, "status"));
            Assert.Equal("25", h.Value(id, "percent"));
            // 80.3 snaps to the 0.5 step and is sent as 80.5.
            Runs(h, id, "setValue", "number.set_value number.desk_height {'value':80.5}", "value", 80.3);
            const string cm = " {'min':60,'max':120,'step':0.5,'unit_of_measurement':'cm'}";
            NewerStateStays(h, id, 2000, "number.desk_height", "75.0" + cm, "100.0" + cm, "valueText", "100.0 cm");
            // 50 % of 60–120 is 60 + 0.5 × 60 = 90.0.
            Sends(h, id, "percent", 50, "number.set_value number.desk_height {'value':90.0}");
            // isAboveMin false sets the minimum, 60.0.
            Sends(h, id, "isAboveMin", false, "number.set_value number.desk_height {'value':60.0}");
            // 42 is sent as 40.0, in the input number's own steps.
            Runs(h, "ha_input_number_target_volume", "setValue", "input_number.set_value input_number.target_volume {'value':40.0}", "value", 42);

            const string g = "ha_numbergroup_office";
            Group(h, g, "Office", "number2Visible", id, "ha_input_number_target_volume");
            int mark = h.Mark;
            // Row 3 does not exist, so nothing is sent; the count of 2 below is number2On and
            // number1Percent.
            Set(h, g, "number3Percent", 50);
            // Switching a number row on sends its maximum, 100.0.
            Sends(h, g, "number2On", true, "input_number.set_value input_number.target_volume {'value':100.0}");
            Sends(h, g, "number1Percent", 100, "number.set_value number.desk_height {'value':120.0}");
            Assert.Equal(2, h.CallsSince(mark));
            // The group status joins each member's value.
            h.Until(() => h.Value(g, "status") == "120.0 cm · 100 %", "the summary");

            // A level that could not be sent goes back to the one Home Assistant last reported.
            h.Server.Stop();
            h.Until(() => h.Value("$root", "onlineIndicator:isOnline") == "false", "offline");
            Set(h, id, "percent", 10);
            // 10 % of the range is 60 + 6 = 66.0, shown at once before the send is dropped.
            Assert.Equal("66.0 cm", h.Value(id, "valueText"));
            h.Until(() => h.Logged("dropped number.set_value number.desk_height"), "the dropped call");
            // The value falls back to 100.0, the last state reported by NewerStateStays.
            h.Until(() => h.Value(id, "valueText") == "100.0 cm", "the reported level", 2000);
        }
    }

    [Fact]
    public void SelectsChooseAnOptionOrStepAndASelectGroupPicksPerRow()
    {
        using (var h = new Harness())
        {
            const string id = "ha_select_washer_program";
            Assert.Equal("Cotton", h.Value(id, "currentOption"));
            Runs(h, id, "selectOption", "select.select_option select.washer_program {'option':'Wool'}", "option", "Wool");
            // Matched ignoring case and punctuation.
            Runs(h, id, "setOption", "select.select_option select.washer_program {'option':'Quick 30'}", "value", "quick-30");
            Runs(h, id, "previous", "select.select_previous select.washer_program {}");
            Runs(h, "ha_input_select_house_mode", "next", "input_select.select_next input_select.house_mode {}");
            // A state without options keeps the last ones.
            h.Push("select.washer_program", "Eco", "{'options':['Eco','Wool']}");
            h.Until(() => h.Value(id, "options") == J("[{'name':'Eco'},{'name':'Wool'}]"), "the new options");
            // An unavailable state clears currentOption but keeps the last options.
            h.Push("select.washer_program", "unavailable", "{}");
            h.Until(() => h.Value(id, "status") == "Unavailable", "unavailable");
            Assert.Equal("", h.Value(id, "currentOption"));
            Assert.Equal(J("[{'name':'Eco'},{'name':'Wool'}]"), h.Value(id, "options"));

            const string g = "ha_selectgroup_modes";
            Group(h, g, "Modes", "select2Visible", id, "ha_input_select_house_mode");
            // The house mode select holds row 1 of the group.
            Assert.Equal("House Mode · Home", h.Value(g, "select1Label"));
            Assert.Equal("Home · Unavailable", h.Value(g, "status"));
            int mark = h.Mark;
            // Row 3 does not exist, so only the row 1 call is counted.
            h.Do(g, "select3Option", "option", "Away");
            Runs(h, g, "select1Option", "input_select.select_option input_select.house_mode {'option':'Away'}", "option", "Away");
            Assert.Equal(1, h.CallsSince(mark));
        }
    }

    [Fact]
    public void ATodoListShowsItsItemsAndMarksThemAndARemovedListUnsubscribes()
    {
        using (var h = new Harness())
        {
            const string id = "ha_todo_shopping_list";
            // Items arrive after the device exists, so the test waits for row 3.
            h.Until(() => h.Value(id, "item3Label") == "Coffee", "the items");
            Assert.Equal("2 to do", h.Value(id, "status"));
            Assert.Equal("true", h.Value(id, "item3Done"));
            Assert.Equal("false", h.Value(id, "item4Visible"));
            // Each row toggles its item: item 1 is open and becomes completed, item 3 is done and
            // goes back to needs_action.
            Runs(h, id, "item1", "todo.update_item todo.shopping_list {'item':'a1','status':'completed'}");
            Runs(h, id, "item3", "todo.update_item todo.shopping_list {'item':'a3','status':'needs_action'}");
            // Open items first; a row past the list sends nothing.
            h.Server.Command(J("items todo.shopping_list [{'uid':'a1','summary':'Milk','status':'completed'},{'uid':'a4','summary':'Eggs','status':'needs_action'}]"));
            h.Until(() => h.Value(id, "item3Visible") == "false", "the new list");
            Assert.Equal("Eggs", h.Value(id, "item1Label"));
            Assert.Equal("Milk", h.Value(id, "item2Label"));
            // A state of 0 open items gives "All done".
            h.Push("todo.shopping_list", "0");
            h.Until(() => h.Value(id, "status") == "All done", "All done");
            int mark = h.Mark;
            h.Do(id, "item3");
            // Row 1 now holds Eggs, so the uid sent is a4.
            Runs(h, id, "item1", "{'item':'a4','status':'completed'}");
            Assert.Equal(1, h.CallsSince(mark));

            // Removals wait for the in-use check, 2 min after the start: its work is run now.
            object platform = Find(h.Controller, typeof(HomeAssistantPlatform), 0);
            typeof(HomeAssistantPlatform).GetMethod("CheckMembersInUse", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(platform, null);
            // With the in-use check already run, the removal first shows the device as
            // unavailable.
            h.Server.Command("remove todo.shopping_list");
            h.Until(() => h.Value(id, "status") == "Unavailable", "shown gone");
            mark = h.Mark;
            h.Server.Command("drop");
            // After "drop", the subscription for the removed list is ended with
            // unsubscribe_events, and the controller id disappears.
            h.Call("\"type\":\"unsubscribe_events\"", mark);
            h.Until(() => !h.Controller.ControllerIds.Contains(id), "the list removed");
        }
    }

    // The object of that type inside the controller.
    static object Find(object from, Type type, int depth)
    {
        // Returns the first object of the type found in field order, starting with the object
        // itself.
        if (from == null || type.IsInstanceOfType(from)) return from;
        // The depth cap bounds the recursion through reference cycles; objects more than four
        // field hops below the start are not found.
        if (depth > 3) return null;
        // DeclaredOnly on each level of the base-type chain reads every private field of each base
        // class once.
        for (Type t = from.GetType(); t != null; t = t.BaseType)
            foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                // Value types and strings cannot hold the object, so they are skipped. Array
                // elements are never walked, because an array has no fields.
                if (field.FieldType.IsValueType || field.FieldType == typeof(string)) continue;
                object found = Find(field.GetValue(from), type, depth + 1);
                if (found != null) return found;
            }
        return null;
    }

    [Fact]
    public void SensorsShowTheirValueWordOrTextAndRaiseTheirEvents()
    {
        using (var h = new Harness())
        {
            const string temp = "ha_sensor_living_room_temperature", door = "ha_binary_sensor_front_door_contact";
            Assert.Equal("21.4 °C", h.Value(temp, "status"));
            Assert.Equal("21.4", h.Value(temp, "gaugeValue"));
            HasPage(h, temp, "SensorGauge.xml");
            Assert.Equal("Closed", h.Value(door, "status"));
            HasPage(h, door, "Sensor.xml");
            Assert.Equal("Away", h.Value("ha_person_alex", "status"));
            HasPage(h, "ha_weather_home", "Weather.xml");
            Assert.Equal("Partly cloudy · 18.3 °C", h.Value("ha_weather_home", "status"));
            Assert.Equal("••••••", h.Value("ha_text_wifi_password", "status"));
            Assert.Equal("07:00", h.Value("ha_input_datetime_alarm_time", "status"));
            Assert.Equal("1 Jul 2024", h.Value("ha_date_next_service", "status"));
            // The expected text converts a UTC instant to local time, so the check holds in any
            // time zone.
            Assert.Equal(new DateTimeOffset(2024, 7, 20, 6, 0, 0, TimeSpan.Zero).ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture),
                h.Value("ha_datetime_holiday_start", "status"));
            Assert.Equal("Dentist · until 11:00", h.Value("ha_calendar_family", "status"));

            // A numeric sensor pushes at most once in 2 s, then the last value; a binary sensor at once.
            h.Push("sensor.living_room_temperature", "22.5");
            // The first value after a quiet period shows at once.
            h.Until(() => h.Value(temp, "status") == "22.5 °C", "the first value");
            h.Push("sensor.living_room_temperature", "23.9");
            h.Push("binary_sensor.front_door_contact", "on");
            h.Until(() => h.Value(door, "status") == "Open", "Open");
            // 23.9 came within the 2 s window, so the old value still shows while the door has
            // already changed.
            Assert.Equal("22.5 °C", h.Value(temp, "status"));
            // The last held value is applied when the window ends; the 4000 ms wait covers the
            // window.
            h.Until(() => h.Value(temp, "status") == "23.9 °C", "the trailing value", 4000);
            // The discovery state is the first end state seen; a zone counts as away.
            h.Push("binary_sensor.front_door_contact", "off");
            h.Push("binary_sensor.front_door_contact", "on");
            // Work is a zone, counted as away like the discovered Away, so only the arrival home
            // raises becameOn.
            h.Push("person.alex", "Work");
            h.Push("person.alex", "home");
            h.Until(() => Events(h, "ha_person_alex").Length == 1, "arrived");
            Assert.Equal(new[] { "becameOn" }, Events(h, "ha_person_alex"));
            Assert.Equal(new[] { "becameOn", "becameOff", "becameOn" }, Events(h, door));

            // An event entity: the discovery stamp only seeds, a new one raises its events, the same one again
            // only after unknown.
            const string bell = "ha_event_front_doorbell";
            foreach (string state in new[] { "2024-06-01T09:25:00.000+00:00",
                "2024-06-01T09:25:00.000+00:00 {'event_type':'ring'}", "unknown", "2024-06-01T09:25:00.000+00:00" })
                h.Push("event.front_doorbell", state);
            h.Until(() => Events(h, bell).Length == 4, "two rings");
            // The four entries are two rings, each an anyEvent followed by its event_ring.
            Assert.Equal(new[] { "anyEvent", "event_ring", "anyEvent", "event_ring" }, Events(h, bell));
        }
    }

    [Fact]
    public void ASensorGroupShowsItsMembersValues()
    {
        using (var h = new Harness())
        {
            const string g = "ha_sensorgroup_climate";
            Group(h, g, "Climate", "sensor2Visible", "ha_sensor_living_room_temperature", "ha_sensor_outdoor_humidity");
            Assert.Equal("Living Room Temperature", h.Value(g, "sensor1Title"));
            Assert.Equal("21.4 °C", h.Value(g, "sensor1Value"));
            Assert.Equal("72 %", h.Value(g, "sensor2Value"));
            // The group tile icon is checked for a temperature and a humidity member.
            Assert.Equal("icClimateRegular", h.Value(g, "tileIcon"));
            h.Push("sensor.outdoor_humidity", "75");
            h.Until(() => h.Value(g, "sensor2Value") == "75 %", "the new value");
            // A member that leaves clears its row.
            h.Controller.ApplyConfiguration("ha_sensor_outdoor_humidity", new Dictionary<string, string> { { "_Group_", "" } });
            h.Until(() => h.Value(g, "sensor2Visible") == "false", "the row cleared");
            Assert.Equal("true", h.Value(g, "sensor1Visible"));
        }
    }
}
