/*
 * Implements shared behavior for an abstract DC device driver. It starts and stops the device by
 * sending Start and Stop requests through the client for a unique device id, and it maps
 * connection-lost and connection-recovered notifications for that id to Offline and Online status.
 * It builds a device description from a plain-text GET query sent straight to the device's remote
 * location. It also turns card identification requests and action-started notifications into card
 * identification events, classifying barcodes as QR codes or numbers. A master-key command is
 * answered by reading a configuration item and sending it as an event. The nested classes define
 * the JSON messages and the parsed information reply that these methods use.
 */
using Newtonsoft.Json;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace JallaBex.Device.Manager {
    public static partial class LORRIVEX {
        public static partial class DirectConnect {
            /// <summary>
            /// Abstract; subclasses complete a concrete device on top of it. The protected
            /// overloads that take a unique device id let subclasses start, stop or listen for a
            /// device other than the one in UniqueDeviceId.
            /// </summary>
            public abstract class FL : DC {

                /// <summary>
                /// Adds no state of its own; every argument goes unchanged to the DC constructor.
                /// </summary>
                public FL(JallaBex.Device.API.IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout)
                    : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout) {
                    
                }

                #region DC Methods
                protected override void StartDevice() {
                    // The parameterless overrides all delegate to the id-taking overloads, passing
                    // this instance's UniqueDeviceId.
                    StartDevice(UniqueDeviceId);
                }

                protected void StartDevice(string uniqueDeviceId) {
                    // Blocks via WaitForSuccess until the reply comes back. StartResponse below
                    // takes success from the device's Result entry and always reports the same
                    // fixed error text.
                    client.Send(new StartRequest{
                        UniqueDeviceId = uniqueDeviceId
                    }).WaitForSuccess();
                }

                protected override void InitializeDeviceInformation() {
                    // Parts are collected in display order and joined with "; " further down:
                    // client version first, then firmware, hardware and, when present, the serial
                    // number.
                    IList<string> messages = new List<string>();
                    messages.Add(string.Format("LORRIVEX Direct.Connect {0}", client.Version));

                    // Requires the open request to be an AddFunlineDeviceRequest, or
                    // GetDeviceInformation throws InvalidOperationException. The next two lines
                    // throw if the device sent no parsable FW or HW entry.
                    GetDeviceInformationResponse info = this.GetDeviceInformation();
                    messages.Add(string.Format("Firmware {0}", info.FirmwareVersion));
                    messages.Add(string.Format("Hardware Rev. {0}", info.HardwareVersion));
                    // A null, empty or whitespace-only serial number is left out rather than
                    // printed as an empty field.
                    if (!String.IsNullOrWhiteSpace(info.SerialNumber))
                        messages.Add("Serial No. " + info.SerialNumber);

                    // Example: "Model X (LORRIVEX Direct.Connect 2.1; Firmware 1.4; Hardware Rev. 3.0;
                    // Serial No. 123)". The serial part is left out when the device reports none.
                    UpdateDeviceInformation(info.DeviceModel + " (" + String.Join("; ", messages) + ")");                    
                }

                protected override void RegisterReceiver() {
                    this.RegisterReceiver(UniqueDeviceId);
                }

                protected override void RegisterReceiver(String uniqueDeviceId) {
					// Each predicate accepts only notifications whose UniqueDeviceId equals the
					// given id; notifications carrying any other id are filtered out.
					RegisterReceiver<ConnectionLostNotification>(FL_ConnectionLost, e => e.UniqueDeviceId == uniqueDeviceId);
                    RegisterReceiver<ConnectionRecoveredNotification>(FL_ConnectionRecovered, e => e.UniqueDeviceId == uniqueDeviceId);
				}

                protected override void StopDevice() {
                    StopDevice(UniqueDeviceId);
                }

                protected void StopDevice(String uniqueDeviceId) {   
                    // Waits with WaitForResult, not the WaitForSuccess used when starting.
                    client.Send(new StopRequest {
                        UniqueDeviceId = uniqueDeviceId
                    }).WaitForResult();
                }
				#endregion

                public void ReadMasterKey(Command command) {
                    // Copies the command id into the event so the answer refers to the command
                    // that asked for the key.
                    ReadMasterKeyEventDto readMasterKeyEventDto = new ReadMasterKeyEventDto() { CommandId = command.Id };
                    // Exceptions from the lookup go to the Handle callback, which logs them; the
                    // following code treats a null item as a failed read.
                    ConfigurationItem value = Try.Of(() => GetConfiguration("Configuration.Reader.MIFARE.Site key"))
                        .Handle<Exception>((ex) => logger.Error("Error reading configuration!", ex)).Get();

                    // With an item, its Value becomes the key; without one, an error key is added
                    // instead. The event is sent in both cases.
                    if (value != null) {
                        readMasterKeyEventDto.MasterKey = value.Value;
                    } else {
                        readMasterKeyEventDto.AddError("errormessage.device.read.configuration.failed");
                    }
                    // Blocks until the send completes; each error passed to the callback is logged
                    // by its message.
                    this.SendEventAsync(readMasterKeyEventDto, (errors) => errors.ForEach(e => logger.Error(e.Message))).Wait();
                }

                /// <summary>
                /// Only logs and updates the status; the notification's contents are not read.
                /// </summary>
                private void FL_ConnectionLost(ConnectionLostNotification e) {
                    logger.Debug("Device disconnected!");
                    UpdateStatus(ConnectionStatus.Offline);
                }

                private void FL_ConnectionRecovered(ConnectionRecoveredNotification e) {
                    logger.Debug("Device connected!");
                    UpdateStatus(ConnectionStatus.Online);
                }


                /// <summary>
                /// Builds the event from a card identification request. A barcode becomes the ASCII
                /// text of ExtraInformation, typed as a QR code when CardTypeExtensions.IsQrcode
                /// accepts it against QrcodeFormat and as a number otherwise. Every other card type
                /// uses CardNumber as a number, and types other than Mifare and Legic only add a
                /// warning. Unlike the notification overload, ISO numbers are not converted here.
                /// </summary>
                protected T CreateCardIdentificationEvent<T>(CardIdentificationRequest request) where T : CardIdentificationEventDto, new() {
                    LORRIVEXCardType cardType = request.CardType;
                    T card = new T();
                    if (cardType == LORRIVEXCardType.Barcode) {
                        // Encoding.ASCII decodes bytes above 127 as '?', and a null
                        // ExtraInformation makes GetString throw ArgumentNullException.
                        card.CardInformation = Encoding.ASCII.GetString(request.ExtraInformation);
                        card.CardType = CardTypeExtensions.IsQrcode(card.CardInformation, QrcodeFormat) ? CardType.Qrcode : CardType.Number;
                    } else {
                        if (cardType != LORRIVEXCardType.Mifare && cardType != LORRIVEXCardType.Legic) {
                            this.logger.WarnFormat("Unsupported card type '{0}'", cardType);
                        }
                        card.CardInformation = request.CardNumber;
                        card.CardType = CardType.Number;
                    }                   
                    return card;
                }

                protected T CreateCardIdentificationEvent<T>(ActionStartedNotification notification) where T : CardIdentificationEventDto, new() {
                    LORRIVEXCardType cardType = notification.CardType;
                    T card = new T();
                    if (cardType == LORRIVEXCardType.Barcode) {
                        card.CardInformation = Encoding.ASCII.GetString(notification.ExtraInformation);
                        card.CardType = CardTypeExtensions.IsQrcode(card.CardInformation, QrcodeFormat) ? CardType.Qrcode : CardType.Number;
                    } else {
                        string cardNumber = notification.CardNumber;
                        // A 20-character ISO number is converted by
                        // BigEndianConverter.ToDecimalString with false as its second argument. An
                        // ISO number of any other length is kept as received, and because ISO is
                        // neither Mifare nor Legic, it also logs the unsupported-type warning.
                        if (cardType == LORRIVEXCardType.ISO && cardNumber.Length == 20) {
                            cardNumber = BigEndianConverter.ToDecimalString(cardNumber, false);
                        } else  if (cardType != LORRIVEXCardType.Mifare && cardType != LORRIVEXCardType.Legic) {
                            this.logger.WarnFormat("Unsupported card type '{0}'", cardType);
                        }
                        card.CardInformation = cardNumber;
                        card.CardType = CardType.Number;
                    }
                    return card;
                }

                /// <summary>
                /// Bypasses the JSON client: it opens a G6.Unicast to the RemoteLocation of the
                /// AddFunlineDeviceRequest, reuses the client's read and write timeouts, and sends
                /// the plain text "GET;".
                /// </summary>
                [Obsolete("Undocumented internal Pelnorex API")]
                protected GetDeviceInformationResponse GetDeviceInformation() {
                    LORRIVEX.DirectConnect.DC.AddFunlineDeviceRequest devReq = base.OpenRequest as LORRIVEX.DirectConnect.DC.AddFunlineDeviceRequest;
                    if (devReq == null) {
                        throw new InvalidOperationException("Invalid device request!");
                    }
                    
                    G6.Unicast unicast = new G6.Unicast(devReq.RemoteLocation, client.ReadTimeout, client.WriteTimeout);
                    // The reply goes through TrimStart with "#GET;" and is split on ';' with empty
                    // pieces dropped. Each piece is then split on '=' or ':', and its first two
                    // parts become key and value, so a body of "MODEL=Model_X;FW=1.4;SN:123" gives
                    // MODEL, FW and SN entries. "A=1:2" keeps only "1". A piece with no separator
                    // throws IndexOutOfRangeException, and a repeated key makes ToDictionary throw
                    // ArgumentException.
                    return new GetDeviceInformationResponse((from line in unicast.SendAndReceive("GET;").TrimStart("#GET;").Split(';')
                                                             where line.Length > 0
                                                             select line.Split(new char[] { '=', ':' })).ToDictionary<string[], String, Object>(pair => pair[0], pair => pair[1]));
                }


                /// <summary>
                /// Serialized by data contract, so MasterKey travels under the name siteKey; Url
                /// returns a fixed REST path.
                /// </summary>
                [DataContract]
                private class ReadMasterKeyEventDto : DeviceCommandEventDto {

                    [DataMember(Name = "siteKey")]
                    public String MasterKey { get; set; }


                    public override string Url {
                        get {
                            return "/rest-api/device/lorrivex/funline/masterkey";
                        }
                    }
                }

                #region Requests
                #region Device
                /// <summary>
                /// Start and Stop carry no parameters of their own; the callers above set
                /// UniqueDeviceId on them.
                /// </summary>
                [JsonContract("FL_StartRequest")]
				public class StartRequest : BaseDeviceClientRequest { }

				[JsonContract("FL_StopRequest")]
				public class StopRequest : BaseDeviceClientRequest { }


                [JsonContract("FL_ClearBookingsRequest")]
                public class ClearBookingsRequest : BaseDeviceClientRequest { }
                /// <summary>
                /// Success is read from the Result entry instead of the inherited logic, so a false
                /// Result counts as failure.
                /// </summary>
                [JsonContract("FL_ClearBookingsResponse")]
                public class ClearBookingsResponse : BaseResponse {
                    [Newtonsoft.Json.JsonIgnore]
                    public override bool Successful {
                        get { return GetParameter<Boolean>("Result"); }
                    }
                }


                /// <summary>
                /// Carries no parameters; its response further down adds nothing either.
                /// </summary>
                [JsonContract("FL_ExecuteDirectAccessControlRequest")]
                public class ExecuteDirectAccessControlRequest : BaseDeviceClientRequest { }

                #endregion


                [JsonContract("FL_GetBookingsRequest")]
                public class GetBookingsRequest : BaseDeviceClientRequest {

                    /// <summary>
                    /// Stored under maxCount as a UInt16, so the limit ranges from 0 to 65535.
                    /// </summary>
                    [Newtonsoft.Json.JsonIgnore]
                    public UInt16 Limit {
                        get { return GetParameter<UInt16>("maxCount"); }
                        set { SetParameter("maxCount", value); }
                    }
                }
                /// <summary>
                /// Abstract and generic: subclasses fix the booking entry type, and BookingEntries
                /// is bound to the JSON Parameters property through JsonParametersArrayConverter.
                /// </summary>
                [JsonContract("FL_GetBookingsResponse")]
                public abstract class GetBookingsResponse<T> : BaseResponse where T : BaseBookingEntry {

                    [JsonProperty(PropertyName = "Parameters"), JsonConverter(typeof(JsonParametersArrayConverter))]
                    public List<T> BookingEntries { get; set; }

                }
                [JsonContract("FL_BookingsAvailableNotification")]
                public class BookingsAvailableNotification : BaseDeviceNotification { }
                #endregion

                #region Requests
                #region Client
                /// <summary>
                /// Not a JSON message: it wraps the key/value dictionary built by
                /// GetDeviceInformation, so its keys are the upper-case fields of the device's GET
                /// reply.
                /// </summary>
                public class GetDeviceInformationResponse : BaseParameterType {

                    public GetDeviceInformationResponse(Dictionary<String, Object> parameters)
                        : base(parameters) {
                    }                    

                    public String DeviceModel {
                        get {
                            // Underscores become spaces, so a MODEL of "Model_X" reads as "Model
                            // X".
                            return GetParameter<string>("MODEL").Replace('_', ' ');
                        }

                    }

                    public Version FirmwareVersion {
                        get {
                            // Version.Parse throws when FW is absent or is not two to four
                            // dot-separated numbers; HardwareVersion does the same for HW.
                            return Version.Parse(GetParameter<string>("FW"));
                        }                        
                    }

                    public Version HardwareVersion {
                        get {
                            return Version.Parse(GetParameter<string>("HW"));
                        }
                    }

                    public String SerialNumber {
                        get {
                            return GetParameter<string>("SN");
                        }
                    }

                    /// <summary>
                    /// Converting a value to bytes is not supported for this reply, so any call
                    /// throws NotSupportedException.
                    /// </summary>
                    protected override byte[] ToByteArray(Object value) {
                        throw new NotSupportedException();
                    }
                }
                #endregion
                #region Server
                [JsonContract("FL_ActionStartedNotification")]
                public class ActionStartedNotification : BaseDeviceNotification {

                    /// <summary>
                    /// Each read builds a new serializer with the segment and byte-array converters
                    /// and turns the CardData array into segment objects. When GetParameter returns
                    /// null, the null-conditional yields null instead of throwing.
                    /// </summary>
                    [Newtonsoft.Json.JsonIgnore]
                    public List<BaseSegment> CardData {
                        get { 
                            JsonSerializer jss = new JsonSerializer();
                            jss.Converters.Add(new JsonSegmentConverter());
                            jss.Converters.Add(new JsonByteArrayConverter());
                            return GetParameter<Newtonsoft.Json.Linq.JArray>("CardData")?.ToObject<List<BaseSegment>>(jss); 
                        }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public String CardNumber {
                        get { return GetParameter<String>("CardNumber"); }
                        set { SetParameter("CardNumber", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public LORRIVEXCardType CardType {
                        get { return GetParameter<LORRIVEXCardType>("CardType"); }
                        set { SetParameter("CardType", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Byte[] ExtraInformation {
                        get { return GetParameter<Byte[]>("ExtraInformation"); }
                        // The setter stores the bytes as "0x"-prefixed hex text via ToHexString,
                        // while the getter asks GetParameter for a Byte[] directly.
                        set { SetParameter("ExtraInformation", value.ToHexString("0x")); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Object ReaderType {
                        get { return GetParameter<Object>("ReaderType"); }
                        set { SetParameter("ReaderType", value); }
                    }
                }
                
                /// <summary>
                /// No payload; only the message type matters.
                /// </summary>
                [JsonContract("FL_ActionCancelledNotification")]
                public class ActionCancelledNotification : BaseDeviceNotification { }
                #endregion

                [JsonContract("FL_CardIdentificationRequest")]
                public class CardIdentificationRequest : BaseDeviceServerRequest {

                    [Newtonsoft.Json.JsonIgnore]
                    public virtual List<BaseSegment> CardData {
                        get { return GetSegments("CardData"); }
                    }
                    [Newtonsoft.Json.JsonIgnore]
                    public virtual String CardNumber {
                        get { return GetParameter<String>("CardNumber"); }
                        set { SetParameter("CardNumber", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public LORRIVEXCardType CardType {
                        get { return GetParameter<LORRIVEXCardType>("CardType"); }
                        set { SetParameter("CardType", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Byte[] ExtraInformation {
                        get { return GetParameter<Byte[]>("ExtraInformation"); }
                        // As in ActionStartedNotification, the setter writes "0x"-prefixed hex
                        // text while the getter requests a Byte[].
                        set { SetParameter("ExtraInformation", value.ToHexString("0x")); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Int32 ExtraInformationValue {
                        get { return GetParameter<Int32>("ExtraInformationValue"); }
                        set { SetParameter("ExtraInformationValue", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public bool IsValidData {
                        get { return GetParameter<bool>("IsValidData"); }
                        set { SetParameter("IsValidData", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Object ReaderType {
                        get { return GetParameter<Object>("ReaderType"); }
                        set { SetParameter("ReaderType", value); }
                    }

                    /// <summary>
                    /// Uses the same segment parsing as ActionStartedNotification.CardData,
                    /// building a fresh serializer on each call and returning null when the entry
                    /// reads as null.
                    /// </summary>
                    protected List<BaseSegment> GetSegments(string key) {
                        JsonSerializer jss = new JsonSerializer();
                        jss.Converters.Add(new JsonSegmentConverter());
                        jss.Converters.Add(new JsonByteArrayConverter());
                        return GetParameter<Newtonsoft.Json.Linq.JArray>(key)?.ToObject<List<BaseSegment>>(jss);
                    }
                }

				#endregion
				

				#region Responses

				[JsonContract("FL_CardIdentificationResponse")]
                public class CardIdentificationResponse : BaseResponse {

                    [Newtonsoft.Json.JsonIgnore]
                    public virtual bool IsAuthorized {
                        get { return GetParameter<Boolean>("IsAuthorized"); }
                        set { SetParameter("IsAuthorized", value); }
                    }

                    /// <summary>
                    /// Typed Byte?, so it can hold null as well as 0 to 255.
                    /// </summary>
                    [Newtonsoft.Json.JsonIgnore]
                    public Byte? RejectionCode {
                        get { return GetParameter<Byte?>("RejectionCode"); }
                        set { SetParameter("RejectionCode", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public String Texts {
                        get { return GetParameter<String>("Texts"); }
                        set { SetParameter("Texts", value); }
                    }
                }

                [JsonContract("FL_StartResponse")]
                public class StartResponse : BaseResponse {
                    [Newtonsoft.Json.JsonIgnore]
                    public override String ResultText {
                        get { return "Error occurred while starting the device"; }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public override Boolean Successful {
                        get { return GetParameter<Boolean>("Result"); }
                    }
                }
                /// <summary>
                /// The stop and direct-access-control responses add nothing to BaseResponse.
                /// </summary>
                [JsonContract("FL_StopResponse")]
                public class StopResponse : BaseResponse { }

                [JsonContract("FL_ExecuteDirectAccessControlResponse")]
                public class ExecuteDirectAccessControlResponse : BaseResponse { }
                #endregion
                #region Connection

                /// <summary>
                /// These FL-prefixed notifications are the types RegisterReceiver subscribes to;
                /// they carry no payload, and their handlers only update the status.
                /// </summary>
                [JsonContract("FL_ConnectionLostNotification")]
                public class ConnectionLostNotification : BaseDeviceNotification { }

                [JsonContract("FL_ConnectionRecoveredNotification")]
                public class ConnectionRecoveredNotification : BaseDeviceNotification { }
                #endregion
            }
        }
    }
}
