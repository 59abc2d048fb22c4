/*
 * Encodes and decodes Socket.IO packets carried inside Engine.IO message payloads. Outgoing events
 * become a Packet, and Send(Packet) writes it in the Socket.IO text form: type digit, optional
 * namespace and comma, optional ack id, then compact JSON. Incoming text reaches ProcessMessage,
 * which strips those fields off in the same order, builds a Packet and dispatches it by type in
 * ProcessPacket. Events are emitted by name, with the remaining array entries as arguments.
 * Failures in parsing or sending are logged and reported through OnCommunicationError instead of
 * being thrown, except for a null packet or sending while not connected.
 */
using Newtonsoft.Json.Linq;
using JallaBex.Device.IO.Engine.IO;
using JallaBex.Device.Manager.Resource;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JallaBex.Device.IO
{
    public static partial class SocketIO
    {
        public class Client : EngineIO.Client
        {
            public Client(Uri uri) : base(uri)
            {
            }

            /// <summary>
            /// The payload is a one-element array holding only the name, so Send("ping") goes out
            /// as 2["ping"].
            /// </summary>
            public void Send(String name)
            {
                Send(new Packet(PacketType.Event, new JArray(name)));
            }

            /// <summary>
            /// The value is converted with JToken.FromObject and placed after the name, so
            /// Send("temp", 21) is encoded as 2["temp",21].
            /// </summary>
            public void Send<T>(String name, T value)
            {
                Send(new Packet(PacketType.Event, new JArray(name, JToken.FromObject(value))));
            }

            protected override void ProcessMessage(String message)
            {
                try
                {
                    // The first character is the packet type digit, so "2[...]" is read as Event
                    // and the digit is then removed.
                    PacketType packetType = (PacketType)message[0].GetNumericValue();
                    message = message.Remove(0, 1);

                    // These defaults match what the two-argument Packet constructor uses: no ack
                    // id, the root namespace and no attachments.
                    Int32 id = -1;
                    String targetNamespace = "/";
                    Int32 binaryAttachements = -1;

                    JToken data = null;
                    if (packetType == PacketType.BinaryAck || packetType == PacketType.BinaryEvent)
                    {
                        Int32 index = message.IndexOf('-');
                        binaryAttachements = Int32.Parse(message.Substring(0, index));

                        message = message.Remove(0, index + 1);
                        throw new NotImplementedException("Binary processing not implemented!");
                    }

                    // A namespace is present only when the text starts with '/', and it runs up to
                    // the comma, so "/admin,1[...]" gives "/admin" and leaves "1[...]".
                    if (message.Length > 0 && message[0] == '/')
                    {
                        Int32 index = message.IndexOf(',');
                        targetNamespace = message.Substring(0, index);
                        message = message.Remove(0, index + 1);
                    }
                    // The ack id is the run of digits before the JSON, so "12[\"x\"]" gives id 12
                    // and leaves ["x"].
                    if (message.Length > 0 && Char.IsDigit(message[0]))
                    {
                        Int32 i = 0;
                        for (; i < message.Length && Char.IsDigit(message[i]); ++i) ;
                        id = Int32.Parse(message.Substring(0, i));

                        message = message.Remove(0, i);
                    }
                    // An empty remainder, as in a bare disconnect "1", leaves data null.
                    if (!String.IsNullOrEmpty(message))
                    {   
                        data = JArray.Parse(message);
                    }
                    ProcessPacket(new Packet(id, packetType, targetNamespace, binaryAttachements, data));
                }
                catch (Exception ex)
                {
                    // Malformed input ends here, is logged and is reported as a communication
                    // error instead of reaching the caller.
                    logger.Error("Error processing message!", ex);
                    OnCommunicationError(ex);
                }
            }

            private void ProcessPacket(Packet packet)
            {
                // Connect and Ack packets both reach the default branch and are ignored.
                switch (packet.Type)
                {
                    case PacketType.Disconnect:
                        Disconnect();
                        break;
                    case PacketType.Event:
                        // The cast expects event data to be an array; a null payload makes data[0]
                        // throw inside ProcessEvent, where it is logged.
                        ProcessEvent((JArray)packet.Data);
                        break;
                    case PacketType.Error:
                        OnCommunicationError(new TransportException($"Server error: {packet.Data.ToString()}"));
                        break;
                    case PacketType.Ack:
                    default:
                        // do nothing
                        break;
                }
            }


            private void ProcessEvent(JArray data)
            {
                try
                {
                    // For ["status","on",3] this yields the name "status" and the arguments "on"
                    // and 3.
                    String eventName = (String)data[0];
                    var arguments = data.Skip(1).ToArray();
                    TaskUtils.ProcessAsync(() => { this.Emit(eventName, arguments); });
                }
                catch (Exception ex)
                {
                    logger.Error("Error while processing event!", ex);
                }
            }

            private void Send(Packet packet)
            {
                if (packet == null)
                {
                    throw new ArgumentNullException(nameof(packet));
                }
                // A send while disconnected first triggers OnConnectionLost and then throws,
                // unlike the later failures, which are only logged.
                if (!IsConnected)
                {
                    OnConnectionLost();
                    throw new InvalidOperationException("Not connected");
                }
                try
                {
                    PacketType packetType = packet.Type;
                    // Payloads that contain bytes anywhere are promoted to the binary variant of
                    // Ack or Event.
                    if (packetType == PacketType.Ack && HasBinary(packet.Data))
                    {
                        packetType = PacketType.BinaryAck;
                    }
                    else if (packetType == PacketType.Event && HasBinary(packet.Data))
                    {
                        packetType = PacketType.BinaryEvent;
                    }

                    StringBuilder builder = new StringBuilder();
                    builder.Append((Int32)packetType);

                    if (packetType == PacketType.BinaryAck || packetType == PacketType.BinaryEvent)
                    {
                        builder.Append(packet.Attachements).Append("-");
                        throw new NotImplementedException("Binary processing not implemented!");
                    }

                    // The root namespace "/" is left out of the encoded form, matching the default
                    // that ProcessMessage assumes when no '/' prefix is present.
                    if (!String.IsNullOrEmpty(packet.Namespace) && !packet.Namespace.Equals("/"))
                    {
                        builder.Append(packet.Namespace).Append(",");
                    }

                    // An id of -1 means no ack is requested, so no digits are written.
                    if (packet.Id >= 0)
                    {
                        builder.Append(packet.Id);
                    }

                    if (packet.Data != null)
                    {
                        // Formatting.None keeps the JSON on one line with no whitespace.
                        builder.Append(packet.Data.ToString(Newtonsoft.Json.Formatting.None));
                    }

                    // The whole Socket.IO text is carried as a single Engine.IO Message packet.
                    Send(new EngineIO.Packet(EngineIO.PacketType.Message, builder.ToString()));
                }
                catch (Exception ex)
                {
                    logger.Error("Error sending packet!", ex);
                    OnCommunicationError(ex);
                }
            }

            /// <summary>
            /// Walks the value recursively: null and strings are false, byte arrays and Bytes
            /// tokens are true, and arrays, objects and properties are true if any child is.
            /// </summary>
            private Boolean HasBinary(Object value)
            {
                if (value == null || value is String)
                {
                    return false;
                }
                if (value is Byte[])
                {
                    return true;
                }

                JToken token = value as JToken;
                if (token != null)
                {
                    if (token.Type == JTokenType.Bytes)
                    {
                        return true;
                    }
                    else if (token is JArray array)
                    {
                        return array.Any(item => HasBinary(item));
                    }
                    else if (token is JObject obj)
                    {
                        // The children of a JObject are JProperty tokens, so each one is handled
                        // by the JProperty branch below.
                        return obj.Children().Any(child => HasBinary(child));
                    }
                    else if (token is JProperty property)
                    {
                        return HasBinary(property.Value);
                    }
                    else if (token is JValue val)
                    {
                        return HasBinary(val.Value);
                    }
                }
                return false;
            }
        }
    }
}
