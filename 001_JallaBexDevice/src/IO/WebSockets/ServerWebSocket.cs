/*
 * Server-side counterpart of ClientWebSocket: it passes the stream, subprotocol and keep-alive
 * interval to WebSocketBase and reports IsClient as false.
 */
namespace JallaBex.Device.IO.WebSockets {
    using System;
    using System.IO;

    using JallaBex.Device.IO;

    internal class ServerWebSocket : WebSocketBase {
        public ServerWebSocket(Stream stream, string subProtocol, TimeSpan keepAliveInterval)
            : base(stream, subProtocol, keepAliveInterval) {
        }

        protected override bool IsClient {
            get {
                return false;
            }
        }
    }
}
