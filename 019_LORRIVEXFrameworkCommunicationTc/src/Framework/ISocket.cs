using System;
using System.Net;
using System.Net.Sockets;

namespace LORRIVEX.Framework.Communication
{
    /// <summary>
    /// The socket calls TcpComClient makes, so that a socket can be handed in from outside.
    /// </summary>
    public interface ISocket : IDisposable
    {
        bool Connected { get; }

        EndPoint RemoteEndPoint { get; }

        IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state);

        void EndConnect(IAsyncResult asyncResult);

        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);

        int EndReceive(IAsyncResult asyncResult);

        int Send(byte[] buffer);

        void Close();
    }
}
