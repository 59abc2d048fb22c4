/*
 * Shared TCP listener per port that hands accepted connections to pre-registered client objects
 * according to their remote IP address. GetInstance caches one server per port in a static
 * dictionary. CreateClient makes a Client for a remote address, and that Client's Connect
 * registers it and starts the server if it isn't running. The accept callback finds the registered
 * Client whose address matches, shuts the receive side of its previous connection if it has one,
 * and gives it the new socket; connections that match no client are shut down. Stop disconnects
 * every client, drops the port from the cache and closes the socket.
 */
using JallaBex.Support;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace JallaBex.Device.IO
{
    public class TcpServer : SocketServer
    {
        public static Socket FindFreeSocket()
        {
            return FindFreeSocket(IPAddress.Any);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port; the bound socket can then go to
        /// GetInstance(Socket), which reads the port from it.
        /// </summary>
        public static Socket FindFreeSocket(IPAddress address)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            socket.Bind(new IPEndPoint(address, 0));

            return socket;
        }

        /// <summary>
        /// Keyed by local port; Stop removes a server's entry, so a later GetInstance for that port
        /// builds a new server.
        /// </summary>
        private static readonly Dictionary<int, TcpServer> instances = new Dictionary<int, TcpServer>();

        /// <summary>
        /// Guarded by lockClients, because accept callbacks touch the list on other threads than
        /// the callers that register clients or stop the server.
        /// </summary>
        private readonly List<Client> clients = new List<Client>();
        private readonly object lockClients = new object();

        private TcpServer(Socket socket)
            : base(socket)
        {
        }

        private TcpServer(IPAddress address, int port)
            : base(address, port, SocketType.Stream, ProtocolType.Tcp)
        {
        }

        public static TcpServer GetInstance(int port)
        {
            return instances.ComputeIfAbsent(port, () => new TcpServer(IPAddress.Any, port));
        }

        public static TcpServer GetInstance(Socket socket)
        {
            var endpoint = (IPEndPoint)socket.LocalEndPoint;

            // The cast of a null LocalEndPoint gives null, which is how an unbound socket is
            // detected.
            if (endpoint == null)
                throw new InvalidOperationException("Socket is not bound!");

            return instances.ComputeIfAbsent(endpoint.Port, () => new TcpServer(socket));
        }

        public override void Stop()
        {
            if (IsStarted)
            {
                lock (lockClients)
                {
                    // Iterates over a copy so the list may change while clients disconnect;
                    // Monitor locks are reentrant, so a nested lock on lockClients from this
                    // thread doesn't block.
                    var connectedClients = clients.ToArray();

                    foreach (Client client in connectedClients)
                        client.Disconnect();
                }

                instances.Remove(Port);

                base.Stop();
            }
        }

        private void Disconnect(Client client, SocketShutdown shutdown)
        {
            IPAddress address = client.RemoteEndPoint.Address;

            if (client.IsConnected)
                logger.DebugFormat("Client disconnected! (address={0})", address.ToString());

            // Only a full shutdown forgets the client; Close uses Receive, so a client whose
            // connection is replaced stays registered.
            if (shutdown == SocketShutdown.Both)
            {
                lock (lockClients)
                {
                    this.clients.Remove(client);
                }
            }
        }

        protected virtual IAsyncResult BeginAccept()
        {
            return socket.BeginAccept(Socket_Accept, null);
        }

        protected virtual Socket EndAccept(IAsyncResult result)
        {
            return socket.EndAccept(result);
        }

        protected override void Listen()
        {
            // Allows a backlog of 10 pending connections, then posts the first asynchronous
            // accept.
            socket.Listen(10);
            BeginAccept();
        }

        private void Socket_Accept(IAsyncResult result)
        {
            // Once the socket is no longer bound, the callback does nothing and posts no further
            // accept.
            if (IsBound)
            {
                Socket connection = null;

                try
                {
                    connection = EndAccept(result);

                    var endpoint = (IPEndPoint)connection.RemoteEndPoint;

                    Client client;

                    lock (lockClients)
                    {
                        // Matching goes by remote address; if two registered clients share an
                        // address, SingleOrDefault throws and the catch below closes the
                        // connection.
                        client = clients.SingleOrDefault(c => c.Accepts(connection));
                    }

                    if (client != null)
                    {
                        // A new connection from the same address replaces the old one: the old
                        // connection's receive side is shut down before the new socket is
                        // attached.
                        if (client.IsConnected)
                            client.Close();

                        logger.DebugFormat("Client connected! (address={0})", endpoint.Address.ToString());

                        client.Connect(connection);
                    }
                    else
                    {
                        logger.WarnFormat("Connection rejected! (address={0})", endpoint.Address.ToString());

                        Disconnect(ref connection);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Error while accepting connection!", ex);

                    if (connection != null)
                        Disconnect(ref connection);
                }

                // The next accept is posted after both success and failure, so one bad connection
                // doesn't stop the server from accepting.
                if (IsStarted)
                    BeginAccept();
            }
        }

        /// <summary>
        /// Nulls the caller's variable even when Shutdown throws, so the catch in Socket_Accept
        /// sees null and doesn't try to close the socket a second time.
        /// </summary>
        private static void Disconnect(ref Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
            finally
            {
                socket = null;
            }
        }

        public IEnumerable<TcpClient> Clients
        {
            get
            {
                lock (lockClients)
                {
                    // Returns a snapshot list, so callers can enumerate it without holding the
                    // lock.
                    return clients.ToList();
                }
            }
        }

        public TcpClient CreateClient(IPAddress address)
        {
            return new Client(this, address);
        }

        public TcpClient CreateClient(string host)
        {
            // Resolves only IPv4 addresses, which matches the InterNetwork listener.
            var address = NetworkUtils.Resolve(host, AddressFamily.InterNetwork);
            return CreateClient(address);
        }

        private void Register(Client client)
        {
            lock (lockClients)
            {
                // Registering the same client twice leaves a single entry.
                if (!clients.Contains(client))
                    clients.Add(client);
            }
        }

        private class Client : TcpClient
        {
            protected readonly TcpServer server;

            public Client(TcpServer server, IPAddress remoteAddress)
                : base(remoteAddress)
            {
                this.server = server;
            }

            /// <summary>
            /// Compares addresses only and ignores the remote port, so any connection from that
            /// host is handed to this client.
            /// </summary>
            internal virtual bool Accepts(Socket socket)
            {
                return ((IPEndPoint)socket.RemoteEndPoint).Address.Equals(this.RemoteEndPoint.Address);
            }

            internal void Close()
            {
                Disconnect(SocketShutdown.Receive);
            }

            /// <summary>
            /// Opens no socket of its own: it registers the client and waits for the remote side to
            /// dial in, which reaches Connect(Socket) through the accept callback.
            /// </summary>
            public override void Connect()
            {
                if (IsConnected)
                    throw new InvalidOperationException("Already connected");

                server.Register(this);

                if (!server.IsStarted)
                    server.Start();
            }

            internal virtual void Connect(Socket socket)
            {
                // Adopts the accepted socket, then turns on keep-alive and starts receiving.
                this.socket = ConfigureSocket(socket);

                EnableKeepAlive();

                BeginReceive();
            }

            protected override void Disconnect(SocketShutdown shutdown)
            {
                // The server updates its client list before the base class tears down the socket.
                server.Disconnect(this, shutdown);
                base.Disconnect(shutdown);
            }
        }
    }
}
