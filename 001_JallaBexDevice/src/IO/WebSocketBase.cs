namespace JallaBex.Device.IO {
    using System;
    using System.IO;
    using System.Net.WebSockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// RFC 6455 framing over a stream whose upgrade handshake is already done. The client side masks
    /// what it sends; a received frame is unmasked when it carries a mask. A Ping is answered with a
    /// Pong, and a Close is answered once and ends the connection.
    /// </summary>
    internal abstract class WebSocketBase : WebSocket {
        private const int OpContinuation = 0x0, OpText = 0x1, OpBinary = 0x2, OpClose = 0x8, OpPing = 0x9, OpPong = 0xA;

        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        private readonly Stream stream;
        private readonly string subProtocol;
        private readonly Timer keepAliveTimer;
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private readonly byte[] header = new byte[10];
        private readonly byte[] mask = new byte[4];

        private volatile WebSocketState state = WebSocketState.Open;
        private WebSocketCloseStatus? closeStatus;
        private string closeStatusDescription;
        private bool closeSent;
        private bool sendContinues;

        private WebSocketMessageType receiveType;
        private bool receiveFin;
        private bool receiveMasked;
        private long receiveRemaining;
        private int receiveMaskIndex;

        protected WebSocketBase(Stream stream, string subProtocol, TimeSpan keepAliveInterval) {
            this.stream = stream;
            this.subProtocol = subProtocol;

            // An unsolicited Pong keeps the connection alive and asks for no answer (RFC 6455 5.5.3).
            // Timeout.InfiniteTimeSpan is negative, so it sends none.
            if(keepAliveInterval > TimeSpan.Zero)
                keepAliveTimer = new Timer(_ => SendFrameAsync(OpPong, new ArraySegment<byte>(new byte[0]), true, CancellationToken.None), null, keepAliveInterval, keepAliveInterval);
        }

        protected abstract bool IsClient { get; }

        public override WebSocketCloseStatus? CloseStatus {
            get { return closeStatus; }
        }

        public override string CloseStatusDescription {
            get { return closeStatusDescription; }
        }

        public override WebSocketState State {
            get { return state; }
        }

        public override string SubProtocol {
            get { return subProtocol; }
        }

        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) {
            // The frames after the first of a fragmented message are continuations.
            int opcode = sendContinues ? OpContinuation : messageType == WebSocketMessageType.Text ? OpText : OpBinary;
            sendContinues = !endOfMessage;

            return SendFrameAsync(opcode, buffer, endOfMessage, cancellationToken);
        }

        /// <summary>
        /// Returns the data of one frame at most, in pieces as large as the buffer. Ping and Pong
        /// are handled here; a Close is returned as a Close result with no data.
        /// </summary>
        public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken) {
            try {
                while(receiveRemaining == 0) {
                    int opcode = await ReadHeaderAsync(cancellationToken);

                    if(opcode < OpClose) {
                        if(opcode != OpContinuation)
                            receiveType = opcode == OpText ? WebSocketMessageType.Text : WebSocketMessageType.Binary;
                        if(receiveRemaining == 0)
                            return new WebSocketReceiveResult(0, receiveType, receiveFin);
                        break;
                    }

                    // A control frame carries at most 125 bytes and is read whole.
                    var payload = new byte[receiveRemaining];
                    await ReadPayloadAsync(new ArraySegment<byte>(payload), cancellationToken);

                    if(opcode == OpPing) {
                        await SendFrameAsync(OpPong, new ArraySegment<byte>(payload), true, cancellationToken);
                    } else if(opcode == OpClose) {
                        closeStatus = payload.Length >= 2 ? (WebSocketCloseStatus)(payload[0] << 8 | payload[1]) : WebSocketCloseStatus.Empty;
                        closeStatusDescription = payload.Length > 2 ? Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : String.Empty;

                        // The answer echoes the status code (RFC 6455 5.5.1).
                        if(!closeSent) {
                            closeSent = true;
                            await SendFrameAsync(OpClose, new ArraySegment<byte>(payload, 0, Math.Min(2, payload.Length)), true, cancellationToken);
                        }
                        state = WebSocketState.Closed;

                        return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, closeStatus, closeStatusDescription);
                    }
                }

                int count = await ReadPayloadAsync(new ArraySegment<byte>(buffer.Array, buffer.Offset, (int)Math.Min(receiveRemaining, buffer.Count)), cancellationToken);

                return new WebSocketReceiveResult(count, receiveType, receiveFin && receiveRemaining == 0);
            } catch(Exception) when(cancellationToken.IsCancellationRequested) {
                // Disposing the stream is what ends a pending read, so its error means cancelled.
                throw new OperationCanceledException(cancellationToken);
            }
        }

        public override async Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) {
            await CloseOutputAsync(closeStatus, statusDescription, cancellationToken);

            // Data still on its way is dropped until the answering Close arrives.
            var buffer = new ArraySegment<byte>(new byte[1024]);
            while(state != WebSocketState.Closed)
                await ReceiveAsync(buffer, cancellationToken);
        }

        public override async Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) {
            if(closeSent)
                return;

            byte[] description = Encoding.UTF8.GetBytes(statusDescription ?? String.Empty);
            var payload = new byte[2 + description.Length];
            payload[0] = (byte)((int)closeStatus >> 8);
            payload[1] = (byte)closeStatus;
            description.CopyTo(payload, 2);

            closeSent = true;
            state = WebSocketState.CloseSent;
            await SendFrameAsync(OpClose, new ArraySegment<byte>(payload), true, cancellationToken);
        }

        public override void Abort() {
            state = WebSocketState.Aborted;
            Dispose();
        }

        public override void Dispose() {
            keepAliveTimer?.Dispose();
            stream.Dispose();

            if(state != WebSocketState.Aborted)
                state = WebSocketState.Closed;
        }

        /// <summary>
        /// Reads a frame header, keeps its FIN bit, length and mask for the payload, and returns its
        /// opcode.
        /// </summary>
        private async Task<int> ReadHeaderAsync(CancellationToken cancellationToken) {
            await ReadExactlyAsync(header, 0, 2, cancellationToken);

            int opcode = header[0] & 0x0F;
            receiveFin = (header[0] & 0x80) != 0;
            receiveMasked = (header[1] & 0x80) != 0;
            receiveRemaining = header[1] & 0x7F;
            receiveMaskIndex = 0;

            // 126 and 127 announce a 16 or 64 bit length in network byte order.
            int extended = receiveRemaining == 126 ? 2 : receiveRemaining == 127 ? 8 : 0;
            if(extended > 0) {
                await ReadExactlyAsync(header, 2, extended, cancellationToken);
                receiveRemaining = 0;
                for(int i = 2; i < 2 + extended; i++)
                    receiveRemaining = receiveRemaining << 8 | header[i];
            }

            if(receiveMasked)
                await ReadExactlyAsync(mask, 0, 4, cancellationToken);

            return opcode;
        }

        /// <summary>
        /// Reads segment.Count bytes of the current frame's payload, no more than it holds, and
        /// unmasks them.
        /// </summary>
        private async Task<int> ReadPayloadAsync(ArraySegment<byte> segment, CancellationToken cancellationToken) {
            int count = segment.Count;
            await ReadExactlyAsync(segment.Array, segment.Offset, count, cancellationToken);

            if(receiveMasked) {
                for(int i = 0; i < count; i++)
                    segment.Array[segment.Offset + i] ^= mask[receiveMaskIndex++ & 3];
            }

            receiveRemaining -= count;
            return count;
        }

        private async Task ReadExactlyAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            while(count > 0) {
                int read = await stream.ReadAsync(buffer, offset, count, cancellationToken);
                if(read == 0)
                    throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely);
                offset += read;
                count -= read;
            }
        }

        /// <summary>
        /// Builds the whole frame (header, mask key, payload) and writes it in one go, one frame at a
        /// time.
        /// </summary>
        private async Task SendFrameAsync(int opcode, ArraySegment<byte> payload, bool endOfMessage, CancellationToken cancellationToken) {
            int count = payload.Count;
            int headerLength = count < 126 ? 2 : count <= ushort.MaxValue ? 4 : 10;
            int maskLength = IsClient ? 4 : 0;
            var frame = new byte[headerLength + maskLength + count];

            frame[0] = (byte)((endOfMessage ? 0x80 : 0) | opcode);
            frame[1] = (byte)((IsClient ? 0x80 : 0) | (headerLength == 2 ? count : headerLength == 4 ? 126 : 127));
            long length = count;
            for(int i = headerLength - 1; i >= 2; i--, length >>= 8)
                frame[i] = (byte)length;

            if(count > 0)
                Buffer.BlockCopy(payload.Array, payload.Offset, frame, headerLength + maskLength, count);

            // The client masks every frame with a fresh random key (RFC 6455 5.3).
            if(IsClient) {
                random.GetBytes(frame, headerLength, 4);
                for(int i = 0; i < count; i++)
                    frame[headerLength + 4 + i] ^= frame[headerLength + (i & 3)];
            }

            await sendLock.WaitAsync(cancellationToken);
            try {
                await stream.WriteAsync(frame, 0, frame.Length, cancellationToken);
            } finally {
                sendLock.Release();
            }
        }
    }
}
