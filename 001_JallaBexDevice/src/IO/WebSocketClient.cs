/*
 * Opens a WebSocket connection to a ws or wss URI with an HTTP upgrade request, checks the 101
 * reply, and wraps the response stream in a socket. On OS version 6.2 and later it uses the
 * platform WebSocket; on older versions it uses the custom ClientWebSocket. After a connection, a
 * background task reads whole UTF-8 messages and raises MessageReceived, and Write sends each
 * buffer as one complete message. One CancellationTokenSource, created in Connect, links request
 * abort, receives and sends, and Disconnect cancels it. Options set through SetOption can only
 * change while no socket exists.
 */
using log4net;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Device.IO {
    public class WebSocketClient : BaseClient {
        protected static readonly Encoding encoding = Encoding.UTF8;

        /// <summary>
        /// Created in Connect by CreateClientBuffer before the socket is built, because the native
        /// socket takes it as its internal buffer; Receive also reads each fragment into it.
        /// </summary>
        private ArraySegment<byte> buffer;
        private CancellationTokenSource tokenSource;
        private MessageHandler messageReceived;
        private WebSocket socket;

        private readonly ICredentials credentials;
        private readonly List<string> requestedProtocols;
        private readonly Uri uri;
        private TimeSpan keepAliveInterval;
        private WebSocketMessageType messageType;
        private CookieCollection cookies;
        private int receiveBufferSize;
        private int sendBufferSize;

        public WebSocketClient(Uri uri, ICredentials credentials = null, params string[] requestedProtocols) {
            if(uri == null) {
                throw new ArgumentNullException("uri");
            }

            if(!uri.IsAbsoluteUri) {
                throw new ArgumentException("This operation is not supported for a relative URI.", "uri");
            }

            if(uri.Scheme != "ws" && uri.Scheme != "wss") {
                throw new ArgumentException("Only 'ws://' or 'wss://' are supported.", "uri");
            }

            // Lets WebRequest.Create return an HttpWebRequest for ws and wss URIs, which
            // CreateRequest depends on.
            WebSocket.RegisterPrefixes();

            this.credentials = credentials;
            // Copies the params array, so later changes to the caller's array do not reach the
            // Sec-WebSocket-Protocol header; with no protocols given the list is empty and no
            // header is sent.
            this.requestedProtocols = new List<string>(requestedProtocols);
            this.uri = uri;

            // These setters go through SetOption, which accepts them here because socket is still
            // null.
            KeepAliveInterval = Timeout.InfiniteTimeSpan;
            MessageType = WebSocketMessageType.Binary;
            Cookies = new CookieCollection();
            ReceiveBufferSize = 16 * 1024;
            SendBufferSize = 16 * 1024;

            // Milliseconds passed to Task.Wait; ReadTimeout applies to every fragment after the
            // first one in Receive.
            OpenTimeout = 5000;
            ReadTimeout = 1000;
            WriteTimeout = 1000;
        }

        public event MessageHandler MessageReceived {
            add {
                // A handler already in the invocation list is not added again, so subscribing the
                // same handler twice still calls it once per message.
                if(messageReceived == null || !messageReceived.GetInvocationList().Contains(value))
                    messageReceived += value;
            }
            remove {
                messageReceived -= value;
            }
        }

        public override bool IsConnected {
            get {
                return socket != null && socket.State == WebSocketState.Open;
            }
        }

        public override int OpenTimeout { get; set; }
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }

        public CookieCollection Cookies {
            get { return cookies; }
            set { SetOption(ref cookies, value); }
        }

        public ICredentials Credentials {
            get { return credentials; }
        }

        public TimeSpan KeepAliveInterval {
            get { return keepAliveInterval; }
            set { SetOption(ref keepAliveInterval, value); }
        }

        public WebSocketMessageType MessageType {
            get { return messageType; }
            set { SetOption(ref messageType, value); }
        }

        public int ReceiveBufferSize {
            get { return receiveBufferSize; }
            set { SetOption(ref receiveBufferSize, value); }
        }

        public IReadOnlyList<string> RequestedProtocols {
            get { return new ReadOnlyCollection<string>(requestedProtocols); }
        }

        public int SendBufferSize {
            get { return sendBufferSize; }
            set { SetOption(ref sendBufferSize, value); }
        }

        public Uri Uri {
            get { return uri; }
        }

        private bool UseNativeWebSockets {
            // For example, 6.1 uses the custom socket, and CreateRequest then adds
            // Sec-WebSocket-Version itself; 6.2 or 10.0 use the platform socket.
            get { return Environment.OSVersion.Version.Major > 6 || Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2; }
        }


        public override void Connect() {
            if(IsConnected) {
                throw new InvalidOperationException("Already connected");
            }

            HttpWebResponse response = null;

            try {
                tokenSource = new CancellationTokenSource();
                var request = CreateRequest();

                if(logger.IsVerboseEnabled()) {
                    LogRequest(request);
                }

                // If the request faults with a WebException that carries a response, such as a
                // non-101 status, that response is used so ValidateResponse can report the status;
                // with no response, GetResult rethrows the original fault.
                Task<WebResponse> task = request.GetResponseAsync().ContinueWith(t => t.IsFaulted ? (t.Exception.InnerExceptions.OfType<WebException>().Single().Response ?? t.GetAwaiter().GetResult()) : t.Result);
                // OpenTimeout bounds the whole handshake wait.
                if(!task.Wait(OpenTimeout)) {
                    Disconnect();
                    throw new TimeoutException();
                }

                response = task.Result as HttpWebResponse;

                if(logger.IsVerboseEnabled()) {
                    LogResponse(response);
                }

                // Gives the server's chosen subprotocol, or null when it chose none.
                string subProtocol = ValidateResponse(response);

                // The buffer must exist before CreateClientWebSocket, which passes it to the
                // native socket.
                buffer = WebSocket.CreateClientBuffer(ReceiveBufferSize, SendBufferSize);
                socket = CreateClientWebSocket(response, subProtocol);

                // If we did not manage to connect, do not go any further
                if(IsConnected) {
                    logger.Debug("Connected!");
                    // Start the async listener
                    StartListen();
                }
            } catch(Exception) {

                // On any failure the token source and the response are disposed and the exception
                // is rethrown to the caller.
                if(tokenSource != null)
                    tokenSource.Dispose();
                if(response != null)
                    response.Dispose();

                throw;
            }
        }

        public override void Disconnect() {
            try {
                if(IsConnected) {
                    // Cancelling the token aborts a pending handshake through AbortRequest and
                    // ends pending receives and sends; the listener treats the resulting
                    // OperationCanceledException as a quiet stop.
                    tokenSource?.Cancel(true);
                    tokenSource?.Dispose();
                    socket.Dispose();
                }
            } finally {
                // Runs even if a dispose throws, so IsConnected becomes false and the options can
                // be set again.
                tokenSource = null;
                socket = null;
            }
        }

        protected virtual HttpWebRequest CreateRequest() {
            var request = WebRequest.Create(Uri) as HttpWebRequest;
            if(request == null) {
                throw new InvalidOperationException("The WebSocket schemes must be registered with the HttpWebRequest class.");
            }

            if(Credentials != null) {
                request.Credentials = Credentials;
            }
            if(Cookies.Count > 0) {
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(Cookies);
            }
            if(RequestedProtocols.Count > 0) {
                request.Headers.Add("Sec-WebSocket-Protocol", String.Join(", ", RequestedProtocols));
            }
            if(!UseNativeWebSockets) {
                request.Headers.Add("Sec-WebSocket-Version", "13");
            }
            // Ties the handshake to the token, so Cancel in Disconnect aborts a request still in
            // progress.
            tokenSource.Token.Register(AbortRequest, request, false);

            return request;
        }

        /// <summary>
        /// Gathers fragments until EndOfMessage and decodes them as one UTF-8 stream. The first
        /// fragment waits up to the given timeout; each later one waits ReadTimeout. Returns null
        /// when a Close frame arrives, after disconnecting.
        /// </summary>
        protected string Receive(int timeout) {
            StringBuilder textBuilder = new StringBuilder();
            Decoder decoder = encoding.GetDecoder();
            WebSocketReceiveResult result;

            do {
                // The first fragment waits with the caller's timeout (StartListen passes -1); the
                // next line switches later fragments to ReadTimeout.
                result = socket.ReceiveAsync(buffer, tokenSource.Token).WaitForResult(timeout);
                timeout = ReadTimeout;

                // A Close frame disconnects and raises the connection-lost event instead of
                // returning text.
                if(result.MessageType == WebSocketMessageType.Close) {
                    Disconnect();
                    OnConnectionLost();
                    return null;
                }

                var count = result.Count;

                // Copies the first count bytes out of the shared buffer before the next receive
                // reuses it.
                var temp = buffer.Take(count).ToArray();
                OnDataReceived(temp);

                // The same decoder serves every fragment and flushes only at EndOfMessage, so a
                // character split across fragments survives: with bytes C3 in one fragment and A9
                // in the next, the first gives 0 chars and the second gives 1.
                char[] chars = new char[decoder.GetCharCount(temp, 0, count, result.EndOfMessage)];
                decoder.GetChars(temp, 0, count, chars, 0, result.EndOfMessage);
                textBuilder.Append(chars);
            } while(!result.EndOfMessage);

            string text = textBuilder.ToString();

            if(logger.IsVerboseEnabled()) {
                logger.Verbose("<< " + text);
            }

            return text;
        }

        protected Task StartListen() {
            return Task.Run(() => {
                try {
                    // Ends when the socket leaves Open, when Receive returns null after a Close
                    // frame, or on cancellation. Any other exception disconnects and reports the
                    // lost connection.
                    while(socket.State == WebSocketState.Open) {
                        try {
                            var message = Receive(-1);
                            if(message == null) {
                                // For example when the server closes the connection
                                return;
                            }
                            OnMessageReceived(message);
                        } catch(OperationCanceledException) {
                            return;
                        }
                    }
                } catch(Exception) {
                    Disconnect();
                    OnConnectionLost();
                }
            });
        }

        protected override void Write(byte[] buffer, int offset, int count) {
            // Uses the current connection state; the overload below lets a caller pass its own
            // flag.
            Write(buffer, offset, count, IsConnected);
        }

        protected void Write(byte[] buffer, int offset, int count, bool isConnected) {
            // Raises the connection-lost event before throwing, so listeners learn of the failed
            // write.
            if(!isConnected) {
                OnConnectionLost();
                throw new InvalidOperationException("Not connected");
            }

            ArraySegment<byte> segment = new ArraySegment<byte>(buffer, offset, count);

            if(logger.IsVerboseEnabled()) {
                logger.Verbose(">> " + encoding.GetString(segment.ToArray()));
            }

            // Each call sends one complete message (endOfMessage is true) of MessageType, which is
            // Binary unless changed before Connect.
            if(!socket.SendAsync(segment, MessageType, true, tokenSource.Token).Wait(WriteTimeout)) {
                throw new TimeoutException();
            }
        }


        protected virtual void OnMessageReceived(string message) {
            if(messageReceived != null) {
                messageReceived(message);
            }
        }

        private void AbortRequest(Object obj) {
            var request = (HttpWebRequest)obj;

            request.Abort();
        }

        private WebSocket CreateClientWebSocket(HttpWebResponse response, string subProtocol) {
            if(UseNativeWebSockets) {
                logger.Debug("Using native WebSocket implementation");
                // Hands the same buffer that Receive reads from to the platform socket, together
                // with the configured sizes and keep-alive interval.
                return WebSocket.CreateClientWebSocket(response.GetResponseStream(), subProtocol, ReceiveBufferSize, SendBufferSize, KeepAliveInterval, false, buffer);
            } else {
                logger.Debug("Using custom WebSocket implementation");
                return new WebSockets.ClientWebSocket(response.GetResponseStream(), subProtocol, KeepAliveInterval);
            }
        }

        private void LogRequest(HttpWebRequest request) {
            var uri = request.RequestUri;
            string cookies = request.CookieContainer?.GetCookieHeader(uri);
            IDictionary<string, string> headers = new System.Collections.Generic.SortedDictionary<string, string>();
            // Headers are sorted by name for the log, and any cookies appear only as a masked
            // Cookie entry.
            request.Headers.AllKeys.ForEach(key => headers.Add(key, request.Headers[key]));
            if(!String.IsNullOrEmpty(cookies)) {
                headers.Add("Cookie", "***");
            }

            var builder = new StringBuilder();
            builder.AppendLine(">> " + request.Method + " " + uri.PathAndQuery);
            headers.Keys.ForEach(key => builder.AppendLine(key + ": " + headers[key]));

            // HTTP requests have no payload so there is nothing to log here
            logger.Verbose(builder.ToString());
        }

        private void LogResponse(HttpWebResponse response) {
            var builder = new StringBuilder();
            builder.AppendLine("<< " + (int)response.StatusCode + " " + response.StatusDescription);
            response.Headers.AllKeys.ForEach(key => builder.AppendLine(key + ": " + response.Headers[key]));

            logger.Verbose(builder.ToString());
        }

        /// <summary>
        /// Refuses changes while a socket exists; Disconnect clears the socket, so options can
        /// change again before the next Connect.
        /// </summary>
        private void SetOption<T>(ref T property, T newValue) {
            if(socket != null) {
                throw new InvalidOperationException("The WebSocket has already been created.");
            }

            property = newValue;
        }

        /// <summary>
        /// Needs status 101, Upgrade "websocket" and Connection "Upgrade", all compared without
        /// regard to case. A subprotocol must match a requested one, again ignoring case: with
        /// "chat" and "json" requested, a reply of "JSON" passes and "JSON" is returned.
        /// </summary>
        private String ValidateResponse(HttpWebResponse response) {
            if(response.StatusCode != HttpStatusCode.SwitchingProtocols) {
                throw new WebSocketException(String.Format("The server returned status code '{0}' when status code '101' was expected.", (int)response.StatusCode));
            }

            var upgradeHeader = response.Headers["Upgrade"];
            if(!String.Equals(upgradeHeader, "websocket", StringComparison.OrdinalIgnoreCase)) {
                throw new WebSocketException(String.Format("Invalid value '{0}' for 'Upgrade' header.", upgradeHeader));
            }

            var connectionHeader = response.Headers["Connection"];
            if(!String.Equals(connectionHeader, "Upgrade", StringComparison.OrdinalIgnoreCase)) {
                throw new WebSocketException(String.Format("Invalid value '{0}' for 'Connection' header.", connectionHeader));
            }

            var protocolHeader = response.Headers["Sec-WebSocket-Protocol"];

            if(string.IsNullOrWhiteSpace(protocolHeader)) {
                return null;
            }

            if(!RequestedProtocols.Any(protocol => String.Equals(protocol, protocolHeader, StringComparison.OrdinalIgnoreCase))) {
                throw new WebSocketException(string.Format("The server returned protocol '{0}' but only '{1}' are supported.", protocolHeader, String.Join(", ", RequestedProtocols)));
            }

            return protocolHeader;
        }

        /// <summary>
        /// Only a WebSocketException disconnects, raises connection lost and is rethrown; any other
        /// exception is ignored here.
        /// </summary>
        protected void OnCommunicationError(Exception exception) {
            if(exception is WebSocketException) {
                Disconnect();
                OnConnectionLost();
                throw exception;
            }
        }

        /// <summary>
        /// Receives each complete message as decoded UTF-8 text.
        /// </summary>
        public delegate void MessageHandler(string message);

    }
}
