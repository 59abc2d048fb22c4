/*
 * Two card-reader drivers share one ASCII line protocol style over a client connection. Info6000
 * does nothing with incoming bytes until UpdateBenefits has loaded an appliance list from the REST
 * backend. After that it cuts the receive buffer into newline-terminated "KEY:VALUE;" requests. It
 * answers initialization from the cached appliances and forwards identification and confirmation
 * to the backend, replying with OK or ERROR. LF reads card numbers either from socket frames,
 * which may carry locker bytes, or from continuous-read output on a serial link, reports each new
 * card and drives LED, buzzer and relay. On serial, every command sequence runs inside Execute,
 * which pauses reading and the card-lost timer, while lastCommand routes the reader's next reply
 * to the waiting Packet.
 */
using log4net;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Segment;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace JallaBex.Device.Manager
{
    public static class IDTronic
    {
        /// <summary>
        /// Turns a hex card number, given with no separators, into the decimal string reported to
        /// the backend. Bit reversal is only asked for by LF for 'U' reads; the socket branch of LF
        /// and every Info6000 path pass false.
        /// </summary>
        private static String ConvertCardNumber(String cardNumber, Boolean leadingZeros, Boolean reverseBits)
        {
            var data = HexConverter.ToByteArray(cardNumber, String.Empty);
            if (reverseBits)
            {
                // Each byte goes through BitExtensions.GetBitsReversed on its own, so the byte
                // order stays as parsed and only the bits inside each byte change.
                data = data.Select(b => BitExtensions.GetBitsReversed(b)).ToArray();
            }
            // leadingZeros comes from the device configuration and is handed straight through, so
            // the same hex input can give differently padded decimal strings on two devices.
            return LittleEndianConverter.ToDecimalString(data, leadingZeros);
        }
        /// <summary>
        /// Keeps the appliance list that is fetched from the backend in appliances, guarded by a
        /// lock on that list. Inbound requests are parsed in Process and then handled on background
        /// tasks, each of which writes exactly one Response to the client.
        /// </summary>
        public class Info6000 : ClientDevice, IBenefitDevice
        {
            /// <summary>
            /// Appliance data from the backend. Durations and prices become MINTIME, MAXTIME,
            /// STEPTIME, MINPRICE and STEPPRICE in the initialization reply, with prices scaled to
            /// hundredths.
            /// </summary>
            [DataContract]
            private class ApplianceResponseDto
            {
                [DataMember(Name = "id")]
                public Int32 Id { get; set; }
                [DataMember(Name = "name")]
                public String Name { get; set; }
                [DataMember(Name = "baseDuration")]
                public Int32 BaseDuration { get; set; }
                [DataMember(Name = "basePrice")]
                public Decimal BasePrice { get; set; }
                [DataMember(Name = "intervalCount")]
                public Int32 IntervalCount { get; set; }
                [DataMember(Name = "intervalDuration")]
                public Int32 IntervalDuration { get; set; }
                [DataMember(Name = "intervalPrice")]
                public Decimal IntervalPrice { get; set; }
                [DataMember(Name = "purchasingType")]
                public SalePurchasingType SalePurchasingType { get; set; }
            }
            /// <summary>
            /// Identification event sent to the backend. The inherited card fields are filled in
            /// ProcessIdentificationRequest, and Url overrides the endpoint path the base event
            /// type exposes.
            /// </summary>
            [DataContract]
            private class CardIdentificationRequestDto : CardIdentificationEventDto
            {
                [DataMember(Name = "applianceId")]
                public Int32 ApplianceId { get; set; }
                public override string Url => "/rest-api/device/idtronic/info/identification";
            }
            /// <summary>
            /// Backend answer to an identification. Only IsAuthorized decides the reply status; the
            /// other fields are copied into the OK reply.
            /// </summary>
            [DataContract]
            private class CardIdentificationResponseDto
            {
                [DataMember(Name = "availableCash")]
                public Nullable<Decimal> AvailableMoney { get; set; }
                [DataMember(Name = "customerName")]
                public String CustomerName { get; set; }
                [DataMember(Name = "isAuthorized")]
                public Boolean IsAuthorized { get; set; }
                /// <summary>
                /// The nullable private field keeps track of whether "showPrice" was present in the
                /// JSON. When it is absent it stays null and ShowPrice reports true, so the price
                /// is shown by default.
                /// </summary>
                [DataMember(Name = "showPrice")]
                private Boolean? showPrice = null;
                public Boolean ShowPrice { get { return showPrice ?? true; } set { showPrice = value; } }
                [DataMember(Name = "text")]
                public String Text { get; set; }
            }
            /// <summary>
            /// Selection event for a confirmed duration. Duration receives the TIME value exactly
            /// as the device sent it, with no unit conversion in this code.
            /// </summary>
            [DataContract]
            private class SelectionRequestDto : CardIdentificationEventDto
            {
                [DataMember(Name = "applianceId")]
                public Int32 ApplianceId { get; set; }
                [DataMember(Name = "duration")]
                public Int32 Duration { get; set; }
                [DataMember(Name = "durationInMinutes")]
                public Int32 DurationInMinutes { get; set; }
                public override string Url { get { return "/rest-api/device/idtronic/info/selection"; } }
            }
            [DataContract]
            private class SelectionResponseDto
            {
                [DataMember(Name = "isAuthorized")]
                public Boolean IsAuthorized { get; set; }
                [DataMember(Name = "text")]
                public String Text { get; set; }
            }
            /// <summary>
            /// A parsed inbound request. Its parameter pairs are stored in the Parameters
            /// collection of BaseParameterType, and CMD is held apart in Command. Requests are only
            /// parsed here, never turned back into bytes, so ToByteArray refuses.
            /// </summary>
            private sealed class Request : BaseParameterType
            {
                private Request(string command)
                {
                    this.Command = command;
                }
                /// <summary>
                /// Typed lookup delegated to the base class. How a value is converted, and what
                /// happens when a key is missing, is decided there.
                /// </summary>
                public T GetParameter<T>(string key)
                {
                    return base.GetParameter<T>(key);
                }
                /// <summary>
                /// Example: "CMD:1; SOLARIUMID:2; ID:0A1B2C3D;" loses its spaces, is split at ';'
                /// with empty entries dropped, and then each item is split at ':'. This gives
                /// Command "1" and the parameters SOLARIUMID=2 and ID=0A1B2C3D.
                /// </summary>
                public static Request Parse(string message)
                {
                    // All spaces are removed, including those inside values. The "AFTER TIME" key
                    // can therefore only appear in outbound replies and never as an inbound key.
                    message = message.Replace(" ", string.Empty);
                    // Every item must hold exactly one ':', or parsing throws. A repeated key
                    // makes ToDictionary throw as well, and either exception ends the current
                    // Process loop.
                    var parameters = StringExtensions.Split(message, ";", StringSplitOptions.RemoveEmptyEntries)
                        .Select(parameter => parameter.Split(':'))
                        .Assert(pair => pair.Length == 2, () => new Exception("Invalid message format!"))
                        .ToDictionary(pair => pair[0], pair => pair[1]);
                    var commandName = default(string);
                    // CMD is required and is removed from the dictionary, so it is not copied into
                    // the parameters a second time.
                    if (!parameters.Remove(IDTronic.Info6000.PARAMETER_COMMAND, out commandName))
                    {
                        throw new Exception("Invalid message format!");
                    }
                    var result = new Request(commandName);
                    parameters.ForEach((key, value) => result.Parameters.Add(key, value));
                    return result;
                }
                /// <summary>
                /// Throws NotSupportedException because requests are never serialized.
                /// </summary>
                protected override byte[] ToByteArray(object value)
                {
                    throw new NotSupportedException();
                }
                public String Command { get; }
            }
            /// <summary>
            /// An outbound reply. It uses an ordered list instead of a dictionary because the
            /// initialization reply repeats the same keys once per appliance slot.
            /// </summary>
            private sealed class Response
            {
                private readonly List<KeyValuePair<string, object>> Parameters;
                public Response(string command)
                {
                    this.Command = command;
                    this.Parameters = new List<KeyValuePair<string, object>>();
                }
                public void AddParameter(string key, object value)
                {
                    this.Parameters.Add(new KeyValuePair<string, object>(key, value));
                }
                /// <summary>
                /// An ERROR status throws away everything added so far, so any error reply is just
                /// "CMD:&lt;cmd&gt;;STATUS:&lt;status&gt;;". An OK status is simply appended at the
                /// current position.
                /// </summary>
                public void SetStatus(string status)
                {
                    if (status == IDTronic.Info6000.STATUS_ERROR)
                    {
                        this.Parameters.Clear();
                    }
                    this.AddParameter(IDTronic.Info6000.PARAMETER_STATUS, status);
                }
                /// <summary>
                /// Example: a Response for "2" with SetStatus("OK") renders as "CMD:2;STATUS:OK;".
                /// Values are formatted by AppendFormat, so decimals and ints appear in their
                /// default string form.
                /// </summary>
                public override string ToString()
                {
                    var result = new StringBuilder();
                    result.AppendFormat("{0}:{1};", IDTronic.Info6000.PARAMETER_COMMAND, this.Command);
                    this.Parameters.ForEach(parameter => result.AppendFormat("{0}:{1};", parameter.Key, parameter.Value));
                    return result.ToString();
                }
                public String Command { get; }
            }
            /// <summary>
            /// Inbound requests end at "\n". Outbound replies get "\0\r\n" appended in Send
            /// instead.
            /// </summary>
            private const string FRAME_END = "\n";
            /// <summary>
            /// Name given to the padding appliance slots created by CreateEmptyAppliance.
            /// </summary>
            private const string NULL_VALUE = "null";
            /// <summary>
            /// Command codes compared as strings against the CMD value of each request and echoed
            /// back in the reply.
            /// </summary>
            private const string COMMAND_INITIALIZATION = "0";
            private const string COMMAND_IDENTIFICATION = "1";
            private const string COMMAND_CONFIRMATION = "2";
            private const string PARAMETER_COMMAND = "CMD";
            private const string PARAMETER_ID = "ID";
            private const string PARAMETER_SOLARIUMID = "SOLARIUMID";
            private const string PARAMETER_NAME = "NAME";
            private const string PARAMETER_MINTIME = "MINTIME";
            private const string PARAMETER_MAXTIME = "MAXTIME";
            private const string PARAMETER_STEPTIME = "STEPTIME";
            private const string PARAMETER_MINPRICE = "MINPRICE";
            private const string PARAMETER_STEPPRICE = "STEPPRICE";
            private const string PARAMETER_PRETIME = "PRETIME";
            /// <summary>
            /// This key contains a space and is only ever written, never parsed.
            /// </summary>
            private const string PARAMETER_AFTER_TIME = "AFTER TIME";
            private const string PARAMETER_SHOPPINGCART = "SHOPPINGCART";
            private const string PARAMETER_CREDIT = "CREDIT";
            private const string PARAMETER_SHOWPRICE = "SHOWPRICE";
            private const string PARAMETER_TIME = "TIME";
            private const string PARAMETER_STATUS = "STATUS";
            private const string STATUS_OK = "OK";
            private const string STATUS_ERROR = "ERROR";
            /// <summary>
            /// ASCII is used both to decode request frames and to encode replies.
            /// </summary>
            static readonly Encoding encoding = Encoding.ASCII;
            private readonly Boolean leadingZeros;
            /// <summary>
            /// Shared between Process, initialization and UpdateBenefits, and always accessed under
            /// a lock on itself. The list order defines the slots: slot i in the initialization
            /// reply is appliances[i - 1].
            /// </summary>
            private readonly List<ApplianceResponseDto> appliances = new List<ApplianceResponseDto>();
            /// <summary>
            /// Sent to the device as whole seconds in PRETIME and AFTER TIME. The cast to Int32
            /// drops fractional seconds, so 2.9 s is sent as 2.
            /// </summary>
            private readonly TimeSpan preActiveTime;
            private readonly TimeSpan postActiveTime;
            /// <summary>
            /// requestTimeout and the client are passed to ClientDevice. Only the timing values and
            /// the padding flag are kept in this class.
            /// </summary>
            public Info6000(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, Int64 id, String name, TimeSpan preActiveTime, TimeSpan postActiveTime, Int32 requestTimeout, Boolean leadingZeros) : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
            {
                this.leadingZeros = leadingZeros;
                this.preActiveTime = preActiveTime;
                this.postActiveTime = postActiveTime;
            }
            /// <summary>
            /// Loads the appliance list once the connection starts. Until that list is non-empty,
            /// Process leaves received bytes in the buffer.
            /// </summary>
            protected override void Start(Boolean reconnect)
            {
                this.UpdateBenefits(default(Command));
            }
            /// <summary>
            /// Drops any partial frame so bytes from the lost connection are not joined to data
            /// from the next one.
            /// </summary>
            protected override void OnConnectionLost()
            {
                this.buffer.Clear();
            }
            protected override void Process()
            {
                // While no appliances are cached, the method returns before touching the buffer,
                // so requests queue up and are handled after UpdateBenefits fills the list.
                lock (this.appliances)
                {
                    if (this.appliances.Count == 0)
                    {
                        return;
                    }
                }
                var index = default(Int32);
                var currentMessage = default(String);
                try
                {
                    index = -1;
                    // Takes every complete frame currently in the buffer. currentMessage receives
                    // the decoded text of the frame that IndexOf found.
                    while ((index = buffer.IndexOf(IDTronic.Info6000.FRAME_END, IDTronic.Info6000.encoding, out currentMessage, false)) != -1)
                    {
                        // Example: with "\n" at index 10, count is 11. If buffer[11] is a NUL
                        // byte, count becomes 12, so a "\n\0" terminator is consumed completely.
                        var count = index + IDTronic.Info6000.FRAME_END.Length;
                        if (count < buffer.Count && buffer[count] == 0)
                        {
                            count++;
                        }
                        if (logger.IsVerboseEnabled())
                        {
                            // Logs the raw bytes of the frame before they are removed.
                            logger.Verbose("<< " + this.buffer.GetRange(0, count).ToHexString(string.Empty, " "));
                        }
                        // The frame is removed before it is validated, so a malformed frame is
                        // discarded instead of being retried. The exception then ends the loop,
                        // and later frames wait for the next Process call.
                        buffer.RemoveRange(0, count);
                        if (!currentMessage.StartsWith(IDTronic.Info6000.PARAMETER_COMMAND))
                        {
                            throw new Exception("Invalid message format!");
                        }
                        // request is declared inside the loop body, so each background task
                        // captures its own request.
                        var request = IDTronic.Info6000.Request.Parse(currentMessage);
                        // Handling runs on a background task so that backend calls do not hold up
                        // buffer processing. Replies to several requests can therefore leave in a
                        // different order than the requests came in.
                        TaskUtils.ProcessAsync(() => ProcessRequest(request));
                    }
                }
                catch (Exception exception)
                {
                    HandleException("Error while processing request!", exception);
                }
            }
            /// <summary>
            /// Dispatches on the command code. Any exception, whether from an unknown command, a
            /// failed parameter conversion or an unsupported purchasing type, ends up as an error
            /// reply carrying the same CMD value.
            /// </summary>
            private void ProcessRequest(Request request)
            {
                try
                {
                    switch (request.Command)
                    {
                        case IDTronic.Info6000.COMMAND_INITIALIZATION:
                            this.ProcessInitializationRequest();
                            break;
                        case IDTronic.Info6000.COMMAND_IDENTIFICATION:
                            this.ProcessIdentificationRequest(request);
                            break;
                        case IDTronic.Info6000.COMMAND_CONFIRMATION:
                            this.ProcessConfirmationRequest(request);
                            break;
                        default:
                            // Unknown codes are echoed back with STATUS:ERROR by the catch block
                            // below.
                            throw new Exception("Unsupported command: '" + request.Command + "'");
                    }
                }
                catch (Exception exception)
                {
                    logger.Error("Error while processing request!", exception);
                    var response = new Response(request.Command);
                    response.SetStatus(IDTronic.Info6000.STATUS_ERROR);
                    this.Send(response);
                }
            }
            /// <summary>
            /// Lists at least two slots. Example: with one appliance having BaseDuration 5,
            /// IntervalCount 10, IntervalDuration 1, BasePrice 2.50 and IntervalPrice 0.40, slot 1
            /// gives MINTIME 5, MAXTIME 15, STEPTIME 1, MINPRICE 250 and STEPPRICE 40. Slot 2 is
            /// padding with Id 2, name "null" and zeros.
            /// </summary>
            private void ProcessInitializationRequest()
            {
                var response = new Response(IDTronic.Info6000.COMMAND_INITIALIZATION);
                lock (this.appliances)
                {
                    // With an empty list the reply is "CMD:0;STATUS:ERROR;". The success path adds
                    // no STATUS parameter.
                    if (this.appliances.Count == 0)
                    {
                        response.SetStatus(STATUS_ERROR);
                    }
                    else
                    {
                        // Raises the slot count to two when fewer appliances exist. With three or
                        // more appliances, exactly that many slots are sent.
                        var maxId = this.appliances.Count;
                        if (maxId < 2)
                        {
                            maxId = 2;
                        }
                        for (int i = 1; i <= maxId; i++)
                        {
                            // Real slots report the appliance's own Id in SOLARIUMID. Only padding
                            // slots use the slot number i as their Id.
                            var appliance = (i <= this.appliances.Count ? this.appliances[i - 1] : CreateEmptyAppliance(i));
                            response.AddParameter(IDTronic.Info6000.PARAMETER_SOLARIUMID, appliance.Id);
                            response.AddParameter(IDTronic.Info6000.PARAMETER_NAME, appliance.Name);
                            response.AddParameter(IDTronic.Info6000.PARAMETER_MINTIME, appliance.BaseDuration);
                            // Longest selectable time is the base duration plus every interval: 5
                            // + 10 × 1 = 15 in the example above.
                            response.AddParameter(IDTronic.Info6000.PARAMETER_MAXTIME, appliance.BaseDuration + appliance.IntervalCount * appliance.IntervalDuration);
                            response.AddParameter(IDTronic.Info6000.PARAMETER_STEPTIME, appliance.IntervalDuration);
                            // Prices are sent in hundredths, and the cast to Int32 truncates, so
                            // 2.505 becomes 250.
                            response.AddParameter(IDTronic.Info6000.PARAMETER_MINPRICE, (Int32)(appliance.BasePrice * 100m));
                            response.AddParameter(IDTronic.Info6000.PARAMETER_STEPPRICE, (Int32)(appliance.IntervalPrice * 100m));
                            response.AddParameter(IDTronic.Info6000.PARAMETER_PRETIME, (Int32)this.preActiveTime.TotalSeconds);
                            response.AddParameter(IDTronic.Info6000.PARAMETER_AFTER_TIME, (Int32)this.postActiveTime.TotalSeconds);
                            // Shopping and ShoppingAndSelection map to SHOPPINGCART 1 and
                            // Selection maps to 0. Any other value throws, which turns the whole
                            // reply into STATUS:ERROR.
                            switch (appliance.SalePurchasingType)
                            {
                                case SalePurchasingType.Shopping:
                                case SalePurchasingType.ShoppingAndSelection:
                                    response.AddParameter(IDTronic.Info6000.PARAMETER_SHOPPINGCART, 1);
                                    break;
                                case SalePurchasingType.Selection:
                                    response.AddParameter(IDTronic.Info6000.PARAMETER_SHOPPINGCART, 0);
                                    break;
                                default:
                                    throw new InvalidOperationException("Unsupported purchasing type!");
                            }
                        }
                    }
                }
                this.Send(response);
            }
            /// <summary>
            /// Reads SOLARIUMID and ID, converts the card number without bit reversal and blocks on
            /// the backend call. The callbacks change the captured authorized flag and the reply
            /// before Wait returns.
            /// </summary>
            private void ProcessIdentificationRequest(Request request)
            {
                var applianceId = request.GetParameter<Int32>(IDTronic.Info6000.PARAMETER_SOLARIUMID);
                var cardNumber = IDTronic.ConvertCardNumber(request.GetParameter<String>(IDTronic.Info6000.PARAMETER_ID), this.leadingZeros, false);
                logger.DebugFormat("Requested identification for card '{0}'", cardNumber);
                var result = new Response(IDTronic.Info6000.COMMAND_IDENTIFICATION);
                // Stays false unless the success callback reports authorization, so a backend
                // error or a missing callback leads to an ERROR reply.
                var authorized = false;
                SendEventAsync(
                    new CardIdentificationRequestDto
                    {
                        ApplianceId = applianceId,
                        CardInformation = cardNumber,
                        CardType = CardType.Number
                    },
                    (CardIdentificationResponseDto response) =>
                    {
                        authorized = response.IsAuthorized;
                        if (authorized)
                        {
                            result.SetStatus(IDTronic.Info6000.STATUS_OK);
                            // An empty customer name is replaced by a single space, so the NAME
                            // value is never empty.
                            result.AddParameter(IDTronic.Info6000.PARAMETER_NAME, String.IsNullOrEmpty(response.CustomerName) ? " " : response.CustomerName);
                            // Credit is sent in hundredths, and a null balance is sent as 0.
                            // Example: 12.345 becomes 1234 because the cast truncates.
                            result.AddParameter(IDTronic.Info6000.PARAMETER_CREDIT, response.AvailableMoney == null ? 0 : (Int32)(response.AvailableMoney.Value * 100m));
                            result.AddParameter(IDTronic.Info6000.PARAMETER_SOLARIUMID, applianceId);
                            result.AddParameter(IDTronic.Info6000.PARAMETER_SHOWPRICE, response.ShowPrice ? 1 : 0);
                        }
                    },
                    (BaseRestClient<List<ErrorResponse>>.ErrorCallback)((errors) => 
                    {
                        errors.ForEach(e => logger.Error(e.Message));
                        // Each backend error message is logged before the flag is cleared.
                        authorized = false;
                    })).Wait();
                // On failure SetStatus(ERROR) also removes any fields the success callback may
                // have added, leaving "CMD:1;STATUS:ERROR;".
                if (!authorized)
                {
                    result.SetStatus(IDTronic.Info6000.STATUS_ERROR);
                }
                this.Send(result);
            }
            /// <summary>
            /// Confirms a chosen duration for the card on a given appliance. It follows the same
            /// blocking pattern as identification, but the OK reply carries no data besides STATUS.
            /// </summary>
            private void ProcessConfirmationRequest(IDTronic.Info6000.Request request)
            {
                var applianceId = request.GetParameter<Int32>(IDTronic.Info6000.PARAMETER_SOLARIUMID);
                var cardNumber = IDTronic.ConvertCardNumber(request.GetParameter<String>(IDTronic.Info6000.PARAMETER_ID), this.leadingZeros, false);
                // TIME is passed on unchanged as Duration. A value that GetParameter cannot
                // convert throws, and ProcessRequest turns that into an ERROR reply.
                var duration = request.GetParameter<Int32>(IDTronic.Info6000.PARAMETER_TIME);
                logger.DebugFormat("Selected duration '{0}' for card '{1}'", duration, cardNumber);
                var result = new Response(IDTronic.Info6000.COMMAND_CONFIRMATION);
                var authorized = false;
                SendEventAsync(
                    new SelectionRequestDto
                    {
                        ApplianceId = applianceId,
                        CardInformation = cardNumber,
                        CardType = CardType.Number,
                        Duration = duration
                    },
                    (SelectionResponseDto response) =>
                    {
                        authorized = response.IsAuthorized;
                        if (authorized)
                        {
                            result.SetStatus(IDTronic.Info6000.STATUS_OK);
                        }
                    },
                    (BaseRestClient<List<ErrorResponse>>.ErrorCallback)((errors) =>
                    {
                        errors.ForEach(e => logger.Error(e.Message));
                        authorized = false;
                    })).Wait();
                if (!authorized)
                {
                    result.SetStatus(IDTronic.Info6000.STATUS_ERROR);
                }
                this.Send(result);
            }
            /// <summary>
            /// Every reply is written as ASCII followed by NUL, CR and LF. Example:
            /// "CMD:2;STATUS:OK;" goes out as those 16 characters plus the bytes 00 0D 0A.
            /// </summary>
            private void Send(Response response)
            {
                var data = IDTronic.Info6000.encoding.GetBytes(response.ToString() + "\0\r\n");
                if (logger.IsVerboseEnabled())
                {
                    logger.Verbose(">> " + data.ToHexString(string.Empty, " "));
                }
                this.client.Write(data);
            }
            /// <summary>
            /// Padding slot that fills the initialization reply up to two entries. It uses
            /// Selection so that it maps to SHOPPINGCART 0.
            /// </summary>
            private static ApplianceResponseDto CreateEmptyAppliance(Int32 id)
            {
                return new ApplianceResponseDto
                {
                    Id = id,
                    Name = IDTronic.Info6000.NULL_VALUE,
                    BaseDuration = 0,
                    IntervalCount = 0,
                    IntervalDuration = 0,
                    BasePrice = Decimal.Zero,
                    IntervalPrice = Decimal.Zero,
                    SalePurchasingType = SalePurchasingType.Selection
                };
            }
            /// <summary>
            /// Fetches this device's appliances with a GET request that carries deviceId as a query
            /// parameter. The result is deserialized into ApplianceResponseDto items.
            /// </summary>
            private List<ApplianceResponseDto> GetAppliances()
            {
                var request = CreateRequest("/rest-api/device/idtronic/info/appliances", method: RestSharp.Method.GET);
                request.AddQueryParameter("deviceId", Id.ToString());
                return Execute<List<ApplianceResponseDto>>(request);
            }
            /// <summary>
            /// Initialization and benefit updates both just reload the appliance list.
            /// </summary>
            public Boolean Initialize(Command command)
            {
                return UpdateBenefits(command);
            }
            /// <summary>
            /// The backend call happens outside the lock, so a slow request does not block Process
            /// or initialization. The only return value is true, and any exception from the fetch
            /// propagates to the caller.
            /// </summary>
            public Boolean UpdateBenefits(Command command)
            {
                var appliances = GetAppliances();
                // The list is replaced in one locked step, so readers see either the complete old
                // list or the complete new one.
                lock (this.appliances)
                {
                    this.appliances.Clear();
                    this.appliances.AddRange(appliances);
                }
                return true;
            }
        }
        /// <summary>
        /// Card reader with two transports. Over ISocketClient, each frame carries a card number
        /// and optional locker bytes, and outputs are set with a 12-digit command. Over
        /// ISerialClient, the reader reports transponder IDs continuously and answers short letter
        /// commands, whose replies Process hands to lastCommand.
        /// </summary>
        public class LF : CardNumberDevice, ILockerInfoDevice, IPageDevice
        {
            /// <summary>
            /// Bit flags with blue = 1, green = 2 and red = 4; the mixed colours are OR-ed
            /// combinations. CreateOutputs renders the value as three binary digits, so Yellow (6)
            /// becomes "110".
            /// </summary>
            private enum Color : byte
            {
                Blue = 0x01,
                Green = 0x02,
                Cyan = Green | Blue,
                Red = 0x04,
                Violet = Red | Blue,
                Yellow = Red | Green,
                White = Red | Green | Blue
            }
            /// <summary>
            /// The card currently on the reader. LockerSegment holds the raw locker bytes, which
            /// are only parsed in the socket branch of ProcessMessage.
            /// </summary>
            private class CardIdentificationEvent
            {
                public CardIdentificationEvent(String cardNumber) : this(cardNumber, null) { }
                public CardIdentificationEvent(String cardNumber, Byte[] lockerSegment)
                {
                    this.CardNumber = cardNumber;
                    this.LockerSegment = lockerSegment;
                }
                public String CardNumber { get; }
                public Byte[] LockerSegment { get; }
            }
            /// <summary>
            /// A command with optional binary data, plus a handle the caller waits on. On serial,
            /// Process sets the handle with the reply text; on socket, Send releases it right after
            /// writing.
            /// </summary>
            private class Packet
            {
                /// <summary>
                /// Connects the writing thread with the receiving thread. The caller blocks on this
                /// handle in WaitForResult until Process or Send calls Set.
                /// </summary>
                public readonly ResultWaitHandle<string> Handle = new ResultWaitHandle<string>();
                public readonly string Command;
                public readonly byte[] Data;
                public Packet(string command)
                {
                    this.Command = command;
                    this.Data = null;
                }
                public Packet(string command, byte[] data)
                {
                    this.Command = command;
                    this.Data = data;
                }
                public string WaitForResult()
                {
                    return Handle.WaitForResult();
                }
                public string WaitForResult(int timeout)
                {
                    return Handle.WaitForResult(timeout);
                }
                /// <summary>
                /// Like WaitForResult, but the reader's "?" and "N" replies are turned into
                /// exceptions. Any other text is returned to the caller.
                /// </summary>
                public string WaitForSuccess()
                {
                    var result = WaitForResult();
                    if (result == STATUS_INVALID_COMMAND)
                    {
                        throw new Exception("Invalid command");
                    }
                    if (result == STATUS_COMMAND_FAILED)
                    {
                        throw new Exception("Command not executed");
                    }
                    return result;
                }
                public string WaitForSuccess(int timeout)
                {
                    var result = WaitForResult(timeout);
                    if (result == STATUS_INVALID_COMMAND)
                    {
                        throw new Exception("Invalid command");
                    }
                    if (result == STATUS_COMMAND_FAILED)
                    {
                        throw new Exception("Command not executed");
                    }
                    return result;
                }
            }
            static readonly Encoding encoding = Encoding.ASCII;
            /// <summary>
            /// In milliseconds, as the value of System.Timers.Timer.Interval. If the same card is
            /// not read again within this time, lastIdentification is cleared.
            /// </summary>
            private const Int32 CARD_LOST_DETECTION_INTERVAL = 1000;
            /// <summary>
            /// Frames from the reader end with CR LF in both the socket and the serial branch.
            /// </summary>
            private const String FRAME_END = "\r\n";
            private const String COMMAND_START_CONTINUOUS_READ = "C";
            private const String COMMAND_STOP_CONTINUOUS_READ = "S";
            private const String COMMAND_LED_NONE = "DN";
            private const String COMMAND_LED_GREEN = "DG";
            private const String COMMAND_LED_RED = "DR";
            private const String COMMAND_RESET = "X";
            private const String COMMAND_READ = "R";
            private const String COMMAND_WRITE = "W";
            private const String COMMAND_VERSION = "v";
            /// <summary>
            /// Bounds for output durations checked in ValidateTimeValue. Values above 999 are
            /// rejected, and values from 902 to 998 only cause a warning.
            /// </summary>
            private const UInt16 OUTPUT_OFF = 0;    // 0 ms
            private const UInt16 OUTPUT_TOGGLE = 901;    // 901 ms
            private const UInt16 OUTPUT_ON = 999;    // infinity
            /// <summary>
            /// Single-character replies from the reader. "S" also counts as the acknowledgement of
            /// a stop.
            /// </summary>
            private const String STATUS_INVALID_COMMAND = "?";
            private const String STATUS_COMMAND_FAILED = "N";
            private const String STATUS_STOPPED = "S";
            /// <summary>
            /// Serializes Execute on serial links, so only one command sequence at a time stops
            /// reading, talks to the reader and restarts it.
            /// </summary>
            private readonly object lockContinuousReading = new object();
            /// <summary>
            /// One-shot timer that clears lastIdentification once the card has not been seen for
            /// CARD_LOST_DETECTION_INTERVAL.
            /// </summary>
            private readonly System.Timers.Timer cardLostTimer;
            /// <summary>
            /// Relay time from the configuration. Before it is sent it is divided by 100, so 3000
            /// becomes 30.
            /// </summary>
            private readonly UInt32 relaisTime;
            private readonly Boolean shouldBeep;
            private readonly DeviceDataCarrierConfigurationDto transponderConfiguration;
            /// <summary>
            /// Written by the message handlers and by the timer thread, and read by ValidateCard
            /// and the locker segment readers.
            /// </summary>
            private CardIdentificationEvent lastIdentification;
            /// <summary>
            /// Set by Send just before writing. Process hands the next complete serial frame to
            /// this packet and clears the field, and any frame that arrives while it is null is
            /// treated as a card read.
            /// </summary>
            private volatile Packet lastCommand;
            /// <summary>
            /// The card-lost timer is created here but only started when an Execute call completes
            /// on a serial link.
            /// </summary>
            public LF(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, Int64 id, String name, UInt32 relaisTime, Int32 requestTimeout, Boolean shouldBeep, Boolean leadingZeros, DeviceDataCarrierConfigurationDto transponderConfiguration) : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
                this.relaisTime = relaisTime;
                this.shouldBeep = shouldBeep;
                this.transponderConfiguration = transponderConfiguration;
                cardLostTimer = CreateCardLostTimer();
            }
            /// <summary>
            /// Builds the result with the command id and card number. Inside Execute it fills in
            /// locker data or error codes, sends the event and waits for it, then signals green or
            /// red with relay time 0.
            /// </summary>
            public void ReadLockerInfo(LockerInfoCommand command)
            {
                var result = new ReadLockerInfoEventDto
                {
                    CommandId = command.Id,
                    CardNumber = command.CardNumber
                };
                Execute(() =>
                {
                    // A null configuration or missing segment list is passed as null, which makes
                    // the prepare step add the invalid-configuration error.
                    var isSuccess = PrepareReadLockerInfoEventDto(result, transponderConfiguration?.Segments);
                    SendEventAsync(result, (BaseRestClient<List<ErrorResponse>>.ErrorCallback)(errors =>
                    {
                        errors.ForEach(e => logger.Error(e.Message));
                        // A backend error turns the signal red even if the segments were read
                        // successfully.
                        isSuccess = false;
                    })).Wait();
                    // Runs after Wait, so it sees any change the error callback made to isSuccess.
                    SetOutputs(isSuccess, 0);
                });
            }
            /// <summary>
            /// Sets the validity of every segment whose configuration has WriteLockerValidity, but
            /// only on serial links. A socket link throws NotSupportedException.
            /// </summary>
            public void WriteLockerInfo(LockerInfoCommand command)
            {
                if (client is ISerialClient)
                {
                    // A null transponderConfiguration gives null here, and so does a configuration
                    // whose segment list is null. Either way the method returns early through the
                    // check below.
                    var segmentConfigurations = transponderConfiguration?.Segments
                        .Where(config => config.WriteLockerValidity)
                        .ToList();
                    // Without any writable segment the method returns without touching the reader
                    // or the LEDs. The warning is only logged when verbose logging is enabled.
                    if (segmentConfigurations == null || !segmentConfigurations.Any())
                    {
                        if (logger.IsVerboseEnabled()) logger.Warn("Locker checkin disabled!");
                        return;
                    }
                    Execute(() =>
                    {
                        try
                        {
                            // The card on the reader must match the command's card number,
                            // otherwise an exception leads to the red signal below.
                            ValidateCard(command.CardNumber);
                            foreach (var segmentConfiguration in segmentConfigurations)
                            {
                                // Value throws if a writable segment has no LockerValidity
                                // configured. That is caught below and signalled red.
                                var lockerValidity = segmentConfiguration.LockerValidity.Value;
                                switch (segmentConfiguration.Type)
                                {
                                    case DeviceDataCarrierSegmentType.LockerSegmentBurg:
                                        var burgVersion = default(string);
                                        if (!segmentConfiguration.TryGetValue("ModelVersion", out burgVersion))
                                        {
                                            throw new InvalidOperationException("Unsupported model version!");
                                        }
                                        // The segment layout comes from the carrier type, the
                                        // configured "ModelVersion" and the segment addresses.
                                        // This reader, an IPageDevice, is passed in as well.
                                        var lockerSegment = Burg.LockerSegment.Parse(transponderConfiguration.Type, new Version(burgVersion), segmentConfiguration.Addresses, this);
                                        // OffsetCheckin gives now plus the configured offset,
                                        // DayOfCheckin gives the end of the current day, and
                                        // Infinite gives no expiry (null). Any other value leaves
                                        // ValidTo as parsed.
                                        switch (lockerValidity)
                                        {
                                            case LockerValidity.OffsetCheckin:
                                                lockerSegment.ValidTo = Now.Add(segmentConfiguration.LockerValidityCheckinOffset.Value);
                                                break;
                                            case LockerValidity.DayOfCheckin:
                                                lockerSegment.ValidTo = EndOfDay;
                                                break;
                                            case LockerValidity.Infinite:
                                                lockerSegment.ValidTo = null;
                                                break;
                                        }
                                        // Segments are saved one after another. If a later segment
                                        // fails, the segments saved before it keep their new
                                        // values and the signal is red.
                                        lockerSegment.Save();
                                        break;
                                    default:
                                        throw new InvalidOperationException("Unsupported segment type!");
                                }
                            }
                            // Success turns the LED green with relay time 0, so saving locker data
                            // does not switch the relay.
                            SetOutputs(true, LF.OUTPUT_OFF);
                        }
                        catch (Exception e)
                        {
                            HandleException("Error writing locker info!", e);
                            SetOutputs(false, LF.OUTPUT_OFF);
                        }
                    });
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            /// <summary>
            /// Clears locker validity on the same segments WriteLockerInfo writes. Infinite stays
            /// without expiry, and every other validity gets ValidTo set to the current time.
            /// </summary>
            public void ResetLockerInfo(LockerInfoCommand command)
            {
                if (client is ISerialClient)
                {
                    var segmentConfigurations = transponderConfiguration?.Segments
                        .Where(config => config.WriteLockerValidity)
                        .ToList();
                    if (segmentConfigurations == null || !segmentConfigurations.Any())
                    {
                        if (logger.IsVerboseEnabled()) logger.Warn("Locker checkin disabled!");
                        return;
                    }
                    Execute(() =>
                    {
                        try
                        {
                            ValidateCard(command.CardNumber);
                            foreach (var segmentConfiguration in segmentConfigurations)
                            {
                                var lockerValidity = segmentConfiguration.LockerValidity.Value;
                                switch (segmentConfiguration.Type)
                                {
                                    case DeviceDataCarrierSegmentType.LockerSegmentBurg:
                                        var burgVersion = default(string);
                                        if (!segmentConfiguration.TryGetValue("ModelVersion", out burgVersion))
                                        {
                                            throw new InvalidOperationException("Unsupported model version!");
                                        }
                                        var lockerSegment = Burg.LockerSegment.Parse(transponderConfiguration.Type, new Version(burgVersion), segmentConfiguration.Addresses, this);
                                        // Unlike WriteLockerInfo, no offset is needed here, so a
                                        // missing LockerValidityCheckinOffset does not matter.
                                        switch (lockerValidity)
                                        {
                                            case LockerValidity.Infinite:
                                                lockerSegment.ValidTo = null;
                                                break;
                                            default:
                                                lockerSegment.ValidTo = Now;
                                                break;
                                        }
                                        lockerSegment.Save();
                                        break;
                                    default:
                                        throw new InvalidOperationException($"Unsupported segment type! ({segmentConfiguration.Type})");
                                }
                            }
                            SetOutputs(true, LF.OUTPUT_OFF);
                        }
                        catch (Exception e)
                        {
                            HandleException("Error writing locker info!", e);
                            SetOutputs(false, LF.OUTPUT_OFF);
                        }
                    });
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            /// <summary>
            /// Maps the Id of every segment that has PreventCheckoutWhenLocked to Closed or Open,
            /// or to null when reading that segment failed. The result goes to OnCardNumberDetected
            /// together with the card number.
            /// </summary>
            private Dictionary<Int64, LockerState?> GetLockerStates()
            {
                var result = new Dictionary<Int64, LockerState?>();
                // A missing configuration gives an empty map, so no locker state takes part in the
                // check.
                var segmentConfigurations = transponderConfiguration?.Segments
                    .Where(config => config.PreventCheckoutWhenLocked)
                    .ToList();
                if (segmentConfigurations != null && segmentConfigurations.Any())
                {
                    foreach (var segmentConfiguration in segmentConfigurations)
                    {
                        try
                        {
                            switch (segmentConfiguration.Type)
                            {
                                case DeviceDataCarrierSegmentType.LockerSegmentBurg:
                                    Burg.LockerSegment lockerSegment;
                                    // On socket links the state comes from the bytes that arrived
                                    // with the card frame, read with a fixed carrier type and
                                    // version 1.1. On serial links the configured layout is parsed
                                    // instead.
                                    if (client is ISocketClient)
                                    {
                                        lockerSegment = new Burg.LockerSegment(
                                            DeviceDataCarrierType.Hitag1S,
                                            new Version("1.1"),
                                            lastIdentification.LockerSegment);
                                    }
                                    else
                                    {
                                        var burgVersion = default(string);
                                        if (!segmentConfiguration.TryGetValue("ModelVersion", out burgVersion))
                                        {
                                            throw new InvalidOperationException("Unsupported model version!");
                                        }
                                        lockerSegment = Burg.LockerSegment.Parse(
                                            transponderConfiguration.Type,
                                            new Version(burgVersion),
                                            segmentConfiguration.Addresses,
                                            this);
                                    }
                                    // Add throws on a repeated segment Id. That exception is
                                    // raised inside the try and sends the segment to the catch
                                    // path.
                                    result.Add(
                                        segmentConfiguration.Id, 
                                        lockerSegment.IsLocked ? LockerState.Closed : LockerState.Open);
                                    break;
                                default:
                                    throw new InvalidOperationException("Unsupported segment type!");
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed segment is logged and recorded as null, and the remaining
                            // segments are still read.
                            HandleException($"Error reading locker segment (id={segmentConfiguration.Id})", e);
                            result.Add(segmentConfiguration.Id, null);
                        }
                    }
                }
                return result;
            }
            /// <summary>
            /// Returns true only if at least one locked locker was found. Otherwise it adds an
            /// error code to result and returns false. Card validation errors keep their own code,
            /// and unexpected exceptions become the unknown-error code.
            /// </summary>
            private bool PrepareReadLockerInfoEventDto(ReadLockerInfoEventDto result, List<DeviceDataCarrierSegmentDto> segmentConfigurations)
            {
                try
                {
                    // A missing or different card on the reader adds the invalid-card-number code
                    // and ends the method before any segment is read.
                    ValidateCard(result.CardNumber);
                }
                catch (JallaBex.API.ErrorResponseException error)
                {
                    result.AddError(error.Code);
                    return false;
                }
                // Without segment configurations there is nothing to read, so the configuration
                // error is reported.
                if (segmentConfigurations == null)
                {
                    result.AddError("errormessage.device.invalid.configuration");
                    return false;
                }
                try
                {
                    var lockerSegments = new List<LockerInfoSegmentDto>();
                    foreach (var segmentConfiguration in segmentConfigurations)
                    {
                        switch (segmentConfiguration.Type)
                        {
                            case DeviceDataCarrierSegmentType.LockerSegmentBurg:
                                Burg.LockerSegment lockerSegment;
                                // Socket links read from the bytes that arrived with the card
                                // frame. Serial links parse the segment through this reader.
                                if (client is ISocketClient)
                                {
                                    lockerSegment = new Burg.LockerSegment(
                                        DeviceDataCarrierType.Hitag1S,
                                        new Version("1.1"),
                                        lastIdentification.LockerSegment);
                                }
                                else
                                {
                                    var burgVersion = default(string);
                                    if (!segmentConfiguration.TryGetValue("ModelVersion", out burgVersion))
                                    {
                                        throw new JallaBex.API.ErrorResponseException("Missing model version!", "errormessage.device.invalid.configuration");
                                    }
                                    lockerSegment = Burg.LockerSegment.Parse(
                                        transponderConfiguration.Type,
                                        new Version(burgVersion),
                                        segmentConfiguration.Addresses,
                                        this);
                                }
                                // Only segments reported as locked are checked for individual
                                // lockers.
                                if (lockerSegment.IsLocked)
                                {
                                    // Each segment is checked for six locker positions, 0 to 5.
                                    // Every locked position adds one entry with its number, the
                                    // segment name and the segment's expiry.
                                    for (byte i = 0; i < 0x06; i++)
                                    {
                                        if (lockerSegment.GetIsLocked(i))
                                        {
                                            var number = lockerSegment.GetLockerNumber(i);
                                            lockerSegments.Add(new LockerInfoSegmentDto
                                            {
                                                Name = segmentConfiguration.Name,
                                                LockerNumber = number,
                                                LockerState = LockerState.Closed,
                                                LockerValidity = segmentConfiguration.LockerValidity,
                                                ExpirationDate = lockerSegment.ValidTo
                                            });
                                            // Only the first locker with a battery warning, across
                                            // all segments, is reported. Later warnings are
                                            // ignored once the field is set.
                                            if (result.BatteryWarningForLockerNumber == null && lockerSegment.GetBatteryWarning(i))
                                            {
                                                result.BatteryWarningForLockerNumber = number;
                                            }
                                        }
                                    }
                                }
                                break;
                            default:
                                throw new JallaBex.API.ErrorResponseException("Unsupported segment type!", "errormessage.device.invalid.configuration");
                        }
                    }
                    // Segments that are all open still count as failure: the card has no locker in
                    // use.
                    if (!lockerSegments.Any())
                    {
                        result.AddError("errormessage.device.locker.not.used");
                        return false;
                    }
                    result.LockerSegments = lockerSegments;
                    return true;
                }
                catch (JallaBex.API.ErrorResponseException error)
                {
                    HandleException($"Error reading locker segment!", error);
                    result.AddError(error.Code);
                    return false;
                }
                catch (Exception error)
                {
                    HandleException($"Error reading locker segment!", error);
                    result.AddError("errormessage.device.unknown.error");
                    return false;
                }
            }
            /// <summary>
            /// Sends "R" followed by the address as hex and waits for a success reply. The first
            /// character of the reply names the transponder type, and the rest is hex page data
            /// returned as bytes.
            /// </summary>
            public Byte[] ReadPage(Byte address)
            {
                var result = Send(CreateReadCommand(address)).WaitForSuccess(client.ReadTimeout);
                // Only the three listed type letters are accepted for page reads; any other type
                // throws.
                switch (result[0])
                {
                    case 'H': // HID NXP, 32 bits, 3 pages
                    case 'T': // HITAG I, 32 bits, 3 pages
                    case 'h': // Hitag 1, 48 bits, 5 pages
                        return HexConverter.ToByteArray(result.Substring(1), String.Empty);
                    default:
                        throw new Exception("Unsupported transponder type!");
                }
            }
            /// <summary>
            /// Sends "W" followed by the address and data as hex. The reply must start with "W", so
            /// "?", "N" or a timeout ends in an exception that names the address, for example 0x0A.
            /// </summary>
            public void WritePage(Byte address, Byte[] data)
            {
                // Uses WaitForResult instead of WaitForSuccess, so error replies are caught by the
                // prefix test rather than by Packet.
                if (!Send(CreateWriteCommand(address, data)).WaitForResult(client.ReadTimeout).StartsWith("W"))
                {
                    throw new Exception($"Error writing data to address 0x{address:X2}!");
                }
            }
            /// <summary>
            /// Reads the firmware version with "v" and reports it as device information.
            /// </summary>
            protected override void InitializeDeviceInformation()
            {
                // The test is for the concrete SerialClient class, not the ISerialClient interface
                // used elsewhere.
                if (client is SerialClient)
                {
                    Execute(() =>
                    {
                        var version = Send(COMMAND_VERSION).WaitForResult(client.ReadTimeout);
                        UpdateDeviceInformation($"IDTronic EVO-LF USB (Firmware {version})");
                    });
                }
            }
            /// <summary>
            /// The card-lost timer is not started here. Only the end of an Execute call starts it.
            /// </summary>
            protected override void Start(Boolean reconnect)
            {
                base.Start(reconnect);
                // Socket readers send card frames without being asked, so only serial links get
                // the reset that starts reading.
                if (client is ISerialClient)
                {
                    StartContinuousReading();
                }
            }
            /// <summary>
            /// Stops the timer first so it cannot clear lastIdentification while the base class
            /// closes the connection.
            /// </summary>
            protected override void Close(Boolean reconnect)
            {
                StopCardLostTimer();
                base.Close(reconnect);
            }
            /// <summary>
            /// Socket links handle one frame per call. Serial links loop over every complete frame
            /// and split replies to a pending command from card reads.
            /// </summary>
            protected override void Process()
            {
                var currentMessage = default(String);
                try
                {
                    currentMessage = null;
                    var index = -1;
                    // On socket links the message is either everything up to the first CR LF or,
                    // when there is none, the whole buffer.
                    if (client is ISocketClient)
                    {
                        try
                        { 
                            // index is the position of the CR LF, or -1 when no complete frame has
                            // arrived yet.
                            index = buffer.IndexOf(FRAME_END, encoding, out currentMessage, false);
                            if (index == -1)
                            {
                                // With no terminator the whole buffer is taken as one message, so
                                // a frame that has only partly arrived is handled as it stands.
                                currentMessage = encoding.GetString(buffer.ToArray());
                            }
                            if (logger.IsVerboseEnabled())
                            {
                                if (index != -1)
                                {
                                    logger.Verbose($"<< {buffer.GetRange(0, index + FRAME_END.Length).ToHexString(string.Empty, " ")}");
                                }
                                else
                                {
                                    logger.Verbose($"<< {buffer.ToHexString(string.Empty, " ")}");
                                }
                            }
                            // At least 8 characters are needed because ProcessMessage takes the
                            // first 8 hex characters as the card number.
                            if (currentMessage.Length < 8)
                            {
                                throw new Exception("Unknown message!");
                            }
                        }
                        finally
                        {
                            // The finally block consumes the frame, or the whole buffer, even when
                            // the message is rejected, so bad data is not read again.
                            if (index != -1)
                            {
                                buffer.RemoveRange(0, index + FRAME_END.Length);
                            }
                            else
                            {
                                buffer.Clear();
                            }
                        }
                        // Handled on a background task, so output commands and backend calls do
                        // not hold up the receive path.
                        TaskUtils.ProcessAsync(() => ProcessMessage(currentMessage));
                    }
                    else
                    {
                        // Each complete CR LF frame is logged, removed and then given either to
                        // the waiting command or to the card handler.
                        while ((index = buffer.IndexOf(FRAME_END, encoding, out currentMessage, false)) != -1)
                        {
                            // count covers the message plus its two-byte CR LF terminator.
                            var count = index + FRAME_END.Length;
                            var requestData = buffer.GetRange(0, count).ToArray();
                            if (logger.IsVerboseEnabled()) logger.Verbose($"<< {requestData.ToHexString(string.Empty, " ")}");
                            buffer.RemoveRange(0, count);
                            // While a command is pending, the first complete frame is treated as
                            // its reply, whatever its content.
                            if (lastCommand != null)
                            {
                                // Wakes the thread blocked in WaitForResult or WaitForSuccess with
                                // the reply text.
                                lastCommand.Handle.Set(currentMessage);
                                lastCommand = null;
                            }
                            else
                            {
                                // Copied into a loop-local variable because currentMessage is
                                // overwritten by the next iteration before the task may run.
                                var message = currentMessage;
                                TaskUtils.ProcessAsync(() => ProcessMessage(message));
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    HandleException("Error processing message!", exception);
                }
            }
            /// <summary>
            /// Socket frames look like "XXXXXXXX;block|block": eight hex characters of card number,
            /// then optional locker data after ';'. Serial frames start with a type letter followed
            /// by the hex ID.
            /// </summary>
            private void ProcessMessage(String message)
            {
                try
                {
                    if (client is ISocketClient)
                    {
                        // The socket branch never reverses bits. Only the 'U' type on serial links
                        // does.
                        var cardNumber = IDTronic.ConvertCardNumber(message.Substring(0, 8), leadingZeros, false);
                        // Without ';' the card data stays null, and the stored event has no locker
                        // bytes.
                        var index = message.IndexOf(';');
                        var cardData = default(Byte[]);
                        if (index != -1)
                        {
                            // Concatenates the '|'-separated hex blocks. A length that does not
                            // match the locker model throws, and that exception is logged by the
                            // catch below.
                            cardData = ConvertCardData(message.Substring(index + 1));
                        }
                        lastIdentification = new CardIdentificationEvent(cardNumber, cardData);
                        var lockerStates = GetLockerStates();
                        // Socket frames are reported every time they arrive; only the serial
                        // branch skips repeated reads of the same card.
                        var isAuthorized = OnCardNumberDetected(cardNumber, lockerStates);
                        // Example: a relaisTime of 3000 is sent as 30. A value of 100000 or more
                        // gives a result above 999 and is rejected by ValidateTimeValue.
                        SetOutputs(isAuthorized, (UInt16)(this.relaisTime / 100));
                    }
                    else
                    {
                        // The first character names the transponder type, and the rest is handed
                        // to ConvertCardNumber.
                        switch (message[0])
                        {
                            // This type is the only one converted with the bits of each byte
                            // reversed.
                            case 'U': // MIFARE, UID normal order
                                ProcessContinuousRead(IDTronic.ConvertCardNumber(message.Substring(1), leadingZeros, true));
                                break;
                            case 'H': // HID NXP, 32 bits
                            case 'T': // HITAG I, 32 bits
                            case 'Z': // HITAG I, 8 bits
                            case 'h': // HITAG 1, 48 bits
                                ProcessContinuousRead(IDTronic.ConvertCardNumber(message.Substring(1), leadingZeros, false));
                                break;
                            default:
                                throw new Exception("Unsupported transponder type!");
                        }
                    }
                }
                catch (Exception exception)
                {
                    HandleException("Error processing message!", exception);
                }
            }
            /// <summary>
            /// Handles a card number read in continuous mode. A new card is recorded and reported
            /// inside Execute. A repeat of the current card only extends the card-lost timer.
            /// </summary>
            private void ProcessContinuousRead(String cardNumber)
            {
                // The card counts as new when no card is stored or the number differs, so a card
                // that was removed and put back after the timer fired is reported again.
                if (lastIdentification == null || lastIdentification.CardNumber != cardNumber)
                {
                    // Recorded before Execute runs, so locker commands that arrive during handling
                    // already see this card in ValidateCard.
                    lastIdentification = new CardIdentificationEvent(cardNumber);
                    Execute(() =>
                    {
                        var lockerStates = GetLockerStates();
                        var isAuthorized = OnCardNumberDetected(cardNumber, lockerStates);
                        SetOutputs(isAuthorized, (UInt16)(this.relaisTime / 100));
                    });
                }
                else
                {
                    // Restarts the countdown only while the timer is running. Reads that arrive
                    // while Execute has it stopped do not start it.
                    ResetCardLostTimer();
                }
            }
            /// <summary>
            /// On serial links it stops the timer and continuous reading, runs the action and then
            /// restarts both, even if the action throws. On socket links it only runs the action.
            /// </summary>
            private void Execute(Action action)
            {
                if (client is ISerialClient)
                {
                    // Execute calls from different threads wait here, so their stop, command and
                    // restart sequences do not interleave.
                    lock (lockContinuousReading)
                    {
                        StopCardLostTimer();
                        StopContinuousReading();
                        try
                        {
                            action();
                        }
                        finally
                        {
                            // Restarted in finally, so a failing command does not leave the reader
                            // stopped. After every Execute the card must be read again within
                            // CARD_LOST_DETECTION_INTERVAL or it is forgotten.
                            StartContinuousReading();
                            StartCardLostTimer();
                        }
                    }
                }
                else
                {
                    action();
                }
            }
            /// <summary>
            /// Shortcut for a command that carries no data bytes.
            /// </summary>
            private Packet Send(string command)
            {
                return Send(new Packet(command));
            }
            /// <summary>
            /// Builds the wire bytes: the command letters followed by the data bytes rendered as
            /// hex text. For serial links it registers the packet as lastCommand so Process can
            /// deliver the reply.
            /// </summary>
            private Packet Send(Packet request)
            {
                // No terminator is appended to commands; the bytes consist of the command text and
                // its hex data only.
                var packet = new List<Byte>();
                packet.AddRange(encoding.GetBytes(request.Command));
                if (request.Data != null && request.Data.Length > 0)
                {
                    // Empty or null data adds nothing, so "X" goes out as a single byte.
                    packet.AddRange(encoding.GetBytes(request.Data.ToHexString()));
                }
                var requestData = packet.ToArray();
                if (logger.IsVerboseEnabled()) logger.Verbose(">> " + requestData.ToHexString(string.Empty, " "));
                try
                {
                    // Set before writing so that a reply arriving immediately after the write
                    // already finds the packet.
                    lastCommand = request;
                    client.Write(requestData);
                }
                catch
                {
                    // Cleared when the write fails, so the next incoming frame is not handed to a
                    // packet nobody waits for.
                    lastCommand = null;
                    throw;
                }
                // Socket replies are never routed to packets, so the handle is released at once
                // and waiting callers return without a reply from the device.
                if (client is ISocketClient)
                {
                    request.Handle.Set();
                }
                return request;
            }
            /// <summary>
            /// Creates the card-lost timer and wires its handler. The interval is only set in
            /// StartCardLostTimer.
            /// </summary>
            private System.Timers.Timer CreateCardLostTimer()
            {
                var result = new System.Timers.Timer();
                result.Elapsed += CardLostTimer_Elapsed;
                // Fires once per start. It is restarted by Execute, and ResetCardLostTimer only
                // extends a running countdown.
                result.AutoReset = false;
                return result;
            }
            /// <summary>
            /// Sets the interval again before starting, so every start waits the full detection
            /// interval.
            /// </summary>
            private void StartCardLostTimer()
            {
                cardLostTimer.Interval = CARD_LOST_DETECTION_INTERVAL;
                cardLostTimer.Start();
            }
            /// <summary>
            /// Stops any pending countdown, so a card cannot be forgotten while Execute is talking
            /// to the reader.
            /// </summary>
            private void StopCardLostTimer()
            {
                cardLostTimer.Stop();
                if (logger.IsVerboseEnabled()) logger.Verbose("Card lost timer stopped!");
            }
            /// <summary>
            /// Extends the countdown for a card that is still present.
            /// </summary>
            private void ResetCardLostTimer()
            {
                // Setting Interval on a running System.Timers.Timer restarts its count, and that
                // restart is what extends the card's presence.
                if (cardLostTimer.Enabled)
                {
                    cardLostTimer.Interval = CARD_LOST_DETECTION_INTERVAL;
                    if (logger.IsVerboseEnabled()) logger.Verbose("Card lost timer reset!");
                }
            }
            /// <summary>
            /// Runs on a thread-pool thread. After it fires, the next read of the same card counts
            /// as a new card, and locker commands fail validation until then.
            /// </summary>
            private void CardLostTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
            {
                if (logger.IsVerboseEnabled()) logger.Verbose("Card lost timer elapsed, resetting last card!");
                // The field is replaced, not changed in place, so readers see either the old event
                // or null.
                lastIdentification = null;
            }
            /// <summary>
            /// Builds raw locker bytes from socket frame data. Serial links get
            /// NotSupportedException.
            /// </summary>
            private Byte[] ConvertCardData(String cardData)
            {
                if (client is ISocketClient)
                {
                    // The expected size comes from a fixed carrier type and model version 1.1, the
                    // same values GetLockerStates uses for socket links.
                    var model = Burg.Model.Parse(DeviceDataCarrierType.Hitag1S, version: new Version("1.1"));
                    // Example: "0A0B|0C0D" becomes the bytes 0A 0B 0C 0D, provided HexConverter
                    // reads each block as plain hex pairs.
                    var result = cardData.Split('|').SelectMany(block => HexConverter.ToByteArray(block)).ToArray();
                    // A length that differs from the model size throws, with both the expected and
                    // the actual lengths in the message.
                    if (result.Length != model.TotalSize)
                    {
                        throw new InvalidOperationException(
                            $"Invalid length for {model.Name} model v{model.Version} (expected={model.TotalSize}, actual={result.Length})");
                    }
                    return result;
                }
                throw new NotSupportedException("Only supported for EVO-LF-Ethernet devices!");
            }
            /// <summary>
            /// Uses the reset command to bring the reader into continuous reading. The reply is
            /// compared with the stop status.
            /// </summary>
            private void StartContinuousReading()
            {
                // A reset sent while the reader is still starting answers with the startup
                // message, which looks the same as the stop status.
                if (Send(COMMAND_RESET).WaitForResult(client.ReadTimeout) == STATUS_STOPPED)
                {
                    // EVO-LF has startup message, same response as "if stopped"
                    Send(COMMAND_RESET).WaitForResult(client.ReadTimeout);
                }
            }
            /// <summary>
            /// Sends the stop command and expects "S" back. Any other reply only logs a warning,
            /// and the command sequence in Execute still runs.
            /// </summary>
            private void StopContinuousReading()
            {
                // A timeout or unexpected text is not treated as an error here.
                if (Send(COMMAND_STOP_CONTINUOUS_READ).WaitForResult(client.ReadTimeout) != STATUS_STOPPED)
                {
                    logger.Warn("Unable to stop continuous read!");
                }
            }
            /// <summary>
            /// Socket links get one combined output command with a green or red LED, an optional
            /// buzzer and a relay time. Serial links only light a LED for a fixed time and then
            /// switch it off, without buzzer or relay.
            /// </summary>
            private void SetOutputs(Boolean isAuthorized, UInt16 relaisTime)
            {
                if (client is ISocketClient)
                {
                    // The buzzer sounds for 10 units only when shouldBeep is set.
                    UInt16 buzzerTime = 0;
                    if (shouldBeep)
                    {
                        buzzerTime = 10;
                    }
                    if (isAuthorized)
                    {
                        // Example: with a beep and a relay time of 30 this gives "030" "010" "010"
                        // "005" = "030010010005".
                        var command = CreateOutputs(Color.Green, 5, buzzerTime, relaisTime);
                        Send(command).WaitForResult(client.ReadTimeout);
                    }
                    else
                    {
                        // Example: without a beep this gives "000" "000" "100" "025" =
                        // "000000100025". The relay is never switched for a refused card.
                        var command = CreateOutputs(Color.Red, 25, buzzerTime, 0);
                        Send(command).WaitForResult(client.ReadTimeout);
                    }
                }
                else
                {
                    // Blocks the calling thread. Inside Execute, continuous reading stays stopped
                    // for the whole sleep.
                    if (isAuthorized)
                    {
                        Send(COMMAND_LED_GREEN).WaitForSuccess(client.ReadTimeout);
                        // Green is held for 0.5 s and red for 2.5 s before the LED is switched
                        // off.
                        Thread.Sleep(500);
                    }
                    else
                    {
                        Send(COMMAND_LED_RED).WaitForSuccess(client.ReadTimeout);
                        Thread.Sleep(2500);
                    }
                    // WaitForSuccess turns a "?" or "N" reply into an exception, so the LED-off
                    // command only succeeds with a normal reply.
                    Send(COMMAND_LED_NONE).WaitForSuccess(client.ReadTimeout);
                }
            }
            /// <summary>
            /// Throws ErrorResponseException with the invalid-card-number code when no card is
            /// stored, or when the stored card differs from the expected number.
            /// PrepareReadLockerInfoEventDto turns that code into a result error.
            /// </summary>
            private void ValidateCard(String expectedNumber)
            {
                if (lastIdentification == null)
                {
                    throw new JallaBex.API.ErrorResponseException("No card on reader!", "errormessage.device.invalid.card.number");
                }
                if (lastIdentification.CardNumber != expectedNumber)
                {
                    throw new JallaBex.API.ErrorResponseException("Wrong card on reader!", "errormessage.device.invalid.card.number");
                }
            }
            /// <summary>
            /// Builds the 12-digit output command: relay time, buzzer time, the colour as three
            /// binary digits, and the LED time, each padded to three characters.
            /// </summary>
            private String CreateOutputs(Color ledColor, UInt16 ledTime, UInt16 buzzerTime, UInt16 relayTime)
            {
                // Only defined colours are accepted, so a value of 0, meaning no LED, or an
                // undefined mix is rejected.
                if (!Enum.IsDefined(typeof(Color), ledColor))
                {
                    throw new ArgumentException(nameof(ledColor));
                }
                ValidateTimeValue(ledTime, nameof(ledTime));
                ValidateTimeValue(buzzerTime, nameof(buzzerTime));
                ValidateTimeValue(relayTime, nameof(relayTime));
                StringBuilder result = new StringBuilder();
                // Decimal, left-padded with zeros, so 30 becomes "030".
                result.Append(Convert.ToString(relayTime, 10).PadLeft(3, '0'));
                result.Append(Convert.ToString(buzzerTime, 10).PadLeft(3, '0'));
                // Binary instead of decimal, so Green (2) becomes "010" and Red (4) becomes "100".
                result.Append(Convert.ToString((Byte)ledColor, 2).PadLeft(3, '0'));
                result.Append(Convert.ToString(ledTime, 10).PadLeft(3, '0'));
                return result.ToString();
            }
            /// <summary>
            /// The address is sent as a single byte, rendered as two hex characters after "R".
            /// </summary>
            private static Packet CreateReadCommand(Byte address)
            {
                return new Packet(COMMAND_READ, new Byte[] { address });
            }
            /// <summary>
            /// Rejects null data, then combines the address and the data with ByteExtensions.Append
            /// for the "W" command.
            /// </summary>
            private static Packet CreateWriteCommand(Byte address, Byte[] data)
            {
                if (data == null)
                {
                    throw new ArgumentNullException(nameof(data));
                }
                return new Packet(COMMAND_WRITE, ByteExtensions.Append(address, data));
            }
            /// <summary>
            /// Valid times run from 0 up to OUTPUT_TOGGLE (901), plus OUTPUT_ON (999). Example: 950
            /// passes with a warning and 1000 throws.
            /// </summary>
            private void ValidateTimeValue(UInt16 value, string paramName)
            {
                // Values above 999 would need four digits and so would break the three-character
                // fields in CreateOutputs.
                if (value > OUTPUT_ON)
                {
                    throw new ArgumentOutOfRangeException(paramName);
                }
                // Values between 901 and 999 are still sent, but only a warning is logged.
                if (value > OUTPUT_TOGGLE && value < OUTPUT_ON)
                {
                    logger.WarnFormat("Value for argument '{0}' has no effect!", paramName);
                }
            }
        }
    }
}
