using JallaBex.Support;
using System;
using System.Net;
using System.Net.Sockets;

namespace JallaBex.Device.IO
{
    /// <summary>
    /// Socket link to one remote endpoint. Connect dials out within OpenTimeout, enables keep-alive
    /// and starts receiving in the background.
    /// </summary>
    public abstract class SocketClient : BaseSocket, ISocketClient
    {
        private readonly string host;
        private readonly int port;
        private IPEndPoint remoteEndPoint;

        /// <summary>
        /// For links whose socket is handed in later (TcpServer); the port is not known then.
        /// </summary>
        protected SocketClient(IPAddress address, SocketType socketType, ProtocolType protocolType)
            : base(socketType, protocolType)
        {
            this.remoteEndPoint = new IPEndPoint(address, 0);
        }

        protected SocketClient(string host, int port, SocketType socketType, ProtocolType protocolType)
            : base(socketType, protocolType)
        {
            this.host = host;
            this.port = port;
        }

        public override bool IsConnected
        {
            get { return socket != null && socket.Connected; }
        }

        public IPEndPoint LocalEndPoint
        {
            get { return socket?.LocalEndPoint as IPEndPoint; }
        }

        /// <summary>
        /// The configured endpoint; the host is resolved to IPv4 on first use.
        /// </summary>
        public IPEndPoint RemoteEndPoint
        {
            get { return remoteEndPoint ?? (remoteEndPoint = new IPEndPoint(NetworkUtils.Resolve(host), port)); }
        }

        public override void Connect()
        {
            if (IsConnected)
                throw new InvalidOperationException("Already connected");

            if (socket == null)
                socket = CreateSocket();

            var result = socket.BeginConnect(RemoteEndPoint, null, null);

            if (!result.AsyncWaitHandle.WaitOne(OpenTimeout))
            {
                socket.Close();
                socket = null;
                throw new SocketException((int)SocketError.TimedOut);
            }

            socket.EndConnect(result);

            EnableKeepAlive();

            BeginReceive();
        }

        protected abstract void EnableKeepAlive();

        protected override IAsyncResult BeginReceive()
        {
            return socket.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, Socket_DataReceived, socket);
        }

        protected override int EndReceive(IAsyncResult result)
        {
            return socket.EndReceive(result);
        }

        protected override void Write(byte[] buffer, int offset, int count)
        {
            socket.Send(buffer, offset, count, SocketFlags.None);
        }
    }
}
