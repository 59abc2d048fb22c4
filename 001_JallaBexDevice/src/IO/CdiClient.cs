/*
 * Talks over TCP in JSON objects to a service at a fixed local address, through the lazily created
 * Instance. Each command is serialized and written with a ResultWaitHandle stored under its Id.
 * Incoming bytes are buffered, split into complete JSON objects and typed by CommandTypeName. Each
 * one is raised as a MessageReceived notification or signals the waiting handle matching its
 * RequestId. It also keeps one CdiDevice per Id. Parse and send errors are logged and passed to
 * OnCommunicationError, which closes the connection on socket errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using JallaBex.Device.IO.CDI;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.IO;
using JallaBex.Support;
using JallaBex.Device.Manager;

namespace JallaBex.Device.IO {
    public class CdiClient : TcpClient {
        public const string ServiceName = "GoD.CDI";
        /// <summary>
        /// Prefix stripped from incoming CommandTypeName values so the rest matches a nested type
        /// name under CdiDevice.
        /// </summary>
        internal const string FULL_NAME_WORKAROUND = "CDI_Shared.DataObjects.";
        private const string DEFAULT_HOST = "127.0.0.1";
        private const int DEFAULT_PORT = 8100;

        private static readonly Encoding encoding = Encoding.UTF8;
        private static CdiClient instance = null;

        public static CdiClient Instance {
            // The constructor is private, so Instance is the only way to get a CdiClient.
            get { return instance ?? (instance = new CdiClient()); }
        }

        private readonly List<CdiDevice> devices;
        /// <summary>
        /// Pending requests keyed by command Id; an entry is removed when its response arrives or
        /// its send fails.
        /// </summary>
        private readonly Dictionary<Guid, ResultWaitHandle> requestHandler;
        /// <summary>
        /// Received bytes that do not yet form a complete JSON object.
        /// </summary>
        private readonly List<byte> buffer;

        private CdiClient()
            : base(DEFAULT_HOST, DEFAULT_PORT) {
            this.devices = new List<CdiDevice>();
            this.requestHandler = new Dictionary<Guid, ResultWaitHandle>();
            this.buffer = new List<byte>();
        }

        public ResultWaitHandle<BaseResponse> Send(BaseCommand command) {
            return Send<BaseResponse>(command);
        }

        public ResultWaitHandle<T> Send<T>(BaseCommand command) where T : BaseResponse {
            // Returned right after the write; the caller waits on it for the response, or for the
            // empty signal given when sending fails.
            var handle = new ResultWaitHandle<T>();
            Send(command, handle);
            return handle;
        }

        public List<CdiDevice> Devices {
            get { return devices; }
        }

        public void Add(CdiDevice device) {
            // A device with the same Id is replaced, so the list holds at most one device per Id
            // when filled through Add.
            var lastInstance = devices.SingleOrDefault(dev => dev.Id == device.Id);

            if(lastInstance != null)
                Remove(lastInstance);

            devices.Add(device);
        }

        public void Remove(CdiDevice device) {
            devices.Remove(device);
        }

        public delegate void MessageHandler<T>(T message) where T : BaseMessage;
        public delegate void MessageHandler(BaseMessage message);

        internal event MessageHandler MessageReceived;

        protected override void OnDataReceived(byte[] data) {
            try {
                buffer.AddRange(data);

                string json;
                int index = -1;

                // Loops because one chunk can complete several objects: {"a":1}{"b":2} yields two
                // messages and leaves the buffer empty.
                while((index = EndOfJsonObject(buffer, out json)) != -1) {
                    if(logger.IsVerboseEnabled())
                        logger.Verbose("<< " + json);

                    ProcessMessage(json);

                    // index is a byte count, so exactly the processed object's bytes are dropped
                    // and any partial next object stays.
                    buffer.RemoveRange(0, index);
                }
            }
            catch(Exception e) {
                // Clearing drops the partial data, so parsing restarts with the next received
                // bytes instead of failing on the same bytes again.
                buffer.Clear();
                logger.Error("Error processing raw data!", e);
                OnCommunicationError(e);
            }
        }

        /// <summary>
        /// Returns the UTF-8 byte length of the first complete top-level JSON object in source and
        /// outputs its text, or returns -1 with null output when none is complete yet.
        /// </summary>
        private int EndOfJsonObject(IEnumerable<byte> source, out string output) {
            var data = encoding.GetString(source.ToArray());
            int index = -1;

            try {
                if(!string.IsNullOrEmpty(data)) {
                    var reader = new JsonTextReader(new StringReader(data));

                    // HACK: Increase buffer size to fit whole object
                    typeof(JsonTextReader).GetField("_chars", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(reader, new char[data.Length * 2]);

                    // Start token
                    if(reader.TokenType == JsonToken.None && !reader.Read())
                        throw new InvalidOperationException("Error reading from JsonReader!");

                    // The data must begin with an object; anything else throws, and OnDataReceived
                    // then clears the buffer.
                    if(reader.TokenType != JsonToken.StartObject)
                        throw new InvalidOperationException(string.Format("Invalid token! (type={0})", reader.TokenType));

                    // End object token
                    try {
                        // Looks for EndObject at depth 0, the close of the outermost object; an
                        // incomplete object either runs out of tokens or throws
                        // JsonReaderException, leaving index at -1 in both cases.
                        while(reader.Read())
                            if(reader.TokenType == JsonToken.EndObject && reader.Depth == 0) {
                                // The reader's private position in its character buffer; as that
                                // buffer holds the whole string, this is the character offset just
                                // past the closing brace.
                                index = (int)typeof(JsonTextReader).GetField("_charPos", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reader);
                                break;
                            }
                    } catch(JsonReaderException) {
                        index = -1;
                    }
                }

                if(index == -1) {
                    output = null;
                    return -1;
                }

                output = data.Substring(0, index);
                // Re-encoded to get a byte count, since characters and UTF-8 bytes differ for
                // non-ASCII text: an object containing é is one byte longer than its character
                // count.
                return encoding.GetBytes(output).Length;
            } catch {
                // Logged with the whole decoded buffer, then rethrown to OnDataReceived.
                logger.Error("Error parsing json: '" + data + "'");
                throw;
            }
        }

        private void ProcessMessage(string json) {
            try {
                var message = CreateMessageFromJson(json);

                if(message != null) {
                    // Notifications go to MessageReceived subscribers; any other message is
                    // treated as the response to a pending request.
                    if(message.IsNotification) {
                        if(MessageReceived != null) 
                            MessageReceived(message);
                    } else {
                        var response = message as BaseResponse;
                        ResultWaitHandle handler;
                        // A response whose RequestId has no pending entry leaves handler null and
                        // is dropped.
                        requestHandler.Remove(response.RequestId, out handler);
                        if(handler != null)
                            handler.Set(response);
                    }                    
                } else {
                    logger.WarnFormat("Unknown message: {0}", json);
                }

            } catch(Exception e) {
                logger.Error("Error processing message!", e);
                OnCommunicationError(e);
            }
        }

        private string CreateJsonFromCommand(BaseCommand command) {
            var settings = new JsonSerializerSettings {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.None
            };
            // Produces one compact JSON object per command, with null members left out.
            return JsonConvert.SerializeObject(command, settings).Replace(Environment.NewLine, "");
        }

        private BaseMessage CreateMessageFromJson(string json) {
            var settings = new JsonSerializerSettings {
                MissingMemberHandling = MissingMemberHandling.Ignore,
                MaxDepth = 20
            };

            // The concrete type is read from CommandTypeName before full deserialization, because
            // it decides which class to create.
            var commandTypeName = (string)JObject.Parse(json)["CommandTypeName"];
            commandTypeName = commandTypeName.Replace(FULL_NAME_WORKAROUND, "");

            var messageType = typeof(CdiDevice).GetNestedTypeRecursive(commandTypeName, true);

            return (BaseMessage)JsonConvert.DeserializeObject(json, messageType, settings);
        }

        private void Send(BaseCommand command, ResultWaitHandle waitHandle) {
            if (command == null)
                throw new ArgumentNullException("command");

            if(!IsConnected) {
                OnConnectionLost();
                throw new InvalidOperationException("Not connected");
            }

            try {
                string json = CreateJsonFromCommand(command);

                if(logger.IsVerboseEnabled())
                    logger.Verbose(">> " + json);

                // Registered before the write, so a response arriving on the receive path right
                // afterwards finds its handle.
                requestHandler.Put(command.Id, waitHandle, delegate(ResultWaitHandle oldValue) {
                    oldValue.Set();
                });

                Write(encoding.GetBytes(json));
            } catch(Exception e) {
                try {
                    logger.Error("Error sending command", e);
                    requestHandler.Remove(command.Id);
                    OnCommunicationError(e);
                }
                finally {
                    // Signalled without a response on every failure, so a waiting caller is
                    // released even when OnCommunicationError rethrows.
                    waitHandle.Set();
                }
            }
        }
    }
}
