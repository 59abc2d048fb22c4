/*
 * Implements BaseClient on a System.Net.Sockets socket, leaving connecting, IsConnected and the
 * receive call to subclasses. Timeouts are kept in fields and mirrored onto the live socket. They
 * therefore outlast Disconnect, which closes and nulls the socket, and ConfigureSocket applies
 * them to a new one. Data arrives in Socket_DataReceived, which ends a receive, copies the bytes
 * out of receiveBuffer, raises DataReceived and posts the next receive. Socket errors on write or
 * receive, or passed to OnCommunicationError, close the socket and raise ConnectionLost.
 */
using System.Net.Sockets;
using System;

namespace JallaBex.Device.IO {
    public abstract class BaseSocket : BaseClient {
        private readonly SocketType socketType;
        private readonly ProtocolType protocolType;

        protected Socket socket;
        private int readTimeout;
        private int writeTimeout;

        public override int OpenTimeout { get; set; }

        public override int ReadTimeout {
            // A live socket's value wins; without one the last value set is returned.
            get { return socket == null ? readTimeout : socket.ReceiveTimeout; }
            set {
                if(socket != null)
                    socket.ReceiveTimeout = value;
                // Stored even when applied to the socket, so a socket later created through
                // ConfigureSocket gets it too.
                readTimeout = value;
            }
        }

        public override int WriteTimeout {
            get { return socket == null ? writeTimeout : socket.SendTimeout; }
            set {
                if(socket != null)
                    socket.SendTimeout = value;
                writeTimeout = value;
            }
        }

        public int KeepAliveTime { get; set; }

        protected BaseSocket(Socket socket) {
            this.socketType = socket.SocketType;
            this.protocolType = socket.ProtocolType;
            this.socket = socket;

            OpenTimeout = 5000;
            ReadTimeout = 1000;
            WriteTimeout = 1000;
            KeepAliveTime = 2000;
        }

        protected BaseSocket(SocketType socketType, ProtocolType protocolType) {
            this.socketType = socketType;
            this.protocolType = protocolType;

            // Created before the timeouts are assigned, so ConfigureSocket applies the fields'
            // initial 0; the assignments below then push 1000 ms onto the socket through the
            // setters.
            this.socket = CreateSocket();

            OpenTimeout = 5000;
            ReadTimeout = 1000;
            WriteTimeout = 1000;
            KeepAliveTime = 2000;
        }

        protected Socket CreateSocket() {
            // IPv4 only, with the socket and protocol types fixed at construction.
            return ConfigureSocket(new Socket(AddressFamily.InterNetwork, socketType, protocolType));
        }

        protected Socket ConfigureSocket(Socket socket) {
            socket.ReceiveTimeout = ReadTimeout;
            socket.SendTimeout = WriteTimeout;

            return socket;
        }

        public override void Disconnect() {
            Disconnect(SocketShutdown.Both);
        }

        protected virtual void Disconnect(SocketShutdown shutdown) {
            try {
                // Only a connected socket is closed, but the reference is cleared in every case,
                // even when Close throws, so the timeout getters fall back to the stored fields.
                if(IsConnected)
                    socket.Close();
            } finally {
                socket = null;
            }
        }

        public override void Write(byte[] buffer) {
            try {
                base.Write(buffer);
            } catch(SocketException) {
                Disconnect();
                OnConnectionLost();
                throw;
            }
        }

        /// <summary>
        /// Shared by every receive; its 1024-byte size caps what one callback delivers.
        /// </summary>
        protected readonly byte[] receiveBuffer = new byte[1024];

        protected abstract IAsyncResult BeginReceive();
        protected abstract int EndReceive(IAsyncResult result);

        protected void Socket_DataReceived(IAsyncResult result) {
            // A receive posted on a socket that a reconnect has since closed and replaced ends
            // here: ending it on the new socket would drop the new connection.
            if(result.AsyncState is Socket owner && owner != socket)
                return;

            int dataSize = 0;

            try {
                // A receive that completes after Disconnect is not ended, and dataSize stays 0.
                if(IsConnected)
                    dataSize = EndReceive(result);

                // A zero-byte result, as when the peer closes its side, ends the receive loop
                // without a disconnect or ConnectionLost.
                if(dataSize > 0) {
                    try {
                        var data = new byte[dataSize];
                        // Copied out because the next receive reuses receiveBuffer.
                        Array.Copy(receiveBuffer, data, dataSize);

                        OnDataReceived(data);
                    }
                    catch(Exception e) {
                        // Only socket errors from handlers close the connection; any other handler
                        // exception is swallowed and receiving continues.
                        if(e is SocketException) {
                            Disconnect();
                            OnConnectionLost();
                            return;
                        }
                    }

                    // Posted after the bytes were copied and handled, so reusing receiveBuffer
                    // cannot overwrite data still being read.
                    BeginReceive();
                }
            }
            catch {
                // Any failure in EndReceive or BeginReceive closes the socket and reports the
                // loss.
                Disconnect();
                OnConnectionLost();
            }
        }

        protected void OnCommunicationError(Exception exception) {
            // Only socket errors close the connection and are rethrown; any other exception is
            // left to the caller's own handling.
            if(exception is SocketException) {
                Disconnect();
                OnConnectionLost();
                throw exception;
            }
        }

        public override abstract bool IsConnected { get; }
        public abstract override void Connect();
    }
}
