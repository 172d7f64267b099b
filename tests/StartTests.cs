using System.Linq;
using Xunit;

// The jobs of the start: configure, connect and go online, discover, follow state, command.
public class StartTests
{
    [Fact]
    public void DiscoverListsTheDevicesOfTheStatesFile()
    {
        using (var h = new Harness())
        {
            string devices = h.Value("$root", "platform:managedDevices");
            Assert.Contains("\"ha_switch_coffee_machine\"", devices);
            Assert.DoesNotContain("zone", devices);
        }
    }
}
