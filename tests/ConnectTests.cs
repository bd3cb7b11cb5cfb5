/*
 * Checks that NetworkInterfaceInfo.GetAvailableInterfaces reports exactly the interfaces that are
 * up and not loopback, by building the expected ID-to-IPv4-list map straight from NetworkInterface
 * and comparing against it.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using OpticalLaserControl;
using Xunit;

namespace Tests
{
    public class ConnectTests
    {
        [Fact]
        public void NetworkInterfaceInfoListsUpNonLoopbackInterfacesWithTheirIPv4Addresses()
        {
            var expected = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToDictionary(ni => ni.Id, ni => ni.GetIPProperties().UnicastAddresses.Select(a => a.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList());

            var found = NetworkInterfaceInfo.GetAvailableInterfaces();

            // Both ID lists are sorted, so the order interfaces come back in does not matter. A
            // missing or extra interface fails here, before the lookup below can throw.
            Assert.Equal(expected.Keys.OrderBy(id => id), found.Select(ni => ni.Id).OrderBy(id => id));
            foreach (var ni in found)
            {
                Assert.Equal(expected[ni.Id], ni.IpAddresses);
            }
        }
    }
}
