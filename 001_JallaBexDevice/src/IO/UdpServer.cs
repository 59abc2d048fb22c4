/*
 * Shared UDP listener per local port that passes each received datagram to the handler registered
 * for its sender's IP address. Instances are cached per port in a static dictionary. Connect
 * creates the socket when there is none, binds it, marks the server started and posts an
 * asynchronous ReceiveFrom; OnDataReceived then looks up the handler for the sender. Datagrams
 * from addresses with no handler are dropped, and Write throws because this server only receives.
 */
using JallaBex.Support;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace JallaBex.Device.IO
{
    public class UdpServer : BaseSocket
    {
        /// <summary>
        /// Keyed by port; Disconnect doesn't remove an entry, so a later GetInstance returns the
        /// same instance for a reconnect.
        /// </summary>
        private static readonly Dictionary<int, UdpServer> instances = new Dictionary<int, UdpServer>();

        public static UdpServer GetInstance(int port)
        {
            return instances.ComputeIfAbsent(port, () => new UdpServer(IPAddress.Any, port));
        }

        public static UdpServer GetInstance(Socket socket)
        {
            var endpoint = (IPEndPoint)socket.LocalEndPoint;

            if (endpoint == null)
                throw new InvalidOperationException("Socket is not bound!");

            return instances.ComputeIfAbsent(endpoint.Port, () => new UdpServer(socket));
        }

        public static Socket FindFreeSocket()
        {
            return FindFreeSocket(IPAddress.Any);
        }

        public static Socket FindFreeSocket(IPAddress address)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // Port 0 makes the OS choose a free port.
            socket.Bind(new IPEndPoint(address, 0));

            return socket;
        }

        private readonly IPEndPoint localEndpoint;

        /// <summary>
        /// Maps a sender IP to its handler, with one handler per address.
        /// </summary>
        private readonly Dictionary<IPAddress, DataReceivedEventHandler> clients = new Dictionary<IPAddress, DataReceivedEventHandler>();

        /// <summary>
        /// Holds the sender of the last datagram once EndReceiveFrom returns; OnDataReceived reads
        /// it to pick the handler.
        /// </summary>
        private EndPoint remoteEndpoint;

        private UdpServer(Socket socket)
            : base(socket)
        {
            localEndpoint = (IPEndPoint)socket.LocalEndPoint;
        }

        private UdpServer(IPAddress address, int port)
            : base(SocketType.Dgram, ProtocolType.Udp)
        {
            localEndpoint = new IPEndPoint(address, port);
        }

        public bool IsBound
        {
            get { return socket != null && socket.IsBound; }
        }

        public override bool IsConnected
        {
            get { return IsBound && IsStarted; }
        }

        public bool IsStarted { get; private set; }

        public IPEndPoint LocalEndPoint
        {
            // Before binding this returns the configured endpoint; after binding it returns the
            // socket's actual endpoint, which matters when port 0 was requested.
            get
            {
                if (!IsBound)
                    return this.localEndpoint;

                return (IPEndPoint)socket.LocalEndPoint;
            }
        }

        public int Port
        {
            get { return LocalEndPoint.Port; }
        }

        public override void Connect()
        {
            if (IsStarted)
                throw new InvalidOperationException("Socket server already started");

            if (socket == null)
                socket = CreateSocket();

            if (!IsBound)
                socket.Bind(localEndpoint);

            if (IsBound)
            {
                // IsStarted is set before Listen, so IsConnected is already true when the first
                // receive is posted.
                IsStarted = true;

                logger.DebugFormat("Socket server started! (port={0})", LocalEndPoint.Port);

                Listen();
            }
        }

        public override void Disconnect()
        {
            try
            {
                base.Disconnect();
            }
            finally
            {
                // Cleared even if base.Disconnect throws, so Connect can run again afterwards.
                IsStarted = false;
            }
        }

        protected override IAsyncResult BeginReceive()
        {
            return socket.BeginReceiveFrom(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref remoteEndpoint, Socket_DataReceived, null);
        }

        protected override int EndReceive(IAsyncResult result)
        {
            return socket.EndReceiveFrom(result, ref remoteEndpoint);
        }

        protected void Listen()
        {
            // ReceiveFrom needs an IPv4 endpoint to fill in; Any with port 0 accepts any sender,
            // and each receive overwrites it.
            remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);
            BeginReceive();
        }

        protected override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public Dictionary<IPAddress, DataReceivedEventHandler> Clients
        {
            get { return clients; }
        }

        public void AddClient(IPAddress address, DataReceivedEventHandler handler)
        {
            clients.Put(address, handler);
        }

        public void RemoveClient(IPAddress address)
        {
            clients.Remove(address);
        }

        protected override void OnDataReceived(byte[] data)
        {
            var endpoint = remoteEndpoint.CastTo<IPEndPoint>();
            DataReceivedEventHandler handler;

            // A datagram whose sender has no entry in clients is ignored without error.
            if (clients.TryGetValue(endpoint.Address, out handler))
                handler(this, new DataReceivedEventArgs(data));
        }
    }
}
