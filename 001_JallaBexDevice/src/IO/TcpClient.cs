/*
 * TCP variant of SocketClient that uses a stream socket and turns on keep-alive with KeepAliveTime
 * and a 100 interval argument.
 */
using JallaBex.Support;

using System.Net;
using System.Net.Sockets;

namespace JallaBex.Device.IO
{
    public class TcpClient : SocketClient
    {
        /// <summary>
        /// Address-only constructor, reachable from subclasses, used when the socket is supplied
        /// later rather than dialled out.
        /// </summary>
        protected TcpClient(IPAddress address)
            : base(address, SocketType.Stream, ProtocolType.Tcp)
        {
        }

        public TcpClient(string host, int port)
            : base(host, port, SocketType.Stream, ProtocolType.Tcp)
        {
        }

        protected override void EnableKeepAlive()
        {
            socket.EnableKeepAlive(KeepAliveTime, 100);
        }
    }
}
