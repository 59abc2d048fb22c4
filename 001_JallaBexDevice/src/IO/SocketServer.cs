/*
 * Base for socket servers that owns one socket and the local endpoint it serves. Subclasses call
 * Start, which binds the socket if it is unbound, runs their Listen and then marks the server
 * started. Stop closes the socket, and it clears the started flag even when closing throws.
 * Dispose releases the socket, and the logger carries the port as a property.
 */
using log4net;

using JallaBex.Support;
using System;
using System.Net;
using System.Net.Sockets;

namespace JallaBex.Device.IO
{
    public abstract class SocketServer : IDisposable
    {
        protected readonly ILog logger;
        protected readonly Socket socket;
        private readonly IPEndPoint localEndpoint;

        /// <summary>
        /// Volatile so that reads of IsStarted from other threads, such as the accept callbacks in
        /// subclasses, see the latest value.
        /// </summary>
        private volatile bool isStarted;

        protected SocketServer(Socket socket)
            : this(socket, (IPEndPoint)socket.LocalEndPoint)
        {
        }

        protected SocketServer(IPAddress address, int port, SocketType socketType, ProtocolType protocolType)
            : this(new Socket(AddressFamily.InterNetwork, socketType, protocolType), new IPEndPoint(address, port))
        {
        }

        private SocketServer(Socket socket, IPEndPoint localEndpoint)
        {
            // A socket passed in must already be bound: otherwise LocalEndPoint casts to null and
            // reading its Port throws here.
            logger = LogFactory.CreateDefault().Name.AddProperty("port", localEndpoint.Port.ToString()).CreateLogger(GetType());

            this.localEndpoint = localEndpoint;
            this.Port = localEndpoint.Port;
            this.socket = socket;
        }

        public void Dispose()
        {
            socket.Dispose();
        }

        protected bool IsBound
        {
            get { return socket.IsBound; }
        }

        public bool IsStarted
        {
            get { return isStarted; }
            private set { isStarted = value; }
        }

        public int Port { get; }

        protected void Start()
        {
            if (IsStarted)
                throw new InvalidOperationException("Socket server already started");

            if (!IsBound)
                socket.Bind(localEndpoint);

            // Checked again after Bind, so Listen and the started flag only follow a socket that
            // is actually bound.
            if (IsBound)
            {
                Listen();

                IsStarted = true;

                logger.DebugFormat("Socket server started!");
            }
        }

        protected abstract void Listen();

        public virtual void Stop()
        {
            try
            {
                if (IsStarted)
                    socket.Close();
            }
            finally
            {
                // Runs even when Close throws, so a failed stop still leaves the server marked as
                // not started.
                IsStarted = false;
            }
        }
    }
}
