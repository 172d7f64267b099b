/*
 * Runs the program end to end through a Harness that pairs a fake Home Assistant server (h.Server)
 * with the driver's controller. A test either configures host, port and token, or takes a harness
 * that is already connected. It then pushes states or connection events through h.Server.Command,
 * and waits with h.Until for root or device values to change. Commands go the other way: h.Do acts
 * on a device and h.Call waits for the message the server receives. Each test owns its harness
 * inside a using block.
 */
using System;
using System.Linq;
using Xunit;

// The jobs of the start: configure, connect and go online, discover, follow state, command.
public class StartTests
{
    [Fact]
    public void ConfigureRefusesAnHttpsHostAndAMissingToken()
    {
        using (var h = new Harness(connect: false))
        {
            // Configure returns errors keyed by setting name. An https scheme in the host and an
            // empty token are each reported on their own key.
            Assert.True(h.Configure("https://127.0.0.1", h.Port.ToString(), Harness.Token).ContainsKey("_Host_"));
            Assert.True(h.Configure("127.0.0.1", h.Port.ToString(), "").ContainsKey("_Token_"));
            // For two seconds after the refused settings, no auth message may reach the server, so
            // refused settings must not start a connection.
            Assert.Null(h.Server.WaitFor(l => l.Contains("\"auth\""), TimeSpan.FromSeconds(2)));
            var errors = h.Configure("127.0.0.1", h.Port.ToString(), Harness.Token);
            // Accepted settings may come back as either null or an empty error map.
            Assert.True(errors == null || errors.Count == 0);
            h.Until(() => h.Value("$root", "onlineIndicator:isOnline") == "true", "online");
        }
    }

    [Fact]
    public void AWrongTokenStaysOfflineAndADroppedConnectionReconnects()
    {
        using (var h = new Harness(connect: false))
        {
            h.Configure("127.0.0.1", h.Port.ToString(), "wrong");
            h.Until(() => h.Logged("rejected the access token"), "the rejection");
            Assert.Equal("false", h.Value("$root", "onlineIndicator:isOnline"));
        }
        using (var h = new Harness())
        {
            // The mark is taken before the drop and passed to Call below, so the get_states it
            // waits for has to come after this point.
            int mark = h.Mark;
            h.Server.Command("drop");
            h.Until(() => h.Value("$root", "onlineIndicator:isOnline") == "false", "offline after the drop");
            h.Call("get_states", mark);
            h.Until(() => h.Value("$root", "onlineIndicator:isOnline") == "true", "online again");
        }
    }

    [Fact]
    public void ANewPortStopsTheRetryOfTheOldOneAndTheGoodConnectionStays()
    {
        using (var h = new Harness(connect: false))
        {
            // DeadPort gives a port for the connection to fail on. Waiting for the reconnect log
            // line lets the retry loop run before the port is changed.
            h.Configure("127.0.0.1", Harness.DeadPort(), Harness.Token);
            h.Until(() => h.Logged("Reconnecting in 2 s"), "two retries");
            h.Configure("127.0.0.1", h.Port.ToString(), Harness.Token);
            h.Until(() => h.Value("$root", "onlineIndicator:isOnline") == "true", "online");
            // The count of changes is taken once the device is online. During three more seconds
            // no offline change may follow, so a retry still pending for the old port must not
            // take the new connection down.
            int seen = h.Changes.Count;
            System.Threading.Thread.Sleep(3000);
            Assert.DoesNotContain("$root onlineIndicator:isOnline = false", h.Changes.Skip(seen));
        }
    }

    [Fact]
    public void DiscoverPublishesEachSupportedEntityWithItsNameCategoryAndModel()
    {
        using (var h = new Harness())
        {
            Assert.Contains("ha_light_kitchen", h.Controller.ControllerIds);
            // Zone entities must produce neither a controller nor an entry in the managed devices.
            Assert.DoesNotContain(h.Controller.ControllerIds, id => id.Contains("zone"));
            string devices = h.Value("$root", "platform:managedDevices");
            // Each managed device carries a category, a name and a manufacturer. Its serial number
            // is the Home Assistant entity id.
            Assert.Contains("\"ha_switch_coffee_machine\":{\"uxCategory\":\"Outlet\",\"name\":\"Coffee Machine\",\"manufacturer\":\"Home Assistant\"", devices);
            Assert.Contains("\"serialNumber\":\"switch.coffee_machine\"", devices);
            Assert.DoesNotContain("zone", devices);
        }
    }

    [Fact]
    public void AStateChangeMovesTheValueAndUnavailableSetsTheDeviceOffline()
    {
        using (var h = new Harness())
        {
            Assert.Equal("false", h.Value("ha_switch_coffee_machine", "isOn"));
            h.Server.Command("state switch.coffee_machine on");
            h.Until(() => h.Value("ha_switch_coffee_machine", "isOn") == "true", "isOn");
            // An unavailable state is expected to show as the device going offline, not as a
            // change of isOn.
            h.Server.Command("state switch.coffee_machine unavailable");
            h.Until(() => h.Value("ha_switch_coffee_machine", "onlineIndicator:isOnline") == "false", "offline");
        }
    }

    [Fact]
    public void ACommandReachesHomeAssistantAsACallService()
    {
        using (var h = new Harness())
        {
            h.Do("ha_switch_coffee_machine", "on");
            // Call waits until the server has received a call_service for switch.turn_on that
            // names the entity.
            h.Call("call_service switch.turn_on switch.coffee_machine");
        }
    }
}
