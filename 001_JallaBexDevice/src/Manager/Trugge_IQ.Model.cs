/*
 * Connects a vending device that exchanges XML messages over a UDP client with REST endpoints
 * reached through SendEventAsync. Outbound, StartVending checks a card against the identification
 * endpoint and sends a STARTSALE message that carries the card ID in hex form and a tap mask.
 * Inbound, Process decodes the whole receive buffer, parses it and dispatches on the root element.
 * CHECKSALE asks the selection endpoint and is answered with GRANTSALE or DENYSALE, SUCCESSSALE
 * reports usage and gets no reply, and PING is answered with PONG. Every outgoing message goes
 * through Send, which serializes an XmlRoot-annotated class without namespace attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

using log4net;
using log4net.Util;

using Newtonsoft.Json;

using RestSharp;

using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.Manager.Resources;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;

namespace JallaBex.Device.Manager {
    public static class Trugge {
        /// <summary>
        /// IQ declares no instance fields, so each incoming message is handled on its own, and
        /// replies are built only from the request and the backend's answer.
        /// </summary>
        public class IQ : ClientDevice, IVendingDevice {
            /// <summary>
            /// Process uses this encoding to decode incoming bytes and Send uses it to encode
            /// outgoing XML. ResponseWriter also gets it, so the XML declaration names the same
            /// encoding.
            /// </summary>
            private static readonly Encoding encoding = Encoding.UTF8;

            #region Constructor
            public IQ(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, UdpClient client,
                long id, string name, int requestTimeout)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout) {
            }
            #endregion

            #region Card- and Vending Device
            /// <summary>
            /// Wait blocks until SendEventAsync completes, which gives the callbacks the chance to
            /// fill the response before it is sent. The unauthorized, error and exception paths
            /// each set AllowedTaps to "0".
            /// </summary>
            public void StartVending(String cardNumber) {
                var response = new StartSaleRequest();

                try {
                    // This conversion is inside the try. If it fails, STARTSALE goes out with no
                    // ID and with the catch block's text.
                    response.CardNumber = ToHexString(cardNumber);

                    // The backend receives cardNumber unchanged, not the hex form sent to the
                    // device.
                    var identificationRequest = new CardIdentificationRequestDto {
                        CardInformation = cardNumber,
                        CardType = CardType.Number
                    };

                    SendEventAsync<CardIdentificationResponseDto>(identificationRequest,
                            identification => {
                                if (!identification.IsAuthorized) {
                                    response.Text = identification.Text;
                                    response.AllowedTaps = "0";
                                    return;
                                }

                                var allowedTaps = identification.AllowedTaps;
                                // A null list, unlike an empty one, yields the single character
                                // "1" instead of a nine-position mask.
                                if (allowedTaps == null) {
                                    response.AllowedTaps = "1";
                                    return;
                                }

                                // When the sale is authorized but the list is empty, this is
                                // treated as an error rather than turned into "000000000".
                                if (allowedTaps.Count == 0) {
                                    throw new InvalidOperationException("Sale is allowed, but tap list is empty!");
                                }

                                response.AllowedTaps = ToAllowedTaps(allowedTaps);
                            },
                            (errors) => {
                                // The messages are logged one by one and then joined with single
                                // spaces into TEXT, so the device receives the backend's reasons.
                                var messages = errors.Select(err => err.Message);
                                messages.ForEach(message => logger.Error(message));
                                response.Text = String.Join(" ", messages);
                                response.AllowedTaps = "0";
                            }
                        )
                        .Wait();
                } catch (Exception e) {
                    // This catch takes anything thrown inside the try, including failures raised
                    // while waiting. ID keeps whatever was set before the failure.
                    logger.Error("Error starting sale!", e);
                    response.Text = Resources.Strings.ErrormessageUnknownError;
                    response.AllowedTaps = "0";
                }

                // This line is reached after both the try and the catch, so each call sends one
                // STARTSALE.
                Send(response);
            }

            /// <summary>
            /// Although named a request, this message is sent to the device. The XmlElement
            /// attributes fix the child tag names, and NAME repeats the root element name.
            /// </summary>
            [XmlRoot(ElementName = "STARTSALE")]
            public class StartSaleRequest {
                public const string NAME = "STARTSALE";

                [XmlElement("ID")]
                public String CardNumber { get; set; }

                [XmlElement("OPEN")]
                public String AllowedTaps { get; set; }

                [XmlElement("TEXT")]
                public String Text { get; set; }
            }

            [DataContract]
            private class CardIdentificationRequestDto : CardIdentificationEventDto {
                public override string Url {
                    get { return "/rest-api/device/trugge/iq/identification"; }
                }
            }

            /// <summary>
            /// The DataMember names map the JSON fields of the backend's answer. AllowedTaps can be
            /// null, and StartVending treats that differently from an empty list.
            /// </summary>
            [DataContract]
            private class CardIdentificationResponseDto {
                [DataMember(Name = "isAuthorized")]
                public bool IsAuthorized { get; set; }

                [DataMember(Name = "text")]
                public String Text { get; set; }

                [DataMember(Name = "allowedTaps")]
                public List<int> AllowedTaps { get; set; }
            }

            /// <summary>
            /// Builds a fixed nine-character mask for taps 1 to 9, with "1" where the tap number is
            /// in the list. For example, [2, 5] gives "010010000". Numbers outside 1..9 and
            /// duplicates change nothing.
            /// </summary>
            private String ToAllowedTaps(List<int> allowedTaps) {
                return String.Concat(Enumerable.Range(1, 9).Select(i => allowedTaps.Contains(i) ? "1" : "0"));
            }

            private String ToHexString(String cardNumber) {
                return BigEndianConverter.ToHexString(cardNumber, false);
            }

            #endregion

            #region Product Selection / Sale
            /// <summary>
            /// Sent for CHECKSALE. ProductId and VariantId carry the device's TAP and QTY values
            /// and go out under the JSON names drinkTap and fillingQuantity.
            /// </summary>
            [DataContract]
            private class ProductSelectionRequestDto : CardIdentificationEventDto {
                public override string Url {
                    get { return "/rest-api/device/trugge/iq/selection"; }
                }

                [DataMember(Name = "drinkTap")]
                public int ProductId { get; set; }

                [DataMember(Name = "fillingQuantity")]
                public int VariantId { get; set; }
            }

            /// <summary>
            /// IsAllowed reads the backend's isAuthorized field. SendCheckSaleResponse formats
            /// Price for GRANTSALE.
            /// </summary>
            [DataContract]
            private class ProductSelectionResponseDto {
                [DataMember(Name = "isAuthorized")]
                public bool IsAllowed { get; set; }

                [DataMember(Name = "price")]
                public decimal Price { get; set; }
            }
            #endregion

            #region Vending Support
            [XmlRoot(ElementName = "PING")]
            public class PingRequest {
                public const string NAME = "PING";
            }

            [XmlRoot(ElementName = "PONG")]
            public class PingResponse {
                public const string NAME = "PONG";
            }
            #endregion

            #region Vending Device Support

            /// <summary>
            /// Nothing happens on start or reconnect. Traffic is driven only by StartVending calls
            /// and by messages from the device.
            /// </summary>
            protected override void Start(bool reconnect) {

            }

            /// <summary>
            /// The entire receive buffer is treated as one UTF-8 XML message. The buffer is emptied
            /// before parsing, so if XDocument.Parse throws on malformed text, the same bytes are
            /// not parsed again on the next call.
            /// </summary>
            protected override void Process() {
                var request = encoding.GetString(buffer.ToArray());

                if (logger.IsVerboseEnabled()) {
                    logger.Verbose("<< " + request);
                }

                buffer.RemoveRange(0, buffer.Count);

                Process(XDocument.Parse(request));
            }

            /// <summary>
            /// Dispatch compares the root element's name case-sensitively with the literal tags,
            /// and unknown roots get no reply. The CHECKSALE and SUCCESSSALE handlers are async
            /// void, so this method returns before their backend calls finish and any reply is sent
            /// later from a callback.
            /// </summary>
            private void Process(XDocument document) {
                var requestName = document.Root.Name.ToString();
                switch (requestName) {
                    case "CHECKSALE":
                        ProcessCheckSaleRequest(document.Deserialize<CheckSaleRequest>());
                        break;
                    case "SUCCESSSALE":
                        ProcessSuccessSaleRequest(document.Deserialize<SuccessSaleRequest>());
                        break;
                    case "PING":
                        Send(new PingResponse());
                        break;
                    default:
                        // Ignore this response
                        return;
                }
            }

            [XmlRoot(ElementName = "CHECKSALE")]
            public class CheckSaleRequest {
                public const string NAME = "CHECKSALE";

                [XmlElement("ID")]
                public String CardNumber { get; set; }

                [XmlElement("TAP")]
                public int ProductId { get; set; }

                [XmlElement("QTY")]
                public int QuantityId { get; set; }
            }

            /// <summary>
            /// The card ID is converted to decimal form for the backend. The device then gets
            /// GRANTSALE when the selection is allowed, a DENYSALE without NOTE when it is refused,
            /// and a DENYSALE whose NOTE joins the error messages when the call fails.
            /// </summary>
            private async void ProcessCheckSaleRequest(CheckSaleRequest request) {
                var card = ConvertCardNumber(request.CardNumber);
                logger.DebugFormat("Requested vending for card '{0}' and product '{1}' with quantity '{2}'", card, request.ProductId, request.QuantityId);

                await SendEventAsync<ProductSelectionResponseDto>(new ProductSelectionRequestDto {
                    CardInformation = card,
                    CardType = CardType.Number,
                    ProductId = request.ProductId,
                    VariantId = request.QuantityId
                }, response => {
                    if (response.IsAllowed) {
                        SendCheckSaleResponse(request, response);
                    } else {
                        Send(new DenySaleResponse());
                    }
                }, (errors) => {
                    var messages = errors.Select(err => err.Message);
                    messages.ForEach(message => logger.Error(message));
                    Send(new DenySaleResponse {
                        Text = String.Join(" ", messages)
                    });
                });
            }

            [XmlRoot(ElementName = "DENYSALE")]
            public class DenySaleResponse {
                public const string NAME = "DENYSALE";

                [XmlElement("NOTE")]
                public String Text { get; set; }
            }

            /// <summary>
            /// ID echoes the raw value from CHECKSALE, not the decimal form sent to the backend.
            /// TAP and QTY are copied unchanged, and PRICE is a string so that its decimal format
            /// can be set.
            /// </summary>
            [XmlRoot(ElementName = "GRANTSALE")]
            public class GrantSaleResponse {
                public const string NAME = "GRANTSALE";

                [XmlElement("ID")]
                public String CardNumber { get; set; }

                [XmlElement("TAP")]
                public int ProductId { get; set; }

                [XmlElement("QTY")]
                public int QuantityId { get; set; }

                [XmlElement("PRICE")]
                public string Price { get; set; }
            }

            /// <summary>
            /// The explicit provider formats the price with a comma decimal separator and exactly
            /// two decimals, regardless of the process culture. For example, 3.5 becomes "3,50" and
            /// 12 becomes "12,00".
            /// </summary>
            private void SendCheckSaleResponse(CheckSaleRequest request, ProductSelectionResponseDto response) {
                var provider = new System.Globalization.NumberFormatInfo {
                    NumberDecimalSeparator = ","
                };

                var grantSaleResponse = new GrantSaleResponse();
                grantSaleResponse.CardNumber = request.CardNumber;
                grantSaleResponse.ProductId = request.ProductId;
                grantSaleResponse.QuantityId = request.QuantityId;
                grantSaleResponse.Price = string.Format(provider, "{0:0.00}", response.Price);
                Send(grantSaleResponse);
            }

            /// <summary>
            /// This has the same ID, TAP and QTY layout as CHECKSALE, plus price and product text.
            /// </summary>
            [XmlRoot(ElementName = "SUCCESSSALE")]
            public class SuccessSaleRequest {
                public const string NAME = "SUCCESSSALE";

                [XmlElement("ID")]
                public String CardNumber { get; set; }

                [XmlElement("TAP")]
                public int ProductId { get; set; }

                [XmlElement("QTY")]
                public int QuantityId { get; set; }

                [XmlElement("PRICE")]
                public string Price { get; set; }

                [XmlElement("PRODUCT")]
                public string ProductDescription { get; set; }
            }

            /// <summary>
            /// Reports the completed sale to the usage endpoint with the decimal card ID. No reply
            /// is sent to the device, and errors are only logged.
            /// </summary>
            private async void ProcessSuccessSaleRequest(SuccessSaleRequest request) {
                var card = ConvertCardNumber(request.CardNumber);
                logger.DebugFormat("Vending ended for card '{0}' and product '{1}' with status: 'Successfull'", card, request.ProductId);

                await SendEventAsync(new ProductUsageRequestDto {
                        CardInformation = card,
                        CardType = CardType.Number,
                        ProductId = request.ProductId,
                        VariantId = request.QuantityId
                    },
                    errors => {
                        errors.ForEach(e => logger.Error(e.Message));
                    }
                );
            }

            /// <summary>
            /// Carries the same fields and JSON names as ProductSelectionRequestDto but is posted
            /// to the usage endpoint.
            /// </summary>
            [DataContract]
            private class ProductUsageRequestDto : CardIdentificationEventDto {
                public override string Url {
                    get { return "/rest-api/device/trugge/iq/usage"; }
                }

                [DataMember(Name = "drinkTap")]
                public int ProductId { get; set; }

                [DataMember(Name = "fillingQuantity")]
                public int VariantId { get; set; }
            }

            /// <summary>
            /// StringWriter reports UTF-16 as its Encoding by default, and XmlSerializer writes
            /// that into the XML declaration. The override makes the declaration match the UTF-8
            /// bytes that Send transmits.
            /// </summary>
            private class ResponseWriter : StringWriter {
                private readonly Encoding encoding;

                public ResponseWriter(Encoding encoding) {
                    this.encoding = encoding;
                }

                public override Encoding Encoding {
                    get { return encoding; }
                }
            }

            #endregion

            /// <summary>
            /// A new serializer is built on each call for the type argument T, not for the runtime
            /// type of response. Mapping the empty prefix to the empty namespace stops the root
            /// from getting xmlns:xsi and xmlns:xsd attributes.
            /// </summary>
            private void Send<T>(T response) {
                var serializer = new XmlSerializer(typeof(T));
                var ns = new XmlSerializerNamespaces();
                ns.Add("", "");
                using (var writer = new ResponseWriter(encoding)) {
                    serializer.Serialize(writer, response, ns);
                    var xml = writer.ToString();
                    if (logger.IsVerboseEnabled()) {
                        logger.Verbose(">> " + xml);
                    }
                    client.Write(encoding.GetBytes(xml));
                }
            }

            /// <summary>
            /// Incoming IDs are converted to decimal form with the same false flag that ToHexString
            /// passes for outgoing STARTSALE IDs.
            /// </summary>
            private string ConvertCardNumber(String cardNumber) {
                return BigEndianConverter.ToDecimalString(cardNumber, false);
            }
        }
    }
}
