using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace OpticalLaserControl
{
    /// <summary>
    /// A network interface the connect window can search through for laser controllers.
    /// </summary>
    public class NetworkInterfaceInfo
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        /// <summary>The interface's IPv4 addresses.</summary>
        public IEnumerable<IPAddress> IpAddresses { get; private set; }

        /// <summary>
        /// Returns the interfaces that are up and not loopback.
        /// </summary>
        public static List<NetworkInterfaceInfo> GetAvailableInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(ni => new NetworkInterfaceInfo
                {
                    Id = ni.Id,
                    Name = ni.Name,
                    IpAddresses = ni.GetIPProperties().UnicastAddresses.Select(a => a.Address)
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList()
                })
                .ToList();
        }
    }
}
