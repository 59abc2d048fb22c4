using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LORRIVEX.Logging;

namespace LORRIVEX.Framework.Communication.Tcp
{
    /// <summary>
    /// Tcp ICommunication implementation to send and receive over tcp
    /// </summary>
    public class TcpComClient : ICommunication, IDisposable
    {
        private object _openCloseSyncObject = new object();
        private ISocket _socket = null;
        private LinkedList<byte[]> _receivedBuffers = new LinkedList<byte[]>();
        private byte[] _dataReceiveBuffer;
        public event EventHandler DataReceived;
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        private const int _dataReceiveBufferSize = 1024;
        private int _openSocketTimeout = 4000;
        private EndPoint _endPoint;
        private bool _disposed;

        /// <summary>
        /// Gets the formatted address of the communication to send over
        /// </summary>
        public virtual string DisplayAddress
        {
            get
            {
                string address;
                if (_endPoint is IPEndPoint)
                {
                    address = string.Format("{0}:{1}", (_endPoint as IPEndPoint).Address.ToString(), (_endPoint as IPEndPoint).Port);
                }
                else if (_endPoint is DnsEndPoint)
                {
                    address = string.Format("{0}:{1}", (_endPoint as DnsEndPoint).Host, (_endPoint as DnsEndPoint).Port);
                }
                else
                {
                    // An endpoint of any other type, or a null RemoteEndPoint taken from an
                    // unconnected socket, makes this throw. Open and Close call it for logging.
                    throw new InvalidOperationException("Unknown Endpoint type");
                }
                
                return address;
            }
        }

        /// <summary>
        /// Gets or sets the timeout for trying to open the socket to the endpoint.
        /// </summary>
        public int OpenSocketTimeout
        {
            get { return _openSocketTimeout; }
            set { _openSocketTimeout = value; }
        }

        /// <summary>
        /// Creates an instance of the Tcp communication with a given socket
        /// </summary>
        /// <param name="socket">The socket to send and receive data over</param>
        public TcpComClient(ISocket socket)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("Socket must not be null");
            }
            // This constructor does not start receiving; BeginReceive must be called before any
            // data arrives.
            _socket = socket;
            LORRIVEX.Logging.ApplicationLogger.LogDebug("socket set in constructor connected:" + _socket.Connected + " " + GetHashCode());
            _endPoint = socket.RemoteEndPoint;
            _dataReceiveBuffer = new byte[_dataReceiveBufferSize]; 
        }

        /// <summary>
        /// Creates an instance of the Tcp communication to be called with the Open() method
        /// </summary>
        /// <param name="endPoint">the DnsEndPoint to connect to</param>
        public TcpComClient(DnsEndPoint endPoint) : this((EndPoint)endPoint)
        { }

        /// <summary>
        /// Creates an instance of the Tcp communication to be called with the Open() method
        /// </summary>
        /// <param name="endPoint">the endpoint to connect to</param>
        public TcpComClient(IPEndPoint endPoint) : this((EndPoint)endPoint)
        { }

        private TcpComClient(EndPoint endPoint) 
        {
            LORRIVEX.Logging.ApplicationLogger.LogDebug("create tcp client with endpoint " + GetHashCode());
            if (endPoint == null)
            {
                throw new ArgumentNullException();
            }
            _endPoint = endPoint;
            _dataReceiveBuffer = new byte[_dataReceiveBufferSize]; 
        }

        /// <summary>
        /// DataReceived event raise implementation for inheriters.
        /// </summary>
        protected virtual void OnDataReceived()
        {
            if (DataReceived != null)
            {
                DataReceived(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// ConnectionStateChanged event raise implementation for inheriters.
        /// </summary>
        protected virtual void OnConnectionStateChanged(ConnectionStateEnum connectionState)
        {
            if (ConnectionStateChanged != null)
            {
                ConnectionStateChanged(this, new ConnectionStateChangedEventArgs() { ConnectionState = connectionState});
            }
        }

        protected virtual void SocketDataReceivedCallback(IAsyncResult asyncResult)
        {
            int length = 0;
            try
            {
                if (_socket != null)
                {
                    // A length of 0 means the remote side shut the connection down in an orderly
                    // way; it is handled by closing below.
                    length = _socket.EndReceive(asyncResult);
                    if (length > 0)
                    {
                        // The copy is needed because the next BeginReceive overwrites
                        // _dataReceiveBuffer. Each chunk holds at most 1024 bytes, so a 3000 byte
                        // message arrives as at least three chunks and three DataReceived events.
                        byte[] data = new byte[length];
                        Array.Copy(_dataReceiveBuffer, data, length);
                        // The buffers are locked because the receive callback and readers of
                        // GetReceivedData run on different threads.
                        lock (_receivedBuffers)
                        {
                            _receivedBuffers.AddLast(data);
                        }
                        // Listeners run before the next receive is posted, so a slow handler
                        // delays further reading from the socket.
                        OnDataReceived();
                        this.BeginReceive();
                    }
                    else
                    {
                        Close();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Ignore that the network connection is already closed
            }
            catch (Exception e)
            {
                // Close() raises Closed before the error is logged.
                Close();
                ApplicationLogger.LogError("There was an error receiving data. Connection got closed.", e);
            }
        }

        /// <summary>
        /// Dispose the resources of this instance.
        /// Closes the tcp connection.
        /// </summary>
        /// <param name="disposing">True, if the resources are only to be released. False, if the resources are to be released and finalized by the GC</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_socket != null)
                    {
                        // Dispose only closes the socket; unlike Close it raises no Closed event
                        // and does not clear _socket.
                        _socket.Close();
                    }
                }
                _disposed = true;
            }
        }

        public virtual void BeginReceive()
        {
            // Each completed receive reuses this one buffer, so the callback must copy the bytes
            // out before posting the next receive.
            _socket.BeginReceive(_dataReceiveBuffer, 0, _dataReceiveBufferSize, SocketFlags.None, SocketDataReceivedCallback, _socket);
        }

        public virtual void Open()
        {
            lock (_openCloseSyncObject)
            {
                if (_socket == null)
                {
                    _socket = new TcpSocket(SocketType.Stream, ProtocolType.Tcp);
                    ApplicationLogger.LogDebug("new _socket " + GetHashCode());
                }
                
                IAsyncResult result;
                // A DnsEndPoint is resolved again on every Open, so a reconnect picks up a changed
                // host address.
                EndPoint endPoint = GetEndPointToConnectTo(_endPoint);
                                
                // async connect to avoid unexpected and permanent blocking of open process
                result = _socket.BeginConnect(endPoint, null, null);                                
                try
                {
                    // Wait for the timeout boundary and check if connection is established then
                    if (!result.AsyncWaitHandle.WaitOne(OpenSocketTimeout, false))
                    {
                        _socket.Close();
                        _socket = null;
                        throw new TimeoutException();
                    }

                    _socket.EndConnect(result);

                    if (_socket.Connected)
                    {
                        ApplicationLogger.LogDebug("socket opened " + GetHashCode() + " " + DisplayAddress);
                        // The receive is posted before Open is raised, so a reply to anything a
                        // listener sends at once is already being read.
                        BeginReceive();
                        OnConnectionStateChanged(ConnectionStateEnum.Open);
                    }                   
                }
                finally
                {
                    // This runs on success, on timeout and when EndConnect throws.
                    result.AsyncWaitHandle.Close();
                }
            }
        }

        /// <summary>
        /// Gets the data that has been received over the tcp connection.
        /// </summary>
        public byte[] GetReceivedData()
        {
            byte[] data = null;
            lock (_receivedBuffers)
            {
                // Chunks are joined in arrival order. For chunks of 1024 and 300 bytes the result
                // holds 1324 bytes, with the second chunk starting at index 1024.
                int bytesToReceive = _receivedBuffers.Sum(x => x.Length);
                // When nothing is buffered the method returns null, not an empty array.
                if (bytesToReceive > 0)
                {
                    data = new byte[bytesToReceive];
                    int startIndex = 0;
                    for (LinkedListNode<byte[]> node = _receivedBuffers.First; node != null; node = node.Next)
                    {
                        Array.Copy(node.Value, 0, data, startIndex, node.Value.Length);
                        startIndex += node.Value.Length;
                    }
                    _receivedBuffers.Clear();
                }
            }
            return data;
        }

        /// <summary>
        /// Gets the iPEndPoint to connect to from the given endpoint
        /// </summary>
        /// <param name="endPoint">the endpoint to get the ipendpoint from</param>
        /// <returns>the ipendpoint to connect to</returns>
        protected virtual EndPoint GetEndPointToConnectTo(EndPoint endPoint)
        {
            EndPoint endPointToConnectTo = null;
            if (endPoint is DnsEndPoint)
            {
                endPointToConnectTo = new IPEndPoint(ResolveHostnameToIPAddress((endPoint as DnsEndPoint).Host), (endPoint as DnsEndPoint).Port);
            }
            else
            {
                endPointToConnectTo = endPoint;
            }

            return endPointToConnectTo;
        }

        /// <summary>
        /// Resolves the given hostname to an ip address by using a DNS lookup.
        /// </summary>
        /// <param name="host"> the hostname to resolve</param>
        /// <returns> the IPAddress of the given hostname</returns>
        protected virtual IPAddress ResolveHostnameToIPAddress(string host)
        {
            return DnsResolver.ResolveToIpAddress(host);
        }
        
        public virtual void Close()
        {
            lock (_openCloseSyncObject)
            {
                // Setting _socket to null makes a second Close do nothing, so Closed is raised
                // only once per open socket.
                if (_socket != null)
                {
                    _socket.Close();
                    _socket.Dispose();
                    _socket = null;
                    ApplicationLogger.LogDebug("socket closed " + GetHashCode() + " " + DisplayAddress);
                    // Handlers run while _openCloseSyncObject is held, so an Open or Close from
                    // another thread waits until they return.
                    OnConnectionStateChanged(ConnectionStateEnum.Closed);
                }
            }
        }

        public virtual void Write(byte[] bytesToSend)
        {
            if(_socket == null)
            {
                ApplicationLogger.LogError("_socket = null " + GetHashCode());
            }
            // A partial send is reported to listeners as a lost connection before the exception is
            // thrown.
            if (_socket.Send(bytesToSend) != bytesToSend.Length)
            {
                OnConnectionStateChanged(ConnectionStateEnum.Closed);
                throw new Exception("Data could not be sent");
            }
        }

        /// <summary>
        /// Disposes this instance and releasing all its resources.
        /// Should only be called if the implementor of the instance is protected from being disposed more than once.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
