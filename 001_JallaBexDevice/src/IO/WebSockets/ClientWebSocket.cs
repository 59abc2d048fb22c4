namespace JallaBex.Device.IO.WebSockets {
    using System;
    using System.IO;
    using System.Security.Cryptography;

    using JallaBex.Device.IO;

    /// <summary>
    /// Fallback client-side socket, used below OS version 6.2 where the native implementation is
    /// not used. IsClient true marks this end of the connection as the client.
    /// </summary>
    internal class ClientWebSocket : WebSocketBase {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientWebSocket"/> class.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="subProtocol">The sub protocol.</param>
        /// <param name="keepAliveInterval">The keep alive interval.</param>
        public ClientWebSocket(Stream stream, string subProtocol, TimeSpan keepAliveInterval)
            : base(stream, subProtocol, keepAliveInterval) {
        }

        protected override bool IsClient {
            get {
                return true;
            }
        }
    }
}
