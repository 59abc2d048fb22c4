/*
 * Adapts a System.Net.Sockets.Socket to ISocket by forwarding every member unchanged to a single
 * socket that the constructor creates. It adds no state of its own, so the rules on call order and
 * the errors are exactly those of the underlying socket.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace LORRIVEX.Framework.Communication.Tcp
{
    /// <summary>
    /// ISocket over a System.Net.Sockets.Socket.
    /// </summary>
    public class TcpSocket : ISocket
    {
        /// <summary>
        /// Owned by this wrapper; Close and Dispose both release it.
        /// </summary>
        private readonly Socket _socket;

        public TcpSocket(SocketType socketType, ProtocolType protocolType)
        {
            _socket = new Socket(socketType, protocolType);
        }

        public bool Connected
        {
            get { return _socket.Connected; }
        }

        public EndPoint RemoteEndPoint
        {
            get { return _socket.RemoteEndPoint; }
        }

        /// <summary>
        /// The callback must call EndConnect to finish the connection or raise its error.
        /// </summary>
        public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
        {
            return _socket.BeginConnect(remoteEP, callback, state);
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            _socket.EndConnect(asyncResult);
        }

        /// <summary>
        /// EndReceive returns the number of bytes read; zero means the remote side closed the
        /// connection.
        /// </summary>
        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            return _socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            return _socket.EndReceive(asyncResult);
        }

        public int Send(byte[] buffer)
        {
            return _socket.Send(buffer);
        }

        public void Close()
        {
            _socket.Close();
        }

        public void Dispose()
        {
            _socket.Dispose();
        }
    }
}
