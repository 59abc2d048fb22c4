/*
 * Immutable Socket.IO packet model used by the client for both encoding and decoding. The enum
 * values are the protocol's type digits, written and read as the first character of a message.
 */
using Newtonsoft.Json.Linq;
using System;

namespace JallaBex.Device.IO
{
    public static partial class SocketIO
    {
        public enum PacketType
        {
            Ack = 3,
            BinaryAck = 6,
            Connect = 0,
            Disconnect = 1,
            Event = 2,
            BinaryEvent = 5,
            Error = 4
        }

        public sealed class Packet
        {
            public Int32 Id { get; }
            public PacketType Type { get; }
            public String Namespace { get; }
            public Int32 Attachements { get; }
            public JToken Data { get; }

            /// <summary>
            /// Used for outgoing events: id -1 (no ack), root namespace "/" and attachments -1.
            /// </summary>
            public Packet(PacketType type, JToken data) : this(-1, type, "/", -1, data)
            {
            }

            public Packet(Int32 id, PacketType type, String targetNamespace, Int32 attachements, JToken data)
            {
                this.Id = id;
                this.Type = type;
                this.Namespace = targetNamespace;
                this.Attachements = attachements;
                this.Data = data;
            }
        }
    }
}
