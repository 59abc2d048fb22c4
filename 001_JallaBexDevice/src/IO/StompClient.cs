/*
 * STOMP client layered on a WebSocket connection that uses the v10.stomp subprotocol. Connect
 * opens the socket and sends a CONNECT frame, which carries login and passcode headers only when
 * both are set. It then waits ReadTimeout for one reply, and only a CONNECTED reply marks the
 * session connected and starts the listener. The public methods build Packet objects for
 * transactions, acks, subscriptions and sends, and the private Send(Packet) serializes each one to
 * text, encodes it and writes it. IsConnected requires both the live socket and the completed
 * handshake.
 */
using JallaBex.Support;

using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace JallaBex.Device.IO
{
    public partial class StompClient : WebSocketClient
    {
        private readonly string login;
        private readonly string passcode;

        /// <summary>
        /// Set only after a CONNECTED reply, and Disconnect never clears it, so IsConnected relies
        /// on the base connection for that side.
        /// </summary>
        private bool isConnected;

        public StompClient(Uri uri, ICredentials socketCredentials = null, string stompLogin = null, string stompPasscode = null)
            : base(uri, socketCredentials, "v10.stomp")
        {
            login = stompLogin;
            passcode = stompPasscode;
        }

        public override bool IsConnected
        {
            get { return base.IsConnected && isConnected; }
        }

        public override void Connect()
        {
            base.Connect();

            if (login != null && passcode != null)
            {
                Send(new Packet("CONNECT", null, new string[] { "login", login, "passcode", passcode }));
            }
            else
            {
                Send(new Packet("CONNECT"));
            }

            // Blocks for one frame until ReadTimeout. Any other command, such as ERROR, throws and
            // leaves isConnected false.
            var connectMessage = Packet.Parse(Receive(ReadTimeout));

            if (connectMessage.Command == "CONNECTED")
            {
                isConnected = true;
            }
            else
            {
                throw new Exception("Error connecting to STOMP server");
            }

            // StartListen is reached only if the base socket is still connected after the
            // handshake.
            if (IsConnected)
            {
                logger.Debug("Connected!");

                StartListen();
            }
        }

        public override void Disconnect()
        {
            // DISCONNECT is sent before base.Disconnect, while the socket can still write it.
            Send(new Packet("DISCONNECT"));
            base.Disconnect();
        }

        public void Begin(string transactionId)
        {
            Send(new Packet("BEGIN", null, new string[] { "transaction", transactionId }));
        }

        public void Commit(string transactionId)
        {
            Send(new Packet("COMMIT", null, new string[] { "transaction", transactionId }));
        }

        public void Abort(string transactionId)
        {
            Send(new Packet("ABORT", null, new string[] { "transaction", transactionId }));
        }

        public void Ack(string messageId, string transactionId = null)
        {
            var packet = new Packet("ACK", null, new string[] { "message-id", messageId });

            // A null or empty transaction id is left out, so the ACK then belongs to no
            // transaction.
            if (!string.IsNullOrEmpty(transactionId))
                packet.Headers.Add("transaction", transactionId);

            Send(packet);
        }

        public void Subscribe(string destination, string subscriptionId = null)
        {
            var packet = new Packet("SUBSCRIBE", null, new string[] { "destination", destination });

            if (!string.IsNullOrEmpty(subscriptionId))
                packet.Headers.Add("id", subscriptionId);

            Send(packet);
        }

        public void Unsubscribe(string destination, string subscriptionId = null)
        {
            var packet = new Packet("UNSUBSCRIBE");

            // When both id and destination are given, only id is sent; at least one of them is
            // required.
            if (!string.IsNullOrEmpty(subscriptionId))
                packet.Headers.Add("id", subscriptionId);
            else if (!string.IsNullOrEmpty(destination))
                packet.Headers.Add("destination", destination);
            else
                throw new ArgumentException("You must specify either a destination or an id.");

            Send(packet);
        }

        public void Send(string destination, string body, string transactionId = null)
        {
            var packet = new Packet("SEND", body, new string[] { "destination", destination });

            if (!string.IsNullOrEmpty(transactionId))
                packet.Headers.Add("transaction", transactionId);

            // The content-length header is body.Length, a count of UTF-16 characters, which equals
            // the encoded byte count only when each character encodes to one byte.
            packet.Headers.Add("content-length", body.Length.ToString());

            Send(packet);
        }

        /// <summary>
        /// Frame layout: command line, one "key:value" line per header, a blank line, the optional
        /// body, then NUL. AppendLine uses Environment.NewLine, so a SEND to /q with body "hi"
        /// becomes SEND, destination:/q, content-length:2, a blank line, hi directly followed by NUL, each other line
        /// ending in Environment.NewLine.
        /// </summary>
        private void Send(Packet packet)
        {
            var result = new StringBuilder();

            result.AppendLine(packet.Command);

            if (packet.Headers != null)
                packet.Headers.ForEach(header => result.Append(header.Key).Append(":").AppendLine(header.Value));

            result.AppendLine();

            if (!string.IsNullOrEmpty(packet.Body))
                result.Append(packet.Body);

            // Appends the NUL terminator, and AppendLine adds Environment.NewLine after it.
            result.AppendLine("\x00");

            byte[] bytes = encoding.GetBytes(result.ToString());

            Write(bytes);
        }

        protected override void Write(byte[] buffer, int offset, int count)
        {
            // Checks base.IsConnected rather than the overridden IsConnected, so the CONNECT frame
            // can be written before the handshake sets isConnected.
            Write(buffer, offset, count, base.IsConnected);
        }

        protected sealed partial class Packet
        {
            public readonly string Command;
            public readonly Dictionary<string, string> Headers;
            public readonly string Body;

            public Packet(string command) : this(command, null) { }

            public Packet(string command, string body, params string[] headerPairs)
            {
                this.Command = command;
                // Header keys compare case-insensitively, so "Destination" and "destination" are
                // the same header.
                this.Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                this.Body = body;

                // headerPairs alternates key and value, so {"destination", "/q"} adds one header;
                // an odd-length array makes headerPairs[i + 1] index past the end.
                for (int i = 0; i < headerPairs.Length; i += 2)
                {
                    string key = headerPairs[i];
                    string value = headerPairs[i + 1];

                    Headers.Put(key, value);
                }
            }

            /// <summary>
            /// Uses the given dictionary itself as Headers, keeping whatever comparer it was built
            /// with.
            /// </summary>
            private Packet(string command, string body, Dictionary<string, string> headers)
            {
                Command = command;
                Headers = headers;
                Body = body;
            }
        }
    }
}
