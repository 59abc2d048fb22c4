/*
 * Defines a byte-stream client that connects, writes bytes and reports received data, connection
 * loss and device attach/remove through events. It also defines a nested Bus that lets several
 * clients with one-byte addresses share one connection. Client.Connect registers a client on the
 * bus, opening the shared connection if it is closed, and removing the last client closes it.
 * Writes pass through Bus.Write, which serializes them and waits for clearToSend. Incoming bytes
 * go into the bus buffer for the subclass's Process, which routes messages by address, and
 * connection events reach every registered client.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JallaBex.Support;

namespace JallaBex.Device.IO {
    /// <summary>
    /// Subclasses supply the transport by implementing Connect, Disconnect, IsConnected, the
    /// timeouts and the ranged Write, and report incoming bytes and state changes through the On*
    /// methods.
    /// </summary>
    public abstract class BaseClient : IBaseClient {
        /// <summary>
        /// Backing delegate for DataReceived, kept explicit so the add accessor can refuse
        /// duplicate subscriptions.
        /// </summary>
        private DataReceivedEventHandler dataReceived;
        protected readonly ILog logger;

        public abstract bool IsConnected { get; }
        public abstract int OpenTimeout { get; set; }
        public abstract int ReadTimeout { get; set; }
        public abstract int WriteTimeout { get; set; }

        public BaseClient() {
            // The logger is named after the runtime type, so each subclass logs under its own
            // name.
            this.logger = LogManager.GetLogger(GetType());
        }

        public abstract void Connect();
        public abstract void Disconnect();
        protected abstract void Write(byte[] buffer, int offset, int count);

        public event EventHandler ConnectionLost;
        public event EventHandler DeviceAttached;
        public event EventHandler DeviceRemoved;

        public event DataReceivedEventHandler DataReceived {
            add {
                // A handler already in the invocation list is not added again; delegate equality
                // compares target and method, so subscribing the same instance method twice leaves
                // one entry and one remove detaches it fully.
                if(dataReceived == null || !dataReceived.GetInvocationList().Contains(value))
                    dataReceived += value;
            }

            remove {
                dataReceived -= value;
            }
        }

        protected void OnConnectionLost() {
            ConnectionLost.Raise(this, EventArgs.Empty);
        }

        protected void OnDeviceAttached() {
            DeviceAttached.Raise(this, EventArgs.Empty);
        }

        protected void OnDeviceRemoved() {
            DeviceRemoved.Raise(this, EventArgs.Empty);
        }

        protected virtual void OnDataReceived(byte[] data) {
            // Handlers run synchronously on the caller's thread, so their exceptions propagate
            // back to whoever called OnDataReceived.
            if(dataReceived != null)
                dataReceived(this, new DataReceivedEventArgs(data));
        }

        public virtual void Write(byte[] buffer) {
            // Sends the whole array; a null buffer throws at buffer.Length before any subclass
            // code runs.
            Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Multiplexes one BaseClient connection among Client instances with distinct addresses;
        /// subclasses implement Process to parse the shared buffer.
        /// </summary>
        public abstract class Bus {
            protected readonly ILog logger;
            /// <summary>
            /// Filled by Connection_DataReceived just before each Process call.
            /// </summary>
            protected readonly List<byte> buffer;
            protected readonly BaseClient connection;

            /// <summary>
            /// lockConnection guards opening, closing and registration, lockWrite serializes
            /// outgoing messages, and lockClients guards the client list.
            /// </summary>
            private readonly object lockConnection = new object();
            private readonly object lockWrite = new object();
            private readonly object lockClients = new object();

            /// <summary>
            /// Auto-reset: each Set releases one waiting Write, and Write blocks on it after every
            /// message.
            /// </summary>
            protected readonly EventWaitHandle clearToSend = new AutoResetEvent(false);

            private readonly List<Client> clients = new List<Client>();
            /// <summary>
            /// Milliseconds slept after each write while still holding lockWrite; 0 disables the
            /// pause.
            /// </summary>
            private readonly int interMessageDelay;

            protected Bus(BaseClient connection)
                : this(connection, 0) {
            }

            protected Bus(BaseClient connection, int interMessageDelay) {
                this.logger = CreateLogger(connection);
                this.buffer = new List<byte>();
                this.connection = connection;
                this.interMessageDelay = interMessageDelay;

                // These subscriptions last for the bus's lifetime, whether or not any client is
                // registered.
                this.connection.ConnectionLost += Connection_Lost;
                this.connection.DeviceAttached += Device_Attached;
                this.connection.DeviceRemoved += Device_Removed;
            }

            public bool IsConnected {
                get {
                    lock(lockConnection) {
                        return connection.IsConnected;
                    }
                }
            }

            public int OpenTimeout {
                get { return connection.OpenTimeout; }
            }

            public int ReadTimeout {
                get { return connection.ReadTimeout; }
            }

            public int WriteTimeout {
                get { return connection.WriteTimeout; }
            }

            private void Connect(Client client) {
                lock(lockConnection) {
                    // Duplicate addresses are rejected because OnDataReceived expects exactly one
                    // client per address.
                    if(clients.Any(c => c.Address == client.Address))
                        throw new Exception(string.Format("Client with address 0x{0:X2} already exists on this bus!", client.Address));

                    // Only a closed connection is opened; re-subscribing after a drop adds no
                    // second handler because DataReceived skips duplicates.
                    if(!connection.IsConnected) {
                        connection.DataReceived += Connection_DataReceived;
                        connection.Connect();
                    }

                    lock(lockClients)
                        clients.Add(client);
                    logger.DebugFormat("Client connected! (address=0x{0:X2})", client.Address);
                }
            }

            private void Disconnect(Client client) {
                lock(lockConnection) {
                    lock(lockClients)
                        clients.Remove(client);
                    logger.DebugFormat("Client disconnected! (address=0x{0:X2})", client.Address);

                    // The connection closes when the last client leaves: with clients 0x01 and
                    // 0x02, removing 0x01 keeps it open and removing 0x02 closes it.
                    if(connection.IsConnected && clients.Count == 0) {
                        connection.DataReceived -= Connection_DataReceived;
                        connection.Disconnect();
                    }
                }
            }

            protected void OnDataReceived(byte address, byte[] data) {
                Client client;
                lock(lockClients)
                    client = clients.SingleOrDefault(c => c.Address == address);

                // Data for an address with no registered client throws back to Process's caller
                // instead of being dropped.
                if(client == null)
                    throw new Exception(string.Format("Client with address 0x{0:X2} not found on this bus!", address));

                // Client.OnDataReceived takes a per-client lock, so deliveries to one client run
                // one at a time even if ProcessAsync uses several threads.
                TaskUtils.ProcessAsync(() => client.OnDataReceived(data));
            }

            protected abstract void Process();

            private void Write(byte[] buffer, int offset, int count) {
                // A sub-range is copied first: offset 2, count 3 on a 10-byte array sends a new
                // 3-byte array holding bytes 2 to 4.
                if(offset == 0 && count == buffer.Length)
                    Write(buffer);
                else {
                    var buf = new byte[count];
                    Array.Copy(buffer, offset, buf, 0, count);
                    Write(buf);
                }
            }

            private void Write(byte[] buffer) {
                // Holding lockWrite across the wait and the delay keeps other clients from sending
                // meanwhile; with ReadTimeout 1000 and interMessageDelay 50, one write can hold
                // the lock for over 1050 ms.
                lock(lockWrite) {
                    connection.Write(buffer);
                    // The result is ignored, so a missing clear-to-send delays the next message by
                    // ReadTimeout milliseconds and then sending continues.
                    clearToSend.WaitOne(ReadTimeout);

                    if(this.interMessageDelay > 0) 
                        Thread.Sleep(this.interMessageDelay);
                }
            }

            private void Connection_DataReceived(object sender, DataReceivedEventArgs e) {
                // Bytes are appended first so Process sees them together with any partial message
                // left from earlier chunks.
                this.buffer.AddRange(e.Data);
                Process();
            }

            private void Connection_Lost(object sender, EventArgs e) {
                // Iterates a snapshot so a handler that disconnects its client, removing it from
                // the list, does not break the enumeration.
                foreach(var c in clients.ToArray())
                    c.OnConnectionLost();
            }

            private void Device_Attached(object sender, EventArgs e) {
                foreach(var c in clients.ToArray())
                    c.OnDeviceAttached();
            }

            private void Device_Removed(object sender, EventArgs e) {
                foreach(var c in clients.ToArray())
                    c.OnDeviceRemoved();
            }

            public IEnumerable<BaseClient> Clients {
                // Returns the live list rather than a copy; Client.IsConnected checks membership
                // in it.
                get { return clients; }
            }

            public virtual BaseClient CreateClient(byte address) {
                // Only checks the address; a client joins the list when its Connect runs, so two
                // clients with one address can be created but the second Connect throws.
                if(clients.Any(c => c.Address == address))
                    throw new Exception(string.Format("Client with address 0x{0:X2} already exists on this bus!", address));

                return new Client(this, address);
            }

            private ILog CreateLogger(BaseClient connection) {
                var factory = LogFactory.CreateDefault();

                // The logger gets the remote endpoint for a socket connection or the port name for
                // a serial one, so logs from several buses can be told apart.
                var socketClient = connection as ISocketClient;
                if(socketClient != null)
                    factory.Name.AddProperty("address", socketClient.RemoteEndPoint.ToString());
                else {
                    var serialClient = connection as ISerialClient;
                    if(serialClient != null)
                        factory.Name.AddProperty("port", serialClient.PortName);
                }

                return factory.CreateLogger(GetType());
            }
            
            /// <summary>
            /// Per-address view of the bus with no transport of its own: connect, disconnect and
            /// write go to the bus, and events come back from it.
            /// </summary>
            private class Client : BaseClient {
                private readonly byte address;
                private readonly object lockDataReceived = new object();
                private readonly Bus bus;

                public Client(Bus bus, byte address) {
                    this.address = address;
                    this.bus = bus;
                }

                public override bool IsConnected {
                    // True only while the shared connection is open and this client is still
                    // registered.
                    get { return this.bus.IsConnected && this.bus.Clients.Contains(this); }
                }

                public override int OpenTimeout {
                    get { return bus.OpenTimeout; }
                    // Timeouts belong to the shared connection, so a client can read them but not
                    // set them.
                    set { throw new NotSupportedException(); }
                }

                public override int ReadTimeout {
                    get { return bus.ReadTimeout; }
                    set { throw new NotSupportedException(); }
                }

                public override int WriteTimeout {
                    get { return bus.WriteTimeout; }
                    set { throw new NotSupportedException(); }
                }

                public byte Address {
                    get { return this.address; }
                }

                public override void Connect() {
                    bus.Connect(this);
                }

                public override void Disconnect() {
                    bus.Disconnect(this);
                }

                protected override void Write(byte[] buffer, int offset, int count) {
                    // Writing while unregistered or with the connection down raises this client's
                    // ConnectionLost before throwing.
                    if(!IsConnected) {
                        base.OnConnectionLost();
                        throw new InvalidOperationException("Not connected");
                    }
                    
                    bus.Write(buffer, offset, count);
                }

                internal void OnConnectionLost() {
                    base.OnConnectionLost();
                }

                internal void OnDeviceAttached() {
                    base.OnDeviceAttached();
                }

                internal void OnDeviceRemoved() {
                    base.OnDeviceRemoved();
                }

                internal void OnDataReceived(byte[] data) {
                    lock(lockDataReceived) {
                        base.OnDataReceived(data);
                    }
                }  
            }
        }
    }
}
