/*
 * Drives the access-control side of a G7 reader. It turns reader notifications into identification
 * requests, decides whether to unlock or deny, and reads or writes locker validity on card
 * segments. A card notification is classified by media type, can pass through a fingerprint check,
 * and then goes upstream through ProcessIdentification. A deny resets state. An approval either
 * unlocks at once or, when locker segments were captured from the card, holds the identification
 * and display text until a locker check-in result arrives. The fields displayText, identification
 * and lockerSegments carry that state between calls, Reset clears all three, and the locker
 * commands work on the lockerSegments captured by the last card read.
 */
using log4net;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.G7;
using JallaBex.Device.Manager.Resources;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public abstract partial class G7 : Device
        {
            #region Classes

            /// <summary>
            /// Reader notification for a presented medium. Its properties are views over the
            /// message parameters, so they are marked JsonIgnore and are not serialized themselves.
            /// </summary>
            [JsonContract("App.CardIdent")]
            public class CardIdentificationEvent : BaseMessage
            {
                [Newtonsoft.Json.JsonIgnore]
                public string CardNumber
                {
                    get
                    {
                        // The "UID" parameter is the raw card number. The identification handler
                        // passes it through ConvertCardNumber before sending it upstream.
                        return GetParameter<string>("UID");
                    }
                }

                [Newtonsoft.Json.JsonIgnore]
                public string MediaType
                {
                    get
                    {
                        // The "CardType" parameter is compared against MEDIA_TYPE_BARCODE,
                        // MEDIA_TYPE_PIN and MEDIA_TYPE_WIEGAND to choose how the card is
                        // identified.
                        return GetParameter<string>("CardType");
                    }
                }

                [Newtonsoft.Json.JsonIgnore]
                public string ReaderName
                {
                    get
                    {
                        // Name of the reading device. It is passed on to StartVerifyFingerprint
                        // and Unlock so that the response goes to the same reader.
                        return GetParameter<string>("Device");
                    }
                }

                [Newtonsoft.Json.JsonIgnore]
                public List<BaseSegment> Segments
                {
                    get
                    {
                        // A fresh serializer with JsonSegmentConverter is built on each access, so
                        // every read produces a new list. Changes to that list do not flow back
                        // into the message.
                        var serializer = new Newtonsoft.Json.JsonSerializer();
                        serializer.Converters.Add(new JsonSegmentConverter());
                        // Returns null when the message has no "Segments" parameter, because of
                        // the null-conditional call. That is why callers use Segments?.OfType.
                        return GetParameter<Newtonsoft.Json.Linq.JArray>("Segments")?.ToObject<List<BaseSegment>>(serializer);
                    }
                }
            }

            /// <summary>
            /// Reader notification of an application state change. The handler only logs it.
            /// </summary>
            [JsonContract("App.AppStateChanged")]
            public class ApplicationStateChangedEvent : BaseMessage
            {
                [Newtonsoft.Json.JsonIgnore]
                public string ReaderName
                {
                    get
                    {
                        return GetParameter<string>("Device");
                    }
                }

                [Newtonsoft.Json.JsonIgnore]
                public string State
                {
                    get
                    {
                        return GetParameter<string>("AppState");
                    }
                }
            }

            /// <summary>
            /// Result of a fingerprint verification that StartVerifyFingerprint started for a held
            /// identification.
            /// </summary>
            [JsonContract("App.FingerVerifyProcessResult")]
            public class VerifyFingerprintResultEvent : BaseMessage
            {
                [Newtonsoft.Json.JsonIgnore]
                public string ReaderName
                {
                    get
                    {
                        return GetParameter<string>("Device");
                    }
                }

                [Newtonsoft.Json.JsonIgnore]
                public bool Successful
                {
                    get
                    {
                        // The "Match" parameter decides whether the held identification is sent
                        // upstream or the request is denied.
                        return GetParameter<bool>("Match");
                    }
                }
            }

            #endregion Classes

            #region BaseDevice

            public abstract partial class BaseAccess : G7, ILockerInfoDevice, IRelayDevice
            {
                #region Properties

                /// <summary>
                /// Adds the zone's base offset to UTC, so daylight saving is not applied. For
                /// example, at 14:00 local summer time in a zone whose base offset is +1h and which
                /// is 12:00 UTC, the result is 13:00. The Kind stays Utc.
                /// </summary>
                protected override DateTime Now
                {
                    get
                    {
                        return DateTime.Now.ToUniversalTime() + TimeZoneInfo.Local.BaseUtcOffset;
                    }
                }

                protected override DateTime StartOfDay
                {
                    get
                    {
                        // Same conversion as Now, applied to the local start of day. DayOfCheckin
                        // uses it as the segment's ValidFrom.
                        return DateTime.Now.StartOfDay().ToUniversalTime() + TimeZoneInfo.Local.BaseUtcOffset;
                    }
                }

                protected override DateTime EndOfDay
                {
                    get
                    {
                        // Same conversion, applied to the local end of day. DayOfCheckin uses it
                        // as ValidTo.
                        return DateTime.Now.EndOfDay().ToUniversalTime() + TimeZoneInfo.Local.BaseUtcOffset;
                    }
                }

                #endregion Properties

                #region Constructors

                /// <summary>
                /// Shared connection parameters go to the base class. The carrier configuration and
                /// the locker and fingerprint switches are kept here and never change afterward.
                /// </summary>
                public BaseAccess(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout, string address, string password, DeviceDataCarrierConfigurationDto transponderConfiguration, bool writeLockerInfo, bool verifyFingerprint, bool leadingZeros)
                    : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout, address, password, leadingZeros)
                {
                    // May be null. Every method that reads its Segments guards with ?. and then
                    // treats null as "no segment configuration".
                    this.transponderConfiguration = transponderConfiguration;
                    this.verifyFingerprint = verifyFingerprint;
                    this.writeLockerInfo = writeLockerInfo;
                }

                #endregion Constructors

                #region Methods

                /// <summary>
                /// Calls the base class first so its receivers stay registered, then maps each of
                /// the four message types to its handler in this class.
                /// </summary>
                protected override void RegisterReceiver()
                {
                    base.RegisterReceiver();

                    RegisterReceiver<ApplicationStateChangedEvent>(G7Access_ApplicationStateChanged);
                    RegisterReceiver<CardIdentificationEvent>(G7Access_CardIdentificationRequested);
                    RegisterReceiver<VerifyFingerprintResultEvent>(G7Access_FingerprintVerification);
                    RegisterReceiver<LockerCheckinResultEvent>(G7Access_LockerCheckin);
                }

                /// <summary>
                /// Virtual so that derived devices with relay support can override it. Here every
                /// call throws.
                /// </summary>
                public virtual void ReadRelayInfo(ReadRelayInfoCommand command)
                {
                    throw new NotSupportedException();
                }

                /// <summary>
                /// Builds a locker-info event for the command's card, fills it with locked segments
                /// or error codes, and sends it. It blocks until the send completes, then returns
                /// the device to idle.
                /// </summary>
                public void ReadLockerInfo(LockerInfoCommand command)
                {
                    var result = new ReadLockerInfoEventDto
                    {
                        CommandId = command.Id,
                        CardNumber = command.CardNumber
                    };

                    // Any failure here is recorded as error codes inside the event instead of
                    // being thrown, so the event is always sent.
                    PrepareReadLockerInfoEventDto(result, transponderConfiguration?.Segments);
                    SendEventAsync(result, e =>
                    {
                        // Send errors are only logged. SetIdle below runs either way.
                        e.ForEach(err => logger.Error(err.Message));
                    }).Wait();

                    // Clears the held identification, display text and locker segments and puts
                    // the reader back into the Idle state.
                    SetIdle();
                }

                /// <summary>
                /// Sets validity dates on the captured locker segments according to each
                /// configuration that has WriteLockerValidity, then starts a locker check-in with
                /// the whole segment list. The check-in result later arrives in
                /// G7Access_LockerCheckin.
                /// </summary>
                public void WriteLockerInfo(LockerInfoCommand command)
                {
                    // When locker writing is switched off, the command is ignored without a deny
                    // or a state change.
                    if (!writeLockerInfo)
                    {
                        logger.WarnIfVerbose("Locker checkin disabled!");
                        return;
                    }

                    // Null when there is no transponder configuration. That path starts a check-in
                    // with no segments at all.
                    var segmentConfigurations = transponderConfiguration?.Segments.Where(config => config.WriteLockerValidity).ToList();
                    try
                    {
                        // Rejects a command whose card number does not fit the current card. Its
                        // ErrorResponseException code is turned into the deny text below.
                        ValidateCard(command.CardNumber);
                        if (segmentConfigurations != null)
                        {
                            foreach (var config in segmentConfigurations)
                            {
                                if (config.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex)
                                {
                                    // The configured SegmentId ties this configuration to a
                                    // segment read from the card. SingleOrDefault throws when two
                                    // card segments share the id, and that exception ends in the
                                    // generic catch.
                                    var segmentId = config.GetValue<uint>("SegmentId");
                                    var segment = lockerSegments.SingleOrDefault(segment => segment.SegmentId == segmentId);
                                    if (segment == null)
                                    {
                                        throw new ErrorResponseException("Locker segment not found!", "errormessage.device.invalid.configuration");
                                    }

                                    // LockerValidity must be set. A null value throws
                                    // InvalidOperationException, which becomes the generic
                                    // write-failure deny. A value without a case leaves the
                                    // segment's dates unchanged.
                                    switch (config.LockerValidity.Value)
                                    {
                                        case LockerValidity.OffsetCheckin:
                                            segment.ValidFrom = Now;
                                            // Now is read twice, so ValidFrom and the base of
                                            // ValidTo can differ by a few ticks. With Now at 10:00
                                            // and an offset of 2h, the segment is valid from 10:00
                                            // to 12:00.
                                            segment.ValidTo = Now.Add(config.LockerValidityCheckinOffset.Value);
                                            break;

                                        case LockerValidity.DayOfCheckin:
                                            segment.ValidFrom = StartOfDay;
                                            segment.ValidTo = EndOfDay;
                                            break;

                                        case LockerValidity.Infinite:
                                            // MinValue and MaxValue mark an unbounded period.
                                            // ResetLockerInfo keeps MaxValue for this mode.
                                            segment.ValidFrom = DateTime.MinValue;
                                            segment.ValidTo = DateTime.MaxValue;
                                            break;
                                    }
                                }
                                else
                                {
                                    throw new ErrorResponseException("Unsupported segment type!", "errormessage.device.invalid.configuration");
                                }
                            }

                            // The whole captured list is passed on, including segments that no
                            // configuration touched, so they are written back as read.
                            StartLockerCheckin(null, lockerSegments);
                        }
                        else
                        {
                            StartLockerCheckin(null, null);
                        }
                    }
                    catch (ErrorResponseException e)
                    {
                        // Configuration and validation errors carry a message code, which is
                        // resolved into the text shown on the reader's deny screen.
                        logger.Error("Error writing locker info!", e);
                        Abort(MessageCode.GetMessage(e.Code));
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error writing locker info!", e);
                        // Any other exception, such as null lockerSegments or a null validity,
                        // gets the generic write-failure text.
                        Abort(Strings.ErrormessageDeviceWriteLockerInfoFailed);
                    }
                }

                /// <summary>
                /// Ends locker use on the card by setting ValidTo, then writes all captured
                /// segments back through a locker check-in. Its guards and error handling match
                /// WriteLockerInfo.
                /// </summary>
                public void ResetLockerInfo(LockerInfoCommand command)
                {
                    if (!writeLockerInfo)
                    {
                        logger.WarnIfVerbose("Locker checkin disabled!");
                        return;
                    }

                    var segmentConfigurations = transponderConfiguration?.Segments.Where(config => config.WriteLockerValidity).ToList();
                    try
                    {
                        ValidateCard(command.CardNumber);
                        if (segmentConfigurations != null)
                        {
                            foreach (var config in segmentConfigurations)
                            {
                                if (config.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex)
                                {
                                    var segmentId = config.GetValue<uint>("SegmentId");
                                    var segment = lockerSegments.SingleOrDefault(segment => segment.SegmentId == segmentId);
                                    if (segment == null)
                                    {
                                        throw new ErrorResponseException("Locker segment not found!", "errormessage.device.invalid.configuration");
                                    }

                                    // Infinite segments keep ValidTo at MaxValue. Every other
                                    // validity mode expires at the current time.
                                    if (config.LockerValidity.Value == LockerValidity.Infinite)
                                    {
                                        segment.ValidTo = DateTime.MaxValue;
                                    }
                                    else
                                    {
                                        segment.ValidTo = Now;
                                    }
                                }
                                else
                                {
                                    throw new ErrorResponseException("Unsupported segment type!", "errormessage.device.invalid.configuration");
                                }
                            }
                        }
                        else
                        {
                            // Without configuration, the target is the most recently used segment
                            // that was ever locked. If no segment was ever locked, the one with
                            // the latest ValidFrom is used. First throws on an empty list, which
                            // leads to the generic deny.
                            var locker = lockerSegments.Where(segment => segment.WasLocked).OrderByDescending(segment => segment.LastUse).FirstOrDefault();
                            if (locker == null)
                            {
                                locker = lockerSegments.OrderByDescending(segment => segment.ValidFrom).First();
                            }
                            locker.ValidTo = Now;
                        }

                        StartLockerCheckin(null, lockerSegments);
                    }
                    catch (ErrorResponseException e)
                    {
                        logger.Error("Error clearing locker info!", e);
                        Abort(MessageCode.GetMessage(e.Code));
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error clearing locker info!", e);
                        Abort(Strings.ErrormessageDeviceWriteLockerInfoFailed);
                    }
                }

                /// <summary>
                /// Maps each configuration id that has PreventCheckoutWhenLocked to Closed or Open.
                /// A configuration whose segment cannot be resolved maps to null, so one bad
                /// configuration does not hide the others.
                /// </summary>
                private Dictionary<long, LockerState?> GetLockerStates(List<LockerSegment> lockerSegments)
                {
                    var result = new Dictionary<long, LockerState?>();
                    var lockerConfigurations = transponderConfiguration?.Segments.Where(config => config.PreventCheckoutWhenLocked).ToList();
                    // Returns an empty map when there is no configuration, or no configuration
                    // that prevents checkout.
                    if (lockerConfigurations != null && lockerConfigurations.Any())
                    {
                        // A working copy is used so that matched segments can be removed from it
                        // without touching the caller's list.
                        var lockers = new List<LockerSegment>();
                        if (lockerSegments != null)
                        {
                            lockers.AddRange(lockerSegments);
                        }

                        foreach (var config in lockerConfigurations)
                        {
                            try
                            {
                                if (config.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex)
                                {
                                    var segmentId = config.GetValue<uint>("SegmentId");
                                    var segment = lockers.SingleOrDefault(segment => segment.SegmentId == segmentId);
                                    if (segment == null)
                                    {
                                        throw new ErrorResponseException("Locker segment not found!", "errormessage.device.invalid.configuration");
                                    }

                                    result.Add(config.Id, segment.IsLocked ? LockerState.Closed : LockerState.Open);
                                    // Removing the matched segment means two configurations with
                                    // the same SegmentId cannot share one segment. The second
                                    // finds nothing and maps to null.
                                    lockers.Remove(segment);
                                }
                                else
                                {
                                    throw new ErrorResponseException("Unsupported segment type!", "errormessage.device.invalid.configuration");
                                }
                            }
                            catch (Exception e)
                            {
                                logger.Error($"Error reading locker segment (id={config.Id})", e);
                                // Errors are logged and recorded as a null state for that
                                // configuration instead of failing the whole identification.
                                result.Add(config.Id, null);
                            }
                        }
                    }

                    return result;
                }

                /// <summary>
                /// Fills result with the locked segments matching the configurations, or adds an
                /// error code. It returns true only when at least one locked segment was found, and
                /// it never throws.
                /// </summary>
                private bool PrepareReadLockerInfoEventDto(ReadLockerInfoEventDto result, List<DeviceDataCarrierSegmentDto> segmentConfigurations)
                {
                    try
                    {
                        // A card mismatch stops early with that error code. Segment data from
                        // another card is never reported.
                        ValidateCard(result.CardNumber);
                    }
                    catch (ErrorResponseException e)
                    {
                        result.AddError(e.Code);
                        return false;
                    }

                    if (segmentConfigurations == null)
                    {
                        result.AddError("errormessage.device.invalid.configuration");
                        return false;
                    }

                    try
                    {
                        var segments = new List<LockerInfoSegmentDto>();
                        foreach (var config in segmentConfigurations)
                        {
                            if (config.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex)
                            {
                                var segmentId = config.GetValue<uint>("SegmentId");
                                // Uses the lockerSegments captured at identification. If that
                                // field is null, Where inside SingleOrDefault throws, and the
                                // generic catch reports an unknown error.
                                var segment = lockerSegments.SingleOrDefault(segment => segment.SegmentId == segmentId);
                                if (segment == null)
                                {
                                    throw new ErrorResponseException("Locker segment not found!", "errormessage.device.invalid.configuration");
                                }

                                // Only locked segments are reported. Open ones are skipped without
                                // an error.
                                if (segment.IsLocked)
                                {
                                    segments.Add
                                    (
                                        new LockerInfoSegmentDto
                                        {
                                            Name = config.Name,
                                            LockerNumber = (ushort)segment.LockerNumber,
                                            LockerState = LockerState.Closed,
                                            LockerValidity = config.LockerValidity,
                                            ExpirationDate = segment.ValidTo
                                        }
                                    );
                                }
                            }
                            else
                            {
                                throw new ErrorResponseException("Unsupported segment type!", "errormessage.device.invalid.configuration");
                            }
                        }

                        // When no configured segment is locked, the card has no locker in use.
                        // This is reported as an error, not as an empty list.
                        if (!segments.Any())
                        {
                            result.AddError("errormessage.device.locker.not.used");
                            return false;
                        }

                        result.LockerSegments = segments;
                        return true;
                    }
                    catch (ErrorResponseException e)
                    {
                        logger.Error("Error reading locker segments!", e);
                        result.AddError(e.Code);
                        return false;
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error reading locker segments!", e);
                        result.AddError("errormessage.device.unknown.error");
                        return false;
                    }
                }

                public abstract void ActivateRelay(ActivateRelayCommand command);

                /// <summary>
                /// Clears the held state first, so a later event cannot act on a denied
                /// identification. It then shows text on a deny screen and blocks until the reader
                /// confirms.
                /// </summary>
                protected void Abort(string text)
                {
                    Reset();
                    client.Send(new DenyRequest { DisplayText = text }).WaitForSuccess();
                }

                /// <summary>
                /// Classifies the presented medium, fills an identification request and decides
                /// whether the card counts as a data carrier, tracked in process. Only carriers may
                /// capture locker segments or go through fingerprint verification.
                /// </summary>
                private void G7Access_CardIdentificationRequested(CardIdentificationEvent notification)
                {
                    var identification = new CardIdentificationRequestDto { MediaType = notification.MediaType };
                    var process = true;

                    if (identification.MediaType == MEDIA_TYPE_BARCODE)
                    {
                        // Single throws unless there is exactly one barcode segment. The data
                        // counts as a QR code when it matches QrcodeFormat; otherwise it is
                        // treated as a plain number.
                        identification.CardInformation = notification.Segments.OfType<BarcodeSegment>().Single().Data;
                        identification.CardType = identification.CardInformation.IsQrcode(QrcodeFormat) ? CardType.Qrcode : CardType.Number;
                        process = false;
                    }
                    else if (identification.MediaType == MEDIA_TYPE_PIN)
                    {
                        // From the PIN segments, the one whose type is Identification is used.
                        // Single requires exactly one.
                        identification.CardInformation = notification.Segments.OfType<PinSegment>().Single(segment => segment.PinType == PinType.Identification).Data;
                        identification.CardType = CardType.Pin;
                        process = false;
                    }
                    else
                    {
                        // Wiegand readers send only a number, so there are no segments to check
                        // and no locker states.
                        if (identification.MediaType == MEDIA_TYPE_WIEGAND)
                        {
                            process = false;
                        }
                        else
                        {
                            // Locker states go upstream with the request. Missing segments give an
                            // empty map, because GetLockerStates treats null as an empty list.
                            identification.LockerStates = GetLockerStates(notification.Segments?.OfType<LockerSegment>().ToList());
                        }

                        identification.CardInformation = ConvertCardNumber(notification.CardNumber);
                        identification.CardType = CardType.Number;
                    }

                    if (writeLockerInfo && process)
                    {
                        // Captures the locker segments for a later write or read. Null segments
                        // leave the field null, and identification then unlocks directly.
                        lockerSegments = notification.Segments?.OfType<LockerSegment>().ToList();
                    }

                    if (verifyFingerprint && process)
                    {
                        // Held until the fingerprint result arrives, because
                        // G7Access_FingerprintVerification sends this stored request, not a new
                        // one.
                        this.identification = identification;
                        logger.DebugFormat("Requesting verification for card '{0}'", identification.ToString());
                        StartVerifyFingerprint(null, notification.ReaderName);
                    }
                    else
                    {
                        logger.DebugFormat("Requested identification for card '{0}'", identification.ToString());
                        ProcessIdentification(identification, notification.ReaderName);
                    }
                }

                /// <summary>
                /// Sends the request upstream and blocks for the reply, then denies, unlocks, or
                /// holds the outcome for a locker check-in. Emergency mode can approve the card
                /// when the upstream call fails.
                /// </summary>
                private void ProcessIdentification(CardIdentificationRequestDto identification, string readerName)
                {
                    string displayText = null;
                    bool isAuthorized = false;
                    // Captured before sending, so the decision below depends on whether segments
                    // were captured at identification time.
                    bool writeCardSegments = this.lockerSegments != null;

                    SendEventAsync<CardIdentificationResponseDto>(identification, response =>
                    {
                        isAuthorized = response.IsAuthorized;
                        displayText = response.Text;
                    }, errors =>
                    {
                        var messages = errors.Select(err => err.Message);
                        messages.ForEach(message => logger.Error(message));

                        // Only errors that emergency mode accepts go through the local fallback.
                        // If it refuses, a fixed fallback text is shown.
                        if (IsHandledByEmergencyMode(errors))
                        {
                            isAuthorized = HandleEmergencyMode();

                            if (!isAuthorized)
                            {
                                displayText = Strings.ErrormessageDeviceManagerEmergencyModeFallback;
                            }
                        }
                        else
                        {
                            isAuthorized = false;
                            // All upstream error messages are joined with HTML breaks for the
                            // reader's display.
                            displayText = String.Join("<br/>", messages);
                        }
                    }).Wait();

                    if (!string.IsNullOrEmpty(displayText) && displayText.Contains("\n"))
                    {
                        // Converts both \n and \r\n into HTML breaks, so multi-line server text
                        // shows as separate lines.
                        displayText = Regex.Replace(displayText, @"\r?\n", "<br/>");
                    }

                    if (!isAuthorized)
                    {
                        Abort(displayText);
                    }
                    else if (!writeCardSegments)
                    {
                        Unlock(displayText, readerName);
                    }
                    else
                    {
                        // Holds the approval instead of unlocking. G7Access_LockerCheckin later
                        // unlocks with this stored displayText once the segments are written.
                        this.identification = identification;
                        this.displayText = displayText;
                    }
                }

                /// <summary>
                /// Continues the flow that fingerprint verification paused. It relies on
                /// identification being set by G7Access_CardIdentificationRequested.
                /// </summary>
                private void G7Access_FingerprintVerification(VerifyFingerprintResultEvent notification)
                {
                    if (notification.Successful)
                    {
                        logger.DebugFormat("Requested identification for card '{0}'", identification.ToString());
                        ProcessIdentification(identification, notification.ReaderName);
                    }
                    else
                    {
                        logger.DebugFormat("Fingerprint verification failed for card '{0}'", identification.ToString());
                        Abort(Strings.ErrormessageFingerprintVerificationFailed);
                    }
                }

                protected abstract void Unlock(string text, string readerName);

                /// <summary>
                /// Final step of a locker write. The reader unlocks only when check-in succeeded
                /// and at least one segment was written; otherwise it denies with the matching
                /// message.
                /// </summary>
                private void G7Access_LockerCheckin(LockerCheckinResultEvent notification)
                {
                    if (!notification.Successful)
                    {
                        logger.Error("Locker checkin failed!");
                        Abort(Strings.ErrormessageDeviceWriteLockerInfoFailed);
                    }
                    else if (notification.Count < 1)
                    {
                        logger.Error("Error writing locker segments!");
                        Abort(Strings.ErrormessageDeviceCardNotWritable);
                    }
                    else
                    {
                        // Uses the display text saved by ProcessIdentification. The unlock shows
                        // the original authorization message.
                        Unlock(displayText, notification.ReaderName);
                    }
                }

                /// <summary>
                /// Drops the per-card state so that the next card starts clean. Abort and SetIdle
                /// call it before talking to the reader.
                /// </summary>
                protected void Reset()
                {
                    displayText = null;
                    identification = null;
                    lockerSegments = null;
                }

                protected void SetIdle()
                {
                    Reset();
                    SetState(AppState.Idle);
                }

                protected void SetState(AppState state)
                {
                    // Blocks until the reader confirms the state change.
                    client.Send(new SetStateRequest { State = state }).WaitForSuccess();
                }

                private void G7Access_ApplicationStateChanged(ApplicationStateChangedEvent notification)
                {
                    // Only logged, and only at verbose level. No state is kept here.
                    logger.VerboseFormat("State changed (state={0})", notification.State);
                }

                #endregion Methods

                #region Fields

                /// <summary>
                /// Authorization text held between ProcessIdentification and the locker check-in
                /// result.
                /// </summary>
                private volatile string displayText;
                /// <summary>
                /// Request held across the fingerprint and locker check-in steps. Reset clears it.
                /// </summary>
                private volatile CardIdentificationRequestDto identification;
                /// <summary>
                /// Segments read from the last data carrier when locker writing is on. The locker
                /// commands change them in place and write them back.
                /// </summary>
                private volatile List<LockerSegment> lockerSegments;
                private readonly DeviceDataCarrierConfigurationDto transponderConfiguration;
                private readonly bool verifyFingerprint;
                /// <summary>
                /// When false, card segments are not captured and the write and reset commands
                /// return at once.
                /// </summary>
                private readonly bool writeLockerInfo;

                #endregion Fields
            }

            #endregion BaseDevice
        }
    }
}
