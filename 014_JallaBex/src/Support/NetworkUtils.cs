/*
 * Finds a free local port, and resolves host names or address literals to an IPAddress of the
 * requested family. TryResolve wraps Resolve and turns any exception into false.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace JallaBex.Support
{
    public static class NetworkUtils
    {
        public static int FindFreePort(SocketType socketType, ProtocolType protocolType)
        {
            using(var socket = new Socket(AddressFamily.InterNetwork, socketType, protocolType))
            {
                // Port 0 lets the operating system pick a free port. The socket closes on return,
                // so the port is known to have been free only at that moment.
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));

                return ((IPEndPoint) socket.LocalEndPoint).Port;
            }
        }

        public static bool TryResolve(string hostNameOrAddress, out IPAddress address, AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            try
            {
                address = Resolve(hostNameOrAddress, addressFamily);

                return true;
            }
            catch(Exception)
            {
                address = null;
                return false;
            }
        }

        public static IPAddress Resolve(this string hostNameOrAddress, AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            if(string.IsNullOrWhiteSpace(hostNameOrAddress)) throw new ArgumentNullException(hostNameOrAddress);

            // An address literal skips DNS and is returned even when its family differs from
            // addressFamily.
            if(IPAddress.TryParse(hostNameOrAddress, out var result)) return result;

            // Takes the first DNS result of the requested family; a host that has only
            // other-family addresses counts as unresolved.
            result = Dns.GetHostEntry(hostNameOrAddress).AddressList.FirstOrDefault(ip => ip.AddressFamily == addressFamily);

            if(result == null) throw new Exception("Hostname '" + hostNameOrAddress + "' could not be resolved!");

            return result;
        }
    }
}
