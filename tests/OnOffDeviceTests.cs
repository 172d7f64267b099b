/*
 * Checks each on/off-style device kind end to end. A test pushes an entity state into the Home
 * Assistant test server with h.Push, waits for the published controller values with Wait,
 * WaitNumber or Added, sends Crestron commands with h.Do and then uses h.Call to check that the
 * matching call_service line reached the server. Each test opens its own Harness in a using block,
 * so the devices that are present from the start (the porch, hallway, kitchen and desk lights, the
 * two locks, the garage door, the coffee machine and the rest) begin fresh every time. h.Mark
 * records a position in the server's lines, so a check given that mark, such as h.Call, NoCall or
 * CallsSince, only looks at calls made after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

// The jobs of devices switched, locked, opened or pressed: lights, locks, garage doors, switches and sirens (with
// their groups), buttons (with their group), remotes and vacuums, each through EntryPoint and the Home Assistant stand-in.
public class OnOffDeviceTests
{
    /// <summary>
    /// Opens an attribute object with single quotes and no closing brace, so each caller appends
    /// the rest and the closing brace itself. A light listing both color_temp and hs is the kind
    /// whose colour temperature follows Home Assistant only in color_temp mode, as the lamp test
    /// shows.
    /// </summary>
    private const string ColourAndWhite = "{'supported_color_modes':['color_temp','hs'],";

    /// <summary>
    /// Compares the value as a string. Passing null waits for the property to be absent or null,
    /// which is how the lock and garage tests check that an unknown state clears the value.
    /// </summary>
    private static void Wait(Harness h, string id, string property, string value) { h.Until(() => h.Value(id, property) == value, id + " " + property + " = " + value); }

    private static void WaitNumber(Harness h, string id, string property, double value)
    {
        // Parses with the invariant culture so a decimal point reads the same on any machine. A
        // missing value becomes -1, which matches none of the levels waited for here, and the
        // 0.0005 tolerance absorbs rounding such as 200/359.
        h.Until(() => Math.Abs(double.Parse(h.Value(id, property) ?? "-1", CultureInfo.InvariantCulture) - value) < 0.0005,
            id + " " + property + " = " + value);
    }

    /// <summary>
    /// Counts the entries in h.Changes of the form "event &lt;id&gt; &lt;eventId&gt;", so a test
    /// can prove that a repeated state raised no second event.
    /// </summary>
    private static int Events(Harness h, string id, string eventId) { return h.Changes.Count(c => c == "event " + id + " " + eventId); }

    /// <summary>
    /// Looks only at the server lines after index from: pass 0 to check the whole run, or a mark to
    /// check only since that point.
    /// </summary>
    private static void NoCall(Harness h, int from, string text) { Assert.DoesNotContain(h.Server.Lines.Skip(from), l => l.Contains(text)); }

    /// <summary>
    /// Builds the JSON expected in lock:lastLockEvent. The user is inserted raw, so pass null for
    /// no user and a quoted string otherwise.
    /// </summary>
    private static string LockEvent(string type, string user) { return "{\"eventType\":\"" + type + "\",\"associatedUserId\":" + user + "}"; }

    /// <summary>
    /// Waits until every given id is published, using the method group h.Published as the test
    /// applied to each id.
    /// </summary>
    private static void Added(Harness h, params string[] ids) { h.Until(() => ids.All(h.Published), string.Join(", ", ids)); }

    [Fact]
    public void LightsTakeTheirKindFromTheColourModesAndTurnOnDimColourAndFollowHomeAssistant()
    {
        using (var h = new Harness())
        {
            // The strip lists only hs and is expected to be a Color Light. The bulb lists no
            // colour mode and falls back to a Dimmable Light, as the model checks below show.
            h.Push("light.strip", "on", "{'supported_color_modes':['hs'],'color_mode':'hs','hs_color':[200,40],'brightness':255,'friendly_name':'Strip'}");
            h.Push("light.bulb", "off", "{'supported_color_modes':[],'friendly_name':'Bulb'}");
            Added(h, "ha_light_strip", "ha_light_bulb");
            // On the root, platform:managedDevices holds a JSON object keyed by controller id, and
            // each entry carries its model and uxCategory.
            var devices = JObject.Parse(h.Value("$root", "platform:managedDevices"));
            // Each pair is the short entity name, then the model expected for it.
            foreach (var pair in new[] { "porch:Switched Light", "hallway:Dimmable Light", "desk:Tunable White Light",
                "kitchen:Color + White Light", "strip:Color Light", "bulb:Dimmable Light" })
                Assert.Equal(pair.Split(':')[1], (string)devices["ha_light_" + pair.Split(':')[0]]["model"]);
            // A switched light publishes no dimmer level at all.
            Assert.False(h.Controller.GetState("ha_light_porch").Values.ContainsKey("lightDimmer:level"));
            // Hue is published on a 0..1 scale by dividing the degrees by 359, so 200 degrees
            // reads as about 0.557.
            WaitNumber(h, "ha_light_strip", "lightColor:hue", 200.0 / 359);

            h.Do("ha_light_porch", "light:on");
            h.Call("call_service light.turn_on light.porch {}");
            h.Do("ha_light_porch", "light:off");
            h.Call("call_service light.turn_off light.porch {}");
            // Level 0.4 is sent as brightness 0.4 × 255 = 102.
            h.Do("ha_light_hallway", "lightDimmer:setLevel", "level", 0.4);
            h.Call("call_service light.turn_on light.hallway {\"brightness\":102}");
            // Hue 0.5 × 359 = 179.5 degrees and saturation 0.8 × 100 = 80.0 are sent together as
            // hs_color in one turn_on call.
            h.Do("ha_light_kitchen", "lightColor:setHue", "level", 0.5);
            h.Do("ha_light_kitchen", "lightColor:setSaturation", "level", 0.8);
            h.Call("call_service light.turn_on light.kitchen {\"hs_color\":[179.5,80.0]}");
            // Colour temperature is set in kelvin and sent unchanged as color_temp_kelvin.
            h.Do("ha_light_desk", "lightColorTemperature:setLevel", "level", 3000);
            h.Call("call_service light.turn_on light.desk {\"color_temp_kelvin\":3000}");

            // From here on, states pushed from Home Assistant must show on the controls.
            h.Push("light.porch", "on");
            Wait(h, "ha_light_porch", "light:isOn", "true");
            // Brightness 51 reads as level 51 / 255 = 0.2.
            h.Push("light.hallway", "on", "{'supported_color_modes':['brightness'],'brightness':51}");
            WaitNumber(h, "ha_light_hallway", "lightDimmer:level", 0.2);
            // hs_color 120/50 at brightness 255 reads as hue 120/359, saturation 0.5 and level 1.
            h.Push("light.kitchen", "on", ColourAndWhite + "'color_mode':'hs','hs_color':[120,50],'brightness':255}");
            WaitNumber(h, "ha_light_kitchen", "lightColor:hue", 120.0 / 359);
            WaitNumber(h, "ha_light_kitchen", "lightColor:saturation", 0.5);
            WaitNumber(h, "ha_light_kitchen", "lightDimmer:level", 1);
            // The pushed 3500 K replaces the 3000 K sent earlier.
            h.Push("light.desk", "on", "{'supported_color_modes':['color_temp'],'color_mode':'color_temp','color_temp_kelvin':3500,'brightness':200}");
            Wait(h, "ha_light_desk", "lightColorTemperature:level", "3500");
        }
    }

    [Fact]
    public void LightSendsAreCollectedAndHomeAssistantFeedbackIsHeldAfterACommand()
    {
        using (var h = new Harness())
        {
            // The lamp lists kelvin limits of 2000 and 6500, the range the clamping below keeps
            // to.
            h.Push("light.lamp", "off", ColourAndWhite + "'min_color_temp_kelvin':2000,'max_color_temp_kelvin':6500,'friendly_name':'Lamp'}");
            Added(h, "ha_light_lamp");
            // The hallway was found on: a level under 0.02 right after the start is taken for a stale replay.
            h.Do("ha_light_hallway", "lightDimmer:setLevel", "level", 0.01);
            Assert.True(h.Logged("Ignored level 0.01 for light.hallway"));
            // A colour set while off waits for the next turn-on; the smallest level still sends brightness 1.
            h.Do("ha_light_lamp", "lightColor:setHue", "level", 0.25);
            h.Do("ha_light_lamp", "lightColor:setSaturation", "level", 0.5);
            h.Do("ha_light_lamp", "lightDimmer:setLevel", "level", 0.001);
            // Hue 0.25 × 359 = 89.75 is sent rounded to 89.8. Level 0.001 × 255 is far below 1,
            // yet brightness 1 is sent rather than a turn_off.
            h.Call("call_service light.turn_on light.lamp {\"brightness\":1,\"hs_color\":[89.8,50.0]}");
            // Checks from the start of the run: the ignored hallway level reached the server in no
            // form.
            NoCall(h, 0, "light.hallway");

            // With colour and colour temperature both pending, the one touched last is sent.
            int mark = h.Mark;
            h.Do("ha_light_lamp", "lightColor:setHue", "level", 0.5);
            h.Do("ha_light_lamp", "lightEmulatedColorTemperature:setLevel", "level", 3000);
            h.Call("call_service light.turn_on light.lamp {\"color_temp_kelvin\":3000}", mark);
            // The hue set first is dropped rather than sent along with the colour temperature.
            NoCall(h, mark, "hs_color");
            mark = h.Mark;
            h.Do("ha_light_lamp", "lightEmulatedColorTemperature:setLevel", "level", 4000);
            h.Do("ha_light_lamp", "lightColor:setHue", "level", 0.6);
            // 0.6 × 359 = 215.4, and the saturation of 0.5 set earlier is kept and sent as 50.0.
            h.Call("call_service light.turn_on light.lamp {\"hs_color\":[215.4,50.0]}", mark);
            NoCall(h, mark, "color_temp_kelvin");

            // Kelvin is clamped both ways; of two states held after a command only the newest is applied.
            mark = h.Mark;
            h.Do("ha_light_lamp", "lightEmulatedColorTemperature:setLevel", "level", 9000);
            // 9000 K is above the lamp's maximum and is sent as 6500.
            h.Call("call_service light.turn_on light.lamp {\"color_temp_kelvin\":6500}", mark);
            // Two states arrive after the command. Brightness 25 would read about 0.098 and must
            // never show; only the newer brightness 51, read as 0.2, is applied.
            h.Push("light.lamp", "on", ColourAndWhite + "'color_mode':'color_temp','color_temp_kelvin':1500,'brightness':25}");
            h.Push("light.lamp", "on", ColourAndWhite + "'color_mode':'color_temp','color_temp_kelvin':1500,'brightness':51}");
            WaitNumber(h, "ha_light_lamp", "lightDimmer:level", 0.2);
            // The 1500 K in the state is below the lamp's minimum and shows as 2000.
            Assert.Equal("2000", h.Value("ha_light_lamp", "lightEmulatedColorTemperature:level"));
            // No change ever published the level taken from the older of the two held states.
            Assert.DoesNotContain(h.Changes, c => c.StartsWith("ha_light_lamp lightDimmer:level = 0.09"));
            // A colour + white light takes HA's colour temperature only in color_temp mode.
            h.Push("light.lamp", "on", ColourAndWhite + "'color_mode':'hs','hs_color':[10,20],'color_temp_kelvin':5000,'brightness':51}");
            WaitNumber(h, "ha_light_lamp", "lightColor:saturation", 0.2);
            // In hs mode the 5000 K in the attributes is ignored, so the level stays at 2000.
            Assert.Equal("2000", h.Value("ha_light_lamp", "lightEmulatedColorTemperature:level"));

            // A level of 0 turns the light off.
            mark = h.Mark;
            h.Do("ha_light_lamp", "lightDimmer:setLevel", "level", 0);
            h.Call("call_service light.turn_off light.lamp {}", mark);
        }
    }

    [Fact]
    public void LocksLockUnlockAndOpenWithThePinAndShowStateEventsAndBattery()
    {
        using (var h = new Harness())
        {
            // The PIN is stored trimmed, so the spaces around it never reach the code that is
            // sent.
            h.Apply("ha_lock_back_door", "_PinCode_", " 1234 ");
            // The command result reads None once the lock call has gone out.
            Assert.Equal("None", h.Do("ha_lock_back_door", "lock:lock").Value.Value.ToString());
            h.Call("call_service lock.lock lock.back_door {\"code\":\"1234\"}");
            // openLatch maps to lock.open and carries the PIN code as well.
            h.Do("ha_lock_back_door", "openLatch");
            h.Call("call_service lock.open lock.back_door {\"code\":\"1234\"}");
            // The front door has no PIN, so its call carries an empty object.
            h.Do("ha_lock_front_door", "lock:unlock");
            h.Call("call_service lock.unlock lock.front_door {}");

            // A flip that follows our own command is a remote one, the first after discovery too.
            h.Push("lock.front_door", "unlocked");
            // With no changed_by attribute, associatedUserId is null.
            Wait(h, "ha_lock_front_door", "lock:lastLockEvent", LockEvent("UnlockedRemotely", "null"));
            Assert.Equal("Unlocked", h.Value("ha_lock_front_door", "lock:state"));
            // changed_by is trimmed, and a non-empty value is reported as the user of the event.
            h.Push("lock.front_door", "locked", "{'changed_by':' Alex '}");
            Wait(h, "ha_lock_front_door", "lock:lastLockEvent", LockEvent("Locked", "\"Alex\""));
            // Opening counts as an unlock.
            h.Push("lock.back_door", "locked", "{'changed_by':'','supported_features':1}");
            // An empty changed_by also gives a null user.
            Wait(h, "ha_lock_back_door", "lock:lastLockEvent", LockEvent("Locked", "null"));
            h.Push("lock.back_door", "open", "{'changed_by':'','supported_features':1}");
            Wait(h, "ha_lock_back_door", "lock:lastLockEvent", LockEvent("UnlockedRemotely", "null"));

            // The battery sensor of the same HA device.
            Assert.Equal("87", h.Value("ha_lock_front_door", "batteryInformation:level"));
            // A reading of 10 falls in the Low band.
            h.Push("sensor.front_door_lock_battery", "10");
            Wait(h, "ha_lock_front_door", "batteryInformation:state", "Low");
            Assert.Equal("10", h.Value("ha_lock_front_door", "batteryInformation:level"));
        }
    }

    [Fact]
    public void ALockReportingItsOwnBatteryKeepsItFromDiscoveryOn()
    {
        using (var h = new Harness())
        {
            // The back door carries its battery level in its own attributes, so 45 and Good are
            // known from discovery.
            Assert.Equal("45", h.Value("ha_lock_back_door", "batteryInformation:level"));
            Assert.Equal("Good", h.Value("ha_lock_back_door", "batteryInformation:state"));
            // Both locks count here: the front door through its battery sensor and the back door
            // through its own attribute.
            Assert.True(h.Logged("2 locks report a battery level"));
            Assert.False(h.Logged("no battery level in Home Assistant any more"));
            // The saved devices file records the kind LockBatteryOpen for the back door,
            // tab-separated after the entity id.
            string file = "/nvram/HomeAssistant_" + h.DriverId + "_Devices.txt";
            h.Until(() => File.Exists(file) && File.ReadAllText(file).Contains("lock.back_door\tLockBatteryOpen\t"), "the saved kind");
        }
    }

    [Fact]
    public void LockStatesBatteryBandsAndThePinHint()
    {
        using (var h = new Harness())
        {
            // Without a PIN a lock with a code format sends no code and says once that it needs one.
            h.Do("ha_lock_back_door", "lock:lock");
            // Only the unlock call is checked. The hint is logged once, although two commands went
            // out without a PIN.
            h.Do("ha_lock_back_door", "lock:unlock");
            h.Call("call_service lock.unlock lock.back_door {}");
            Assert.Equal(1, h.LogLines.Count(l => l.Contains("lock.back_door needs a PIN code")));
            // The front door has no code format, so it gets no PIN hint.
            h.Do("ha_lock_front_door", "lock:lock");
            h.Call("call_service lock.lock lock.front_door {}");
            Assert.False(h.Logged("lock.front_door needs a PIN code"));

            // Each pair maps a Home Assistant state to lock:state: opening and unlocking both read
            // Unlocking, and open reads Unlocked.
            foreach (var pair in new[] { "jammed:Jammed", "locking:Locking", "opening:Unlocking", "unlocking:Unlocking", "open:Unlocked", "locked:Locked" })
            {
                h.Push("lock.front_door", pair.Split(':')[0]);
                Wait(h, "ha_lock_front_door", "lock:state", pair.Split(':')[1]);
            }
            // A state word the driver does not know clears lock:state.
            h.Push("lock.front_door", "broken");
            Wait(h, "ha_lock_front_door", "lock:state", null);

            // Each entry is the pushed level, the shown level and the band. 15.4 shows as 15, 120
            // is capped at 100 and -3 is raised to 0. The cases place 5 and 0 at Critical, 15 at
            // Low, and 16 and 100 at Good.
            foreach (var pair in new[] { "5:5:Critical", "15.4:15:Low", "16:16:Good", "120:100:Good", "-3:0:Critical" })
            {
                var p = pair.Split(':');
                // Each push repeats the whole attribute set and changes only battery_level.
                h.Push("lock.back_door", "unlocked", "{'code_format':'^\\\\d{4}$','battery_level':" + p[0] + ",'supported_features':1}");
                Wait(h, "ha_lock_back_door", "batteryInformation:level", p[1]);
                Wait(h, "ha_lock_back_door", "batteryInformation:state", p[2]);
            }
            // An unreadable battery sensor is Unknown and keeps the last level.
            h.Push("sensor.front_door_lock_battery", "unavailable");
            Wait(h, "ha_lock_front_door", "batteryInformation:state", "Unknown");
            Assert.Equal("87", h.Value("ha_lock_front_door", "batteryInformation:level"));
        }
    }

    [Fact]
    public void GarageDoorsAndGatesOpenCloseToggleAndShowTheirState()
    {
        using (var h = new Harness())
        {
            // Each pair is the Crestron entry command, then the cover service it must call.
            foreach (var command in new[] { "open:open_cover", "close:close_cover", "toggle:toggle" })
            {
                h.Do("ha_cover_garage_door", "entry:" + command.Split(':')[0]);
                h.Call("call_service cover." + command.Split(':')[1] + " cover.garage_door {}");
            }
            // Closed is the state known from discovery.
            Assert.Equal("Closed", h.Value("ha_cover_garage_door", "entry:state"));
            // Each entry is the state, the current_position and the expected entry:state. An empty
            // position leaves the attribute out, and an empty expectation waits for null. Open at
            // position 40 reads PartiallyOpen, open at 0 or 100 reads Open, and stopped clears the
            // state.
            foreach (var pair in new[] { "open:40:PartiallyOpen", "opening::Opening", "open:100:Open", "closing::Closing",
                "open:0:Open", "closed::Closed", "open::Open", "stopped::" })
            {
                var p = pair.Split(':');
                h.Push("cover.garage_door", p[0], "{'device_class':'garage'" + (p[1].Length > 0 ? ",'current_position':" + p[1] : "") + "}");
                Wait(h, "ha_cover_garage_door", "entry:state", p[2].Length > 0 ? p[2] : null);
            }

            // device_class gate gives the model Gate, while the UI category stays GarageDoor.
            h.Push("cover.front_gate", "closed", "{'device_class':'gate','friendly_name':'Front Gate'}");
            Added(h, "ha_cover_front_gate");
            var devices = JObject.Parse(h.Value("$root", "platform:managedDevices"));
            Assert.Equal("Gate", (string)devices["ha_cover_front_gate"]["model"]);
            Assert.Equal("GarageDoor", (string)devices["ha_cover_front_gate"]["uxCategory"]);
            h.Do("ha_cover_front_gate", "entry:open");
            h.Call("call_service cover.open_cover cover.front_gate {}");
        }
    }

    [Fact]
    public void SwitchesOutletsTogglesAndSirensSwitchFollowAndRaiseTheirEvents()
    {
        using (var h = new Harness())
        {
            // Each controller id is ha_ followed by the entity id with its dot replaced by an
            // underscore.
            foreach (var entity in new[] { "switch.coffee_machine", "input_boolean.guest_mode", "siren.alarm" })
            {
                string id = "ha_" + entity.Replace('.', '_');
                string domain = entity.Split('.')[0];
                // The command names are the same for all three domains, and each call goes to the
                // entity's own domain.
                foreach (var command in new[] { "on:turn_on", "off:turn_off", "toggle:toggle" })
                {
                    // A mark is taken before each command, so each check sees only the calls made
                    // after that command.
                    int mark = h.Mark;
                    h.Do(id, command.Split(':')[0]);
                    h.Call("call_service " + domain + "." + command.Split(':')[1] + " " + entity + " {}", mark);
                }
                int at = h.Mark;
                // setIsOn with false sends turn_off in the entity's domain.
                h.Do(id, "setIsOn", "value", false);
                h.Call("call_service " + domain + ".turn_off " + entity + " {}", at);
            }

            // The first flip after discovery raises its event; a repeat or a state between two equal ends raises none.
            Assert.Equal("Off", h.Value("ha_switch_coffee_machine", "status"));
            h.Push("switch.coffee_machine", "on");
            Wait(h, "ha_switch_coffee_machine", "isOn", "true");
            h.Until(() => Events(h, "ha_switch_coffee_machine", "turnedOn") == 1, "turnedOn");
            // tileIcon follows the state: icQuickAction while on, icGenericDeviceOff once off.
            Assert.Equal("icQuickAction", h.Value("ha_switch_coffee_machine", "tileIcon"));
            // unknown shows as status Unknown with isOn false, and raises no event.
            h.Push("switch.coffee_machine", "unknown");
            Wait(h, "ha_switch_coffee_machine", "status", "Unknown");
            Assert.Equal("false", h.Value("ha_switch_coffee_machine", "isOn"));
            // This on follows the earlier on with only unknown between them, so it raises no
            // second turnedOn; the off that follows is the first turnedOff.
            h.Push("switch.coffee_machine", "on");
            h.Push("switch.coffee_machine", "off");
            h.Until(() => Events(h, "ha_switch_coffee_machine", "turnedOff") == 1, "turnedOff");
            Assert.Equal(1, Events(h, "ha_switch_coffee_machine", "turnedOn"));
            Assert.Equal("icGenericDeviceOff", h.Value("ha_switch_coffee_machine", "tileIcon"));

            // The toggle's first state after discovery raises its event as well.
            h.Push("input_boolean.guest_mode", "off");
            h.Until(() => Events(h, "ha_input_boolean_guest_mode", "turnedOff") == 1, "the toggle's turnedOff");
            // A siren that is on takes the police icon.
            h.Push("siren.alarm", "on");
            Wait(h, "ha_siren_alarm", "tileIcon", "icPoliceRegular");
            Assert.Equal(1, Events(h, "ha_siren_alarm", "turnedOn"));
        }
    }

    [Fact]
    public void WhileDisconnectedACommandIsDroppedAndTheControlShowsTheKnownState()
    {
        using (var h = new Harness())
        {
            // Stopping the server takes the root offline, and the wait below makes sure of it
            // before the command is sent.
            h.Server.Stop();
            h.Until(() => h.Value("$root", "onlineIndicator:isOnline") == "false", "offline");
            // Changes are counted from here, so the check sees only what the command caused.
            int before = h.Changes.Count;
            h.Do("ha_switch_coffee_machine", "on");
            // The on command is dropped, and isOn is published as its known value, false, rather
            // than left showing on.
            Assert.Contains("ha_switch_coffee_machine isOn = false", h.Changes.Skip(before));
            Assert.True(h.Logged("dropped switch.turn_on switch.coffee_machine"));
            // A lock command reports TimedOut, not None, while nothing can be sent.
            Assert.Equal("TimedOut", h.Do("ha_lock_front_door", "lock:unlock").Value.Value.ToString());
        }
    }

    [Fact]
    public void SwitchAndSirenGroupsSendOneCallPerDomainAndShowTheirMembers()
    {
        using (var h = new Harness())
        {
            h.Push("switch.kettle", "off", "{'friendly_name':'Kettle'}");
            h.Push("siren.backyard", "off", "{'friendly_name':'Backyard Siren'}");
            Added(h, "ha_switch_kettle", "ha_siren_backyard");
            // The three members span two domains, switch and input_boolean.
            foreach (var id in new[] { "ha_switch_coffee_machine", "ha_input_boolean_guest_mode", "ha_switch_kettle" })
                h.Apply(id, "_Group_", "Kitchen");
            h.Apply("ha_siren_alarm", "_Group_", "Outside");
            h.Apply("ha_siren_backyard", "_Group_", "Outside");
            const string group = "ha_switchgroup_kitchen";
            Added(h, group, "ha_sirengroup_outside");
            // Rows are sorted by name: Coffee Machine, Guest Mode and Kettle fill rows 1 to 3, and
            // row 4 is hidden.
            Wait(h, group, "switch3Label", "Kettle");
            Assert.Equal("Guest Mode", h.Value(group, "switch2Label"));
            // Guest mode starts on, so the status counts 1 on.
            Assert.Equal("true", h.Value(group, "switch2Value"));
            Assert.Equal("false", h.Value(group, "switch4Visible"));
            Assert.Equal("1 on", h.Value(group, "status"));

            // A single mark covers the whole block, so all five calls are counted together at the
            // end.
            int mark = h.Mark;
            // allOn sends one call per domain, with the switch entities joined by a comma.
            h.Do(group, "allOn");
            h.Call("call_service switch.turn_on switch.coffee_machine,switch.kettle {}", mark);
            h.Call("call_service input_boolean.turn_on input_boolean.guest_mode {}", mark);
            // Only the switch call of allOff is checked here; its input_boolean turn_off still
            // counts toward the five.
            h.Do(group, "allOff");
            h.Call("call_service switch.turn_off switch.coffee_machine,switch.kettle {}", mark);
            // Row 5 has no member and sends nothing, while row 3 is the kettle. The five calls are
            // two per domain for allOn and allOff plus this one.
            h.Do(group, "setSwitch5Value", "value", true);
            h.Do(group, "setSwitch3Value", "value", true);
            h.Call("call_service switch.turn_on switch.kettle {}", mark);
            Assert.Equal(5, h.CallsSince(mark));

            h.Push("switch.kettle", "on");
            Wait(h, group, "switch3Value", "true");
            Assert.Equal("On", h.Value(group, "switch3Status"));
            // The kettle and guest mode on make 2 on.
            Wait(h, group, "status", "2 on");
            h.Push("switch.coffee_machine", "on");
            // With all three members on, the status reads All on.
            Wait(h, group, "status", "All on");
            h.Push("input_boolean.guest_mode", "off");
            h.Push("switch.coffee_machine", "off");
            // With the kettle unavailable the status is Off; it becomes All off only once every
            // member reports off.
            h.Push("switch.kettle", "unavailable");
            Wait(h, group, "status", "Off");
            h.Push("switch.kettle", "off");
            Wait(h, group, "status", "All off");
            Assert.Equal("icGenericDeviceOff", h.Value(group, "tileIcon"));

            mark = h.Mark;
            // The siren group's allOn joins both sirens into one siren.turn_on call.
            h.Do("ha_sirengroup_outside", "allOn");
            h.Call("call_service siren.turn_on siren.alarm,siren.backyard {}", mark);
            h.Push("siren.backyard", "on");
            Wait(h, "ha_sirengroup_outside", "tileIcon", "icPoliceRegular");
            Assert.Equal("1 on", h.Value("ha_sirengroup_outside", "status"));
        }
    }

    [Fact]
    public void ButtonsScenesScriptsAndAutomationsPressAndRaisePressedWhenItHappensInHomeAssistant()
    {
        using (var h = new Harness())
        {
            // Each pair is the entity, then the service it calls when pressed.
            foreach (var pair in new[] { "button.router_restart:button.press", "input_button.wake_up:input_button.press",
                "scene.movie_night:scene.turn_on", "script.good_night:script.turn_on", "automation.lights_at_sunset:automation.trigger" })
            {
                string entity = pair.Split(':')[0];
                int mark = h.Mark;
                h.Do("ha_" + entity.Replace('.', '_'), "press");
                h.Call("call_service " + pair.Split(':')[1] + " " + entity + " {}", mark);
            }

            // The first press after discovery counts, and so does a second within the same second.
            const string wake = "ha_input_button_wake_up";
            // An input_button's state is a timestamp, and each new value counts as one press.
            h.Push("input_button.wake_up", "2024-06-01T10:05:00.100000+00:00");
            h.Until(() => Events(h, wake, "pressed") == 1, "the first press");
            // This value differs only in the fraction of a second.
            h.Push("input_button.wake_up", "2024-06-01T10:05:00.900000+00:00");
            h.Until(() => Events(h, wake, "pressed") == 2, "the second press");
            // Unavailable, and coming back with the same marker, is no press; "unknown" is none either.
            h.Push("input_button.wake_up", "unavailable");
            Wait(h, wake, "status", "Unavailable");
            // The same marker as the last press clears the status, but pressed stays at 2.
            h.Push("input_button.wake_up", "2024-06-01T10:05:00.900000+00:00");
            Wait(h, wake, "status", "");
            h.Push("input_button.wake_up", "unknown");
            // The button's first value after discovery counts as its first press.
            h.Push("button.router_restart", "2024-06-01T10:06:00.000000+00:00");
            h.Until(() => Events(h, "ha_button_router_restart", "pressed") == 1, "the button's press");
            Assert.Equal(2, Events(h, wake, "pressed"));

            // An automation counts a new last_triggered; while off it shows Disabled.
            h.Push("automation.lights_at_sunset", "on", "{'last_triggered':'2024-06-01T19:42:10.123456+00:00'}");
            h.Until(() => Events(h, "ha_automation_lights_at_sunset", "pressed") == 1, "the trigger");
            // last_triggered is unchanged, so no press is added, and state off shows Disabled.
            h.Push("automation.lights_at_sunset", "off", "{'last_triggered':'2024-06-01T19:42:10.123456+00:00'}");
            Wait(h, "ha_automation_lights_at_sunset", "status", "Disabled");
            // A script counts only on turning on, and shows Running meanwhile.
            h.Push("script.good_night", "on");
            Wait(h, "ha_script_good_night", "status", "Running");
            h.Push("script.good_night", "off");
            Wait(h, "ha_script_good_night", "status", "");
            // A scene's new timestamp state counts as its press.
            h.Push("scene.movie_night", "2024-06-01T20:00:00.000000+00:00");
            h.Until(() => Events(h, "ha_scene_movie_night", "pressed") == 1, "the scene");
            // The script counted one press when it turned on; turning off added none.
            Assert.Equal(1, Events(h, "ha_script_good_night", "pressed"));
            Assert.Equal(1, Events(h, "ha_automation_lights_at_sunset", "pressed"));
        }
    }

    [Fact]
    public void AButtonGroupPressesEachRowsMemberAndLabelsItsRows()
    {
        using (var h = new Harness())
        {
            // Four kinds join the one group named Evening.
            foreach (var id in new[] { "ha_scene_movie_night", "ha_script_good_night", "ha_automation_lights_at_sunset", "ha_input_button_wake_up" })
                h.Apply(id, "_Group_", "Evening");
            const string group = "ha_buttongroup_evening";
            Added(h, group);
            // Rows are sorted by name: Good Night is row 1 and Wake Up row 4.
            Wait(h, group, "button4Label", "Wake Up");
            Assert.Equal("Good Night", h.Value(group, "button1Label"));
            Assert.Equal("true", h.Value(group, "button4Visible"));
            Assert.Equal("false", h.Value(group, "button5Visible"));
            int mark = h.Mark;
            // Row 5 is hidden, and pressing it sends nothing, as the final count shows.
            h.Do(group, "button5Press");
            string[] calls = { "script.turn_on script.good_night", "automation.trigger automation.lights_at_sunset",
                "scene.turn_on scene.movie_night", "input_button.press input_button.wake_up" };
            for (int i = 0; i < calls.Length; i++)
            {
                h.Do(group, "button" + (i + 1) + "Press");
                h.Call("call_service " + calls[i] + " {}", mark);
            }
            // Exactly one call per row was made, none for row 5.
            Assert.Equal(calls.Length, h.CallsSince(mark));
            h.Push("script.good_night", "on");
            // A running script's row shows its status after its name.
            Wait(h, group, "button1Label", "Good Night: Running");
        }
    }

    [Fact]
    public void RemotesSwitchStartActivitiesAndFollowHomeAssistant()
    {
        using (var h = new Harness())
        {
            const string tv = "ha_remote_living_room_tv";
            // The status joins on or off and the current activity with a middle dot.
            Assert.Equal("On · Watch TV", h.Value(tv, "status"));
            int mark = h.Mark;
            foreach (var command in new[] { "on:turn_on", "off:turn_off", "toggle:toggle" })
            {
                h.Do(tv, command.Split(':')[0]);
                h.Call("call_service remote." + command.Split(':')[1] + " remote.living_room_tv {}", mark);
            }
            // activity5 has no entry and sends nothing; activity2 sends Watch TV.
            h.Do(tv, "activity5");
            h.Do(tv, "activity2");
            h.Call("call_service remote.turn_on remote.living_room_tv {\"activity\":\"Watch TV\"}", mark);
            h.Do(tv, "setActivity", "value", "Play Music");
            h.Call("call_service remote.turn_on remote.living_room_tv {\"activity\":\"Play Music\"}", mark);
            // On, off, toggle and two activities make five calls.
            Assert.Equal(5, h.CallsSince(mark));
            Assert.Equal("false", h.Value(tv, "activity4Visible"));

            const string attributes = "{'activity_list':['PowerOff','Watch TV','Play Music'],'supported_features':4,'current_activity':'";
            // current_activity PowerOff shows as no activity.
            h.Push("remote.living_room_tv", "off", attributes + "PowerOff'}");
            Wait(h, tv, "status", "Off");
            Assert.Equal("", h.Value(tv, "currentActivity"));
            Assert.Equal("false", h.Value(tv, "isOn"));
            // A single turnedOff is raised, by this first off after discovery.
            Assert.Equal(1, Events(h, tv, "turnedOff"));
            h.Push("remote.living_room_tv", "on", attributes + "Play Music'}");
            Wait(h, tv, "status", "On · Play Music");
            Assert.Equal("Play Music", h.Value(tv, "currentActivity"));
            Assert.Equal("true", h.Value(tv, "isOn"));
            Assert.Equal(1, Events(h, tv, "turnedOn"));
        }
    }

    [Fact]
    public void VacuumsStartPauseStopReturnAndShowWhatTheyDo()
    {
        using (var h = new Harness())
        {
            const string robot = "ha_vacuum_robot";
            int mark = h.Mark;
            // Each pair is the Crestron command, then the vacuum service it calls.
            foreach (var command in new[] { "start:start", "pause:pause", "stop:stop", "returnToBase:return_to_base" })
            {
                h.Do(robot, command.Split(':')[0]);
                h.Call("call_service vacuum." + command.Split(':')[1] + " vacuum.robot {}", mark);
            }
            // Docked is known from discovery.
            Assert.Equal("Docked", h.Value(robot, "status"));
            h.Push("vacuum.robot", "cleaning");
            Wait(h, robot, "status", "Cleaning");
            // The icon turns on while cleaning.
            Assert.Equal("icGenericDeviceOn", h.Value(robot, "tileIcon"));
            h.Until(() => Events(h, robot, "startedCleaning") == 1, "startedCleaning");
            // mopping is not a state the driver knows, so it reads Unknown.
            foreach (var pair in new[] { "paused:Paused", "returning:Returning", "docked:Docked", "error:Error", "mopping:Unknown" })
            {
                h.Push("vacuum.robot", pair.Split(':')[0]);
                Wait(h, robot, "status", pair.Split(':')[1]);
            }
            // One docked event, from the single return to docked after cleaning.
            Assert.Equal(1, Events(h, robot, "docked"));
            h.Push("vacuum.robot", "unavailable");
            // unavailable takes the vacuum offline as well as setting its status.
            Wait(h, robot, "onlineIndicator:isOnline", "false");
            Assert.Equal("Unavailable", h.Value(robot, "status"));
        }
    }
}
