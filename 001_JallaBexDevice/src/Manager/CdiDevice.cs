/*
 * Connects a device to a shared CDI server connection and translates that server's JSON messages
 * for it. Every instance uses the single CdiClient.Instance. Open connects the client if needed,
 * registers the device locally and with the server by address and port, then lets the subclass
 * attach typed message handlers. Close detaches those handlers and disconnects once no device
 * remains. Incoming card content is sorted into QR code or hex card number before identification,
 * and each nested message class passes its message type name to its base.
 */
using Newtonsoft.Json;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.CDI;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace JallaBex.Device.Manager
{
    public abstract class CdiDevice : Device
    {
        /// <summary>
        /// Shared by every CdiDevice, which is why connecting and disconnecting happen under a lock
        /// on it.
        /// </summary>
        protected readonly CdiClient client;
        private readonly string address;
        private readonly uint port;
        private readonly bool leadingZeros;
        /// <summary>
        /// Wrapped handlers this device added to the shared client. They are kept so Close removes
        /// exactly these and leaves other devices' handlers in place.
        /// </summary>
        private readonly List<CdiClient.MessageHandler> listReceiver = new List<CdiClient.MessageHandler>();

        #region Konstruktoren

        public CdiDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout, string address, uint port, bool leadingZeros)
            : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
        {
            client = CdiClient.Instance;
            this.address = address;
            this.port = port;
            this.leadingZeros = leadingZeros;

            // Every device on the shared client receives the lost-connection notice.
            client.ConnectionLost += Client_ConnectionLost;
        }

        #endregion Konstruktoren

        #region Eigenschaften

        public string Address => address;
        public uint Port => port;

        #endregion Eigenschaften

        #region Methoden

        protected sealed override void Open(bool reconnect)
        {
            // The lock stops two devices that open at the same time from both connecting the
            // shared client.
            lock (client)
            {
                if (!client.IsConnected)
                {
                    client.Connect();
                }
            }

            // Gerät an Client hängen
            client.Add(this);

            // Gerät am CDI-Server anmelden
            client.Send(new AddDeviceRequest { Address = address, Port = port });

            // Subclass handlers are attached after the server has been told about the device and
            // before base.Open runs.
            RegisterReceiver();

            base.Open(reconnect);
        }

        protected override void Close(bool reconnect)
        {
            // The base close runs first; the shared connection is dropped only when this was the
            // last device in client.Devices.
            base.Close(reconnect);

            listReceiver.ForEach((handler) => client.MessageReceived -= handler);
            listReceiver.Clear();

            client.Remove(this);

            lock (client)
            {
                if (client.IsConnected && !client.Devices.Any())
                {
                    client.Disconnect();
                }
            }
        }

        /// <summary>
        /// Builds the description from the concrete class name and the file version of the
        /// executable behind the CDI Windows service.
        /// </summary>
        protected override void InitializeDeviceInformation()
        {
            var deviceType = this.GetType().Name;
            var cdiService = new ServiceController("GoD.CDI");
            var info = FileVersionInfo.GetVersionInfo(cdiService.GetImagePath());

            UpdateDeviceInformation($"PS-Tec {deviceType} (CDI {info.FileVersion})");
        }

        /// <summary>
        /// Wraps a typed handler for the shared client's untyped event. The type test is exact, so
        /// a handler for AccessRequest does not see AccessWithPriceRequest messages. A null filter
        /// passes every message of type T, and IsDevice can serve as a filter that keeps other
        /// devices' messages out.
        /// </summary>
        protected void RegisterReceiver<T>(CdiClient.MessageHandler<T> handler, Func<T, bool> filter = null) where T : BaseMessage
        {
            CdiClient.MessageHandler receiver = (message) =>
            {
                if (message.GetType() == typeof(T))
                {
                    var specificMessage = (T)message;

                    if (filter == null || filter(specificMessage))
                    {
                        handler(specificMessage);
                    }
                }
            };

            client.MessageReceived += receiver;
            listReceiver.Add(receiver);
        }

        protected abstract void RegisterReceiver();

        /// <summary>
        /// Exact, case-sensitive match of the message's DeviceIp and DevicePort against this
        /// device's configured address and port.
        /// </summary>
        protected bool IsDevice(BaseMessage request)
        {
            return request.DeviceIp == address && request.DevicePort == port;
        }

        private string ConvertCardNumber(string cardNumber)
        {
            // Hands the hex text, the "h" argument and the leadingZeros setting to
            // LittleEndianConverter and returns its decimal string.
            return LittleEndianConverter.ToDecimalString(cardNumber, "h", leadingZeros);
        }

        /// <summary>
        /// Order matters: the QR code test runs first. Next, content made of an optional h and hex
        /// digits, such as h04A1B2 or 1234, becomes a converted card number. Anything else that is
        /// not a QR code, including an empty string, is logged and still sent as a QR code. Returns
        /// false only when a FormatException occurs, after HandleException.
        /// </summary>
        protected bool PrepareCardIdentificationEventDto(API.CardIdentificationEventDto eventDto, string content)
        {
            try
            {
                if (API.CardTypeExtensions.IsQrcode(content, QrcodeFormat))
                {
                    eventDto.CardInformation = content;
                    eventDto.CardType = CardType.Qrcode;

                    return true;
                }
                else if (Regex.IsMatch(content, "^h?[0-9A-Fa-f]+$"))
                {
                    eventDto.CardInformation = ConvertCardNumber(content);
                    eventDto.CardType = CardType.Number;

                    return true;
                }
                else
                {
                    logger.Warn("Unhandled barcode format!");

                    eventDto.CardInformation = content;
                    eventDto.CardType = CardType.Qrcode;

                    return true;
                }
            }
            catch (FormatException ex)
            {
                HandleException("Error while processing card information!", ex);

                return false;
            }
        }
        #endregion Methoden

        #region Ereignisse

        private void Client_ConnectionLost(object sender, EventArgs args)
        {
            OnConnectionLost();
        }

        #endregion Ereignisse

        #region CDI
        /// <summary>
        /// Sent by Open to register this device's address and port with the CDI server.
        /// </summary>
        public class AddDeviceRequest : BaseClientRequest
        {
            public AddDeviceRequest() : base("AddDeviceRequest")
            {
            }

            [JsonProperty(PropertyName = "DeviceIp")]
            public string Address { get; set; }

            [JsonProperty(PropertyName = "DevicePort")]
            public uint Port { get; set; }
        }

        /// <summary>
        /// Answer to AddDeviceRequest; Texts carries the server's Message field.
        /// </summary>
        public class AddDeviceRequestResponse : BaseResponse
        {
            public AddDeviceRequestResponse() : base("AddDeviceRequestResponse")
            {
            }

            public bool Success { get; set; }

            [JsonProperty(PropertyName = "Message")]
            public string Texts { get; set; }
        }

        /// <summary>
        /// Same address and port fields as AddDeviceRequest, but under its own message type name.
        /// </summary>
        public class DirectStartDeviceRequest : BaseClientRequest
        {
            public DirectStartDeviceRequest() : base("DirectStartDeviceRequest")
            {
            }

            [JsonProperty(PropertyName = "DeviceIp")]
            public string Address { get; set; }

            [JsonProperty(PropertyName = "DevicePort")]
            public uint Port { get; set; }
        }

        public class DirectStartDeviceRequestResponse : BaseResponse
        {
            public DirectStartDeviceRequestResponse() : base("DirectStartDeviceRequestResponse")
            {
            }

            public bool Success { get; set; }

            [JsonProperty(PropertyName = "Message")]
            public string Texts { get; set; }
        }

        public class AccessRequest : BaseServerRequest
        {
            public AccessRequest() : this("AccessRequest")
            {
            }

            /// <summary>
            /// Lets AccessWithPriceRequest reuse the card and locker fields under its own message
            /// type name.
            /// </summary>
            protected AccessRequest(string caption) : base(caption)
            {
            }

            [JsonProperty(PropertyName = "CardNumber")]
            public string CardNumber { get; set; }

            [JsonProperty(PropertyName = "LockerSegmentInfo")]
            public LockerSegmentInfo LockerSegmentInfo { get; set; }
        }

        public class AccessRequestResponse : BaseResponse
        {
            public AccessRequestResponse() : this("AccessRequestResponse")
            {
            }

            /// <summary>
            /// Lets AccessWithPriceRequestResponse reuse the access fields under its own message
            /// type name.
            /// </summary>
            protected AccessRequestResponse(string caption) : base(caption)
            {
            }

            /// <summary>
            /// Maps the server's AccessGranted flag; AvailableMoney below stays null when the
            /// message carries no Credit.
            /// </summary>
            [JsonProperty(PropertyName = "AccessGranted")]
            public bool IsAuthorized { get; set; }

            [JsonProperty(PropertyName = "Message")]
            public string Texts { get; set; }

            [JsonProperty(PropertyName = "Credit")]
            public decimal? AvailableMoney { get; set; }

            [JsonProperty(PropertyName = "LockerSegmentInfo")]
            public LockerSegmentInfo LockerSegmentInfo { get; set; }
        }

        public class AccessWithPriceRequest : AccessRequest
        {
            public AccessWithPriceRequest() : base("AccessWithPriceRequest")
            {
            }

            [JsonProperty(PropertyName = "Price")]
            public decimal Price { get; set; }

            [JsonProperty(PropertyName = "SelectedTime")]
            public int SelectedTime { get; set; }
        }

        public class AccessWithPriceRequestResponse : AccessRequestResponse
        {
            public AccessWithPriceRequestResponse() : base("AccessWithPriceRequestResponse")
            {
            }

            [JsonProperty(PropertyName = "Price")]
            public decimal Price { get; set; }
        }

        /// <summary>
        /// Price and ProductId are nullable, so a missing Price or ProductNumber field leaves them
        /// null.
        /// </summary>
        public class ActionStartedNotification : BaseNotification
        {
            public ActionStartedNotification() : base("ActionStartedNotification")
            {
            }

            [JsonProperty(PropertyName = "CardNumber")]
            public string CardNumber { get; set; }

            [JsonProperty(PropertyName = "Price")]
            public decimal? Price { get; set; }

            [JsonProperty(PropertyName = "ProductNumber")]
            public int? ProductId { get; set; }
        }

        /// <summary>
        /// ProductId travels as the JSON field Product.
        /// </summary>
        public class SaleRequest : BaseServerRequest
        {
            public SaleRequest() : base("SaleRequest")
            {
            }

            [JsonProperty(PropertyName = "CardNumber")]
            public string CardNumber { get; set; }

            [JsonProperty(PropertyName = "Product")]
            public int ProductId { get; set; }
        }

        public class SaleRequestResponse : BaseResponse
        {
            public SaleRequestResponse() : base("SaleRequestResponse")
            {
            }

            /// <summary>
            /// Named AccessGranted in JSON, as in AccessRequestResponse.
            /// </summary>
            [JsonProperty(PropertyName = "AccessGranted")]
            public bool ProductAllowed { get; set; }

            [JsonProperty(PropertyName = "Message")]
            public string Texts { get; set; }

            [JsonProperty(PropertyName = "Price")]
            public decimal Price { get; set; }
        }

        public class DeviceStatusChangedNotification : BaseNotification
        {
            public DeviceStatusChangedNotification() : base("DeviceStatusChangedNotification")
            {
            }

            /// <summary>
            /// Has no JsonProperty, so Json.NET uses the property name as it stands.
            /// </summary>
            public bool IsConnected { get; set; }
        }

        /// <summary>
        /// Derives from BaseNotification, unlike the other response types here, which derive from
        /// BaseResponse.
        /// </summary>
        public class PingRequestResponse : BaseNotification
        {
            public PingRequestResponse() : base("PingRequestResponse")
            {
            }

            public bool Success
            {
                get;
                set;
            }
        }
        #endregion CDI
    }
}
