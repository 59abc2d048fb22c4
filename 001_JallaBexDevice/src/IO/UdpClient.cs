/*
 * UDP client that also receives datagrams through shared UdpServer listeners on local ports.
 * AddReceiver is allowed only before connecting, and it maps a port's UdpServer to a handler,
 * which by default raises this client's own OnDataReceived. Connect starts each such server if it
 * isn't running and registers this client's remote address with it. Disconnect removes that
 * address and stops any server left with no clients.
 */
using JallaBex.Support;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace JallaBex.Device.IO
{
    public class UdpClient : SocketClient
    {
        private readonly Dictionary<UdpServer, DataReceivedEventHandler> receivers = new Dictionary<UdpServer, DataReceivedEventHandler>();

        public UdpClient(string host, int port)
            : base(host, port, SocketType.Dgram, ProtocolType.Udp)
        {
        }

        public void AddReceiver(int port)
        {
            AddReceiver(port, (s, e) => OnDataReceived(e.Data));
        }

        public void AddReceiver(int port, DataReceivedEventHandler handler)
        {
            if (IsConnected)
                throw new InvalidOperationException("Already connected");

            var server = UdpServer.GetInstance(port);

            receivers.Put(server, handler);
        }

        public override void Connect()
        {
            if (IsConnected)
                throw new InvalidOperationException("Already connected");

            receivers.ForEach(ConnectReceiver);
            base.Connect();
        }

        public override void Disconnect()
        {
            receivers.ForEach(DisconnectReceiver);
            base.Disconnect();
        }

        protected override void EnableKeepAlive()
        {
            // No keep-alive required for UDP
        }

        private void ConnectReceiver(UdpServer server, DataReceivedEventHandler handler)
        {
            if (!server.IsConnected)
                server.Connect();

            // Incoming datagrams are routed by sender IP, so replies must come from the same
            // address this client sends to.
            server.AddClient(this.RemoteEndPoint.Address, handler);
        }

        private void DisconnectReceiver(UdpServer server, DataReceivedEventHandler handler)
        {
            server.RemoveClient(this.RemoteEndPoint.Address);

            // A server that other clients still use keeps running until the last of them leaves.
            if (server.IsConnected && !server.Clients.Any())
                server.Disconnect();
        }
    }
}
