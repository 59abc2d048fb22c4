using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace LORRIVEX.Framework.Communication
{
    /// <summary>
    /// Host name lookup for TcpComClient.
    /// </summary>
    public static class DnsResolver
    {
        /// <summary>
        /// Returns the host's first IPv4 address, else its first address.
        /// </summary>
        public static IPAddress ResolveToIpAddress(string host)
        {
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        }
    }
}
