using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Support;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace JallaBex.Device.IO
{
    /// <summary>
    /// Client for the Pelnorex JSON protocol: JSON objects back to back, each with a Caption that
    /// names its type. Responses are matched to their request by RequestId; notifications and
    /// requests of the server are raised through MessageReceived. The session is opened with the
    /// password and kept alive with the subclass's keep-alive request.
    /// </summary>
    public abstract class PelnorexJsonClient : TcpClient
    {
        [JsonContract("AuthenticationRequest")]
        public class AuthenticationRequest : BaseClientRequest
        {
            [JsonIgnore]
            public string Password { get { return GetParameter<string>("Password"); } set { SetParameter("Password", value); } }
        }

        [JsonContract("AuthenticationResponse")]
        public class AuthenticationResponse : BaseAuthenticationResponse
        {
        }

        public delegate void MessageHandler(BaseMessage message);
        public delegate void MessageHandler<T>(T message) where T : BaseMessage;

        private static readonly Encoding encoding = Encoding.UTF8;
        private static readonly TimeSpan keepAliveInterval = TimeSpan.FromSeconds(10);

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };

        private readonly string password;
        private readonly Dictionary<Guid, ResultWaitHandle> requestHandler = new Dictionary<Guid, ResultWaitHandle>();
        private readonly List<byte> buffer = new List<byte>();
        private Timer keepAliveTimer;

        protected PelnorexJsonClient(string host, int port, string password)
            : base(host, port)
        {
            this.password = password;
        }

        public event MessageHandler MessageReceived;

        public bool IsAuthenticated { get; private set; }

        public override void Connect()
        {
            lock (buffer)
                buffer.Clear();

            base.Connect();

            keepAliveTimer = new Timer(state => KeepAlive(), null, keepAliveInterval, keepAliveInterval);
        }

        public override void Disconnect()
        {
            keepAliveTimer?.Dispose();
            keepAliveTimer = null;
            IsAuthenticated = false;

            lock (requestHandler)
                requestHandler.Clear();

            base.Disconnect();
        }

        /// <summary>
        /// Throws when the server refuses the password.
        /// </summary>
        public virtual void Authenticate()
        {
            var response = Send<AuthenticationResponse>(new AuthenticationRequest { Password = password }).WaitForSuccess(ReadTimeout);

            if (!response.LoggedIn)
                throw new UnauthorizedAccessException("Authentication failed!");

            IsAuthenticated = true;
        }

        public ResultWaitHandle<BaseResponse> Send(BaseCommand command)
        {
            return Send<BaseResponse>(command);
        }

        /// <summary>
        /// A response to a server request is only written; anything else waits for its own
        /// response. A failed write sets the handle with an ErrorResponse.
        /// </summary>
        public ResultWaitHandle<T> Send<T>(BaseCommand command) where T : BaseResponse
        {
            var handle = new ResultWaitHandle<T>();
            var isResponse = command is BaseResponse;

            try
            {
                var json = JsonConvert.SerializeObject(command, settings);

                if (logger.IsVerboseEnabled())
                    logger.Verbose(">> " + json);

                if (!isResponse)
                {
                    lock (requestHandler)
                        requestHandler[command.Id] = handle;
                }

                Write(encoding.GetBytes(json));
            }
            catch (Exception e)
            {
                logger.Error("Error sending command!", e);

                lock (requestHandler)
                    requestHandler.Remove(command.Id);

                handle.Set(new ErrorResponse(command.Id, e));
            }

            return handle;
        }

        /// <summary>
        /// The type whose nested message types are searched for the caption.
        /// </summary>
        protected virtual Type GetBaseTypeFromJson(JObject jsonObject, string caption)
        {
            return GetType();
        }

        protected abstract BaseCommand CreateKeepAliveRequest();

        protected override void OnDataReceived(byte[] data)
        {
            var messages = new List<string>();

            lock (buffer)
            {
                buffer.AddRange(data);

                int length;
                while ((length = GetObjectLength(buffer)) > 0)
                {
                    messages.Add(encoding.GetString(buffer.GetRange(0, length).ToArray()).Trim());
                    buffer.RemoveRange(0, length);
                }
            }

            messages.ForEach(Process);
        }

        private void Process(string json)
        {
            if (logger.IsVerboseEnabled())
                logger.Verbose("<< " + json);

            try
            {
                var jsonObject = JObject.Parse(json);
                var caption = (string)jsonObject["Caption"];
                var type = GetBaseTypeFromJson(jsonObject, caption)
                    .GetNestedOfTypeWithAttributeRecursive<BaseMessage, JsonContractAttribute>(attribute => attribute.Name == caption, true);
                var message = (BaseMessage)jsonObject.ToObject(type, JsonSerializer.Create(settings));

                if (message.IsResponse)
                {
                    var response = (BaseResponse)message;
                    ResultWaitHandle handle;

                    lock (requestHandler)
                        requestHandler.Remove(response.RequestId, out handle);

                    handle?.Set(response);
                }
                else
                {
                    MessageReceived?.Invoke(message);
                }
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Error processing message: {0}", json), e);
            }
        }

        private void KeepAlive()
        {
            if (!IsConnected || !IsAuthenticated)
                return;

            try
            {
                Send(CreateKeepAliveRequest()).WaitForSuccess(ReadTimeout);
            }
            catch (Exception e)
            {
                logger.Error("Keep-alive failed!", e);
                Disconnect();
                OnConnectionLost();
            }
        }

        /// <summary>
        /// The byte count of the first complete JSON object in the buffer, 0 when it is not
        /// complete yet. Braces inside strings do not count.
        /// </summary>
        private static int GetObjectLength(List<byte> bytes)
        {
            int depth = 0;
            bool inString = false, escaped = false;

            for (int i = 0; i < bytes.Count; i++)
            {
                var c = (char)bytes[i];

                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                }
                else if (c == '"') inString = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return i + 1;
            }

            return 0;
        }
    }
}
