/*
 * Pairs a local network interface with one of its unicast addresses and supplies the IPv4 test
 * that both interface listings in NetworkConfiguration apply.
 */
using System.Net.Sockets;

namespace LORRIVEX.Comms.DeviceScanner
{
    public class NetworkInterfaceData
    {
        public System.Net.NetworkInformation.NetworkInterface NetworkInterface { get; set; }
        public System.Net.NetworkInformation.UnicastIPAddressInformation AddressInformation { get; set; }

        public NetworkInterfaceData(System.Net.NetworkInformation.NetworkInterface network, System.Net.NetworkInformation.UnicastIPAddressInformation addressInformation)
        {
            this.NetworkInterface = network;
            this.AddressInformation = addressInformation;
        }

        /// <summary>
        /// Only IPv4 addresses pass; IPv6 addresses, including link-local ones, are rejected.
        /// </summary>
        public static bool IsIPNetworkAddress(System.Net.NetworkInformation.UnicastIPAddressInformation address)
        {
            return address.Address.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Shows the interface name only, so two entries for the same interface read alike.
        /// </summary>
        public override string ToString()
        {
            return NetworkInterface.Name;
        }
    }
}
