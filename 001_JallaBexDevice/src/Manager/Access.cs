/*
 * Handles card identification for an access-control device. Each CardIdentificationRequest from
 * the registered device clears the stored card state, records locker data for Mifare and Legic
 * cards, posts an identification event to the backend and sends a CardIdentificationResponse back
 * through the client. The card number and locker segments kept from that request are what
 * PrepareReadLockerInfoEventDto later checks and turns into locker info, so a locker info read
 * only succeeds after an identification of the same card. Nested classes define the device
 * messages, whose properties live in named parameters, and the DTOs posted to the backend REST
 * paths.
 */
using Newtonsoft.Json;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Device.Manager.Resources;
using JallaBex.Rest;
using JallaBex.Support;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
            public partial class Access : FL, IRelayDevice, ILockerInfoDevice
            {
                /// <summary>
                /// Builds a map from segment configuration Id to the locker state read from the
                /// card, for the identification event. Only segments of type LockerSegmentPelnorex
                /// count, and the map stays empty unless at least one of them has
                /// PreventCheckoutWhenLocked set. Card entries are paired with configurations by
                /// position, so the card must carry exactly one BaseLockerInfo per configured
                /// locker segment, in the same order.
                /// </summary>
                private Dictionary<long, LockerState?> GetLockerStates(CardIdentificationRequest request)
                {
                    var lockerStates = new Dictionary<long, LockerState?>();

                    // Check if any segment should validate the locker number.
                    List<DeviceDataCarrierSegmentDto> lockerConfigs = transponderConfiguration?.Segments?
                        .Where(config => config.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex).ToList();
                    if (lockerConfigs != null)
                    {
                        if (lockerConfigs.Any(config => config.PreventCheckoutWhenLocked))
                        {
                            // Any failure here, such as a count mismatch or a duplicate
                            // configuration Id rejected by Dictionary.Add, is logged and the map
                            // built so far is returned, so identification still proceeds.
                            try
                            {
                                var cardData = request.CardData.OfType<IO.Pelnorex.DirectConnect.BaseLockerInfo>().ToList();

                                // Example: two locker segments configured but only one locker
                                // entry on the card throws with actual=1, expected=2, and no state
                                // is added.
                                if (cardData.Count != lockerConfigs.Count)
                                {
                                    throw new InvalidOperationException($"Invalid number of locker segments! (actual={cardData.Count}, expected={lockerConfigs.Count})");
                                }

                                for (int index = 0; index < lockerConfigs.Count; index++)
                                {
                                    IO.Pelnorex.DirectConnect.BaseLockerInfo card = cardData[index];
                                    DeviceDataCarrierSegmentDto config = lockerConfigs[index];

                                    // Only segments with the flag get an entry. A segment is
                                    // Closed when either of its two lockers is in use:
                                    // LockerOneInUse false and LockerTwoInUse true gives Closed,
                                    // and both false gives Open.
                                    if (config.PreventCheckoutWhenLocked)
                                    {
                                        // Do not attempt to claim the locker here, otherwise the default identification event will
                                        // always fails because the locker is already regarded as claimed.
                                        // Unclaiming the locker is problematic in case the flow is interrupted after the Access
                                        // decision has been made. In this case the locker would be left in the claimed state.
                                        lockerStates.Add(config.Id, card.LockerOneInUse || card.LockerTwoInUse ? LockerState.Closed : LockerState.Open);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                logger.Error("Error reading locker segments!", e);
                            }
                        }
                    }
                    return lockerStates;
                }

                [DataContract]
                private class ReadLockerInfoEventDto : LockerInfoEventDto
                {
                    public override string Url => "/rest-api/device/lorrivex/access/lockerinfo";
                }

                /// <summary>
                /// Fills a locker info event from the card number and locker segments stored by the
                /// last identification. The checks run in order: the card must match, the
                /// configurations must be non-empty, and the stored segments must exist and match
                /// the configuration count. Each failure adds one error code to result and returns
                /// false. On success LockerSegments is set and true is returned.
                /// </summary>
                private bool PrepareReadLockerInfoEventDto(ReadLockerInfoEventDto result, List<DeviceDataCarrierSegmentDto> segmentConfigurations)
                {
                    try
                    {
                        // Throws when no card was stored by the last identification, or when the
                        // stored number differs from the one in the event.
                        ValidateCard(result.CardNumber);
                    }
                    catch (ErrorResponseException e)
                    {
                        // Card validation failed, create error dto
                        result.AddError(e.Code);
                        return false;
                    }
                    if (segmentConfigurations == null || segmentConfigurations.Count == 0)
                    {
                        result.AddError("errormessage.device.invalid.configuration");
                        return false;
                    }
                    if (lockerSegments == null)
                    {
                        result.AddError("errormessage.device.invalid.locker.info");
                        return false;
                    }
                    // Segments are paired with configurations by position below, so differing
                    // counts are treated as a configuration error.
                    if (lockerSegments.Count != segmentConfigurations.Count)
                    {
                        result.AddError("errormessage.device.invalid.configuration");
                        return false;
                    }

                    var segments = new List<LockerInfoSegmentDto>();
                    // Each card entry yields up to two segments, one per locker in use, both named
                    // after its configuration and reported Closed. Example: two configurations
                    // where the first card entry uses both lockers and the second uses none give
                    // two segments, both with the first configuration's Name and LockerValidity.
                    for (int index = 0; index < segmentConfigurations.Count; index++)
                    {
                        IO.Pelnorex.DirectConnect.BaseLockerInfo card = lockerSegments[index];
                        DeviceDataCarrierSegmentDto config = segmentConfigurations[index];

                        if (card.LockerOneInUse)
                        {
                            segments.Add(new LockerInfoSegmentDto()
                            {
                                Name = config.Name,
                                LockerNumber = card.LockerOneNumber,
                                LockerState = LockerState.Closed,
                                LockerValidity = config.LockerValidity,
                                ExpirationDate = card.ExpirationDate,
                            });
                        }
                        if (card.LockerTwoInUse)
                        {
                            segments.Add(new LockerInfoSegmentDto()
                            {
                                Name = config.Name,
                                LockerNumber = card.LockerTwoNumber,
                                LockerState = LockerState.Closed,
                                LockerValidity = config.LockerValidity,
                                ExpirationDate = card.ExpirationDate,
                            });
                        }
                    }
                    // A card that carries locker entries but uses no locker is rejected rather
                    // than returning an empty list.
                    if(!segments.Any())
                    {
                        result.AddError("errormessage.device.locker.not.used");
                        return false;
                    }

                    result.LockerSegments = segments;
                    return true;
                }

                /// <summary>
                /// Registers the base receivers first, then routes card identification requests to
                /// the handler. The filter lets through only requests that carry this device's
                /// UniqueDeviceId.
                /// </summary>
                protected override void RegisterReceiver(string uniqueDeviceId)
                {
                    base.RegisterReceiver(uniqueDeviceId);
                    RegisterReceiver<CardIdentificationRequest>(LORRIVEXAccess_CardIdentificationRequested, (e => e.UniqueDeviceId == uniqueDeviceId));
                }

                /// <summary>
                /// Ignores the contents of the command and asks the device to perform its direct
                /// access action, blocking until the client reports success.
                /// </summary>
                public void ActivateRelay(ActivateRelayCommand command)
                {
                    client.Send(new DirectAccessControlRequest() { UniqueDeviceId = UniqueDeviceId }).WaitForSuccess();
                }

                /// <summary>
                /// Reading relay info is not available for this device type, so every call throws.
                /// </summary>
                public void ReadRelayInfo(ReadRelayInfoCommand command)
                {
                    throw new NotSupportedException();
                }

                /// <summary>
                /// Handles one identification request end to end. As an async void handler it
                /// returns to its caller at the first await. The response is sent only after the
                /// backend event call and its callbacks have completed.
                /// </summary>
                private async void LORRIVEXAccess_CardIdentificationRequested(CardIdentificationRequest request)
                {
                    var cardType = request.CardType;
                    var result = CreateCardIdentificationEvent<CardIdentificationRequestDto>(request);
                    // Clears the previous request's card state before anything else, so a later
                    // locker info read can only see data from this card. For card types other than
                    // Mifare and Legic nothing is stored again, and that read then reports no
                    // card.
                    Reset();

                    if (cardType == IO.Pelnorex.DirectConnect.LORRIVEXCardType.Mifare || cardType == IO.Pelnorex.DirectConnect.LORRIVEXCardType.Legic)
                    {
                        // Locker states go into the event, while the raw locker entries and the
                        // card number are kept for PrepareReadLockerInfoEventDto.
                        result.LockerStates = GetLockerStates(request);
                        lockerSegments = request.CardData.OfType<IO.Pelnorex.DirectConnect.BaseLockerInfo>().ToList();
                        cardNumber = request.CardNumber;
                    }

                    logger.DebugFormat("Requested identification for card '{0}'", result.ToString());
                    var response = new CardIdentificationResponse
                    {
                        RequestId = request.Id
                    };
                    // On success the backend's authorization decision and text are copied into the
                    // response. On error every message is logged. If emergency mode applies, its
                    // handler decides authorization and a fallback text is shown when it denies;
                    // otherwise access is denied and the messages are joined with semicolons.
                    await SendEventAsync<CardIdentificationResponseDto>(result, (authResponse) => 
                        { 
                            response.IsAuthorized = authResponse.IsAuthorized;
                            response.Texts = authResponse.Text;
                        },
                        (errors) => 
                        {
                            IEnumerable<string> messages = errors.Select(err => err.Message);
                            messages.ForEach(message => logger.Error(message));

                            if (IsHandledByEmergencyMode(errors))
                            {
                                response.IsAuthorized = HandleEmergencyMode();
                                // If emergency mode is not used, inform the guest.
                                if (!response.IsAuthorized)
                                {
                                    response.Texts = Strings.ErrormessageDeviceManagerEmergencyModeFallback;
                                }
                            }
                            else
                            {
                                response.IsAuthorized = false;
                                response.Texts = String.Join(";", messages);
                            }
                        }
                    );

                    // If device could not be controlled, cancel identification
                    if (!response.IsAuthorized)
                    {
                        // Any denial, whether it comes from the backend, an error or emergency
                        // mode, is marked with rejection code 1 before the response goes out.
                        response.RejectionCode = 1;
                    }

                    // !!! IMPORTANT FOR LORRIVEX DEVICE FIRMAWARE !!!
                    // Hack for Featuerliner r1.5 which is unable to read append messages if they contain newlines (CR, LF, CRLF are all affected)
                    // We have to separate all messages with a simple ";" instead of newlines
                    // In case of an error during addition of a feature point, the message contains a newline
                    if (!String.IsNullOrEmpty(response.Texts))
                    {
                        // Replace all newlines with simple semicolon
                        if (response.Texts.Contains("\n"))
                        {
                            // Both CRLF and LF become a single semicolon, so "Denied\r\nRetry"
                            // becomes "Denied;Retry".
                            response.Texts = Regex.Replace(response.Texts, @"\r?\n", ";");
                        }

                        // Add extra semicolon at the end of the strin in case the string doesn't end with one yet
                        if (!response.Texts.EndsWith(";"))
                        {
                            // Example: "Denied;Retry" becomes "Denied;Retry;", while "Denied\n" is
                            // already "Denied;" after the replacement and gets no second
                            // semicolon.
                            response.Texts += ";";
                        }
                    }
                    
                    response.RequireSecondIdentification = false;
                    response.UseOntimeRelayAction = false;
                    response.UseSpecialActions = false;

                    if (response.UseSpecialActions)
                    {
                        response.Relay1Action = SpecialActions.UseConfiguration;
                        response.Relay2Action = SpecialActions.UseConfiguration;
                        response.Relay3Action = SpecialActions.NoRelayAction;
                        response.Relay4Action = SpecialActions.NoRelayAction;
                    }

                    if (response.UseOntimeRelayAction)
                    {
                        response.OnTimeRelay1 = 0;
                        response.OnTimeRelay2 = 0;
                        response.OnTimeRelay3 = 0;
                        response.OnTimeRelay4 = 0;
                    }

                    // The result of Send is not waited on here, unlike in ActivateRelay, which
                    // waits for success.
                    client.Send(response);
                }

                /// <summary>
                /// Message sent by ActivateRelay. It adds no members to the base request, so
                /// UniqueDeviceId is the only value ActivateRelay sets on it.
                /// </summary>
                [JsonContract("FL_ExecuteDirectAccessControlRequest")]
                public class DirectAccessControlRequest : IO.Pelnorex.DirectConnect.BaseDeviceClientRequest { }

                [JsonContract("FL_ExecuteDirectAccessControlResponse")]
                public class DirectAccessControlResponse : BaseResponse { }

                /// <summary>
                /// Request for switching the device between the OpenedMode values. The mode travels
                /// as the parameter named openedMode.
                /// </summary>
                [JsonContract("FL_SetOpenedModeRequest")]
                public class SetOpenedModeRequest : IO.Pelnorex.DirectConnect.BaseDeviceClientRequest
                {
                    /// <summary>
                    /// JsonIgnore keeps the property itself out of Newtonsoft serialization, so the
                    /// value is carried only by the named parameter. The same pattern holds for
                    /// every parameter-backed property in these message classes.
                    /// </summary>
                    [JsonIgnore]
                    public OpenedMode OpenedMode { get => GetParameter<OpenedMode>("openedMode"); set => SetParameter("openedMode", value); }
                }
                /// <summary>
                /// Members take the implicit values 0 to 2 in declaration order, so reordering them
                /// changes their numeric values.
                /// </summary>
                public enum OpenedMode
                {
                    NormalMode,
                    GeneralClosedMode,
                    GeneralOpenedMode
                }

                [JsonContract("FL_SetOpenedModeResponse")]
                public class SetOpenedModeResponse : BaseResponse { }
                
                /// <summary>
                /// Event posted to the identification REST path. CreateCardIdentificationEvent
                /// builds it in the identification handler.
                /// </summary>
                [DataContract]
                private class CardIdentificationRequestDto : CardIdentificationEventDto
                {
                    public override string Url => "/rest-api/device/lorrivex/access/identification";
                }

                [JsonContract("FL_ActionStartedNotification")]
                public class ActionStartedNotification : FL.ActionStartedNotification
                {
                    [JsonIgnore]
                    public bool IsUsed { get => GetParameter<bool>("IsUsed"); set => SetParameter("IsUsed", value); }
                    [JsonIgnore]
                    public bool IsValidData { get => GetParameter<bool>("IsValidData"); set => SetParameter("IsValidData", value); }
                }

                /// <summary>
                /// Identification request for this device. VendorInformationValue is read from and
                /// written to the parameter of the same name.
                /// </summary>
                public class CardIdentificationRequest : FL.CardIdentificationRequest
                {
                    [JsonIgnore]
                    public int VendorInformationValue { get => GetParameter<int>("VendorInformationValue"); set => SetParameter("VendorInformationValue", value); }
                }

                /// <summary>
                /// Per-relay action choices, set on the response when UseSpecialActions is true.
                /// Members take the values 0 to 3 in declaration order.
                /// </summary>
                public enum SpecialActions
                {
                    UseConfiguration,
                    SwitchONRelay,
                    SwitchOffRelay,
                    NoRelayAction
                }

                /// <summary>
                /// Response returned to the device after each identification. Every extra field is
                /// stored as a parameter under its own property name.
                /// </summary>
                [JsonContract("FL_CardIdentificationResponse")]
                public class CardIdentificationResponse : FL.CardIdentificationResponse
                {
                    [JsonIgnore]
                    public SpecialActions Relay1Action { get => GetParameter<SpecialActions>("Relay1Action"); set => SetParameter("Relay1Action", value); }
                    [JsonIgnore]
                    public SpecialActions Relay2Action { get => GetParameter<SpecialActions>("Relay2Action"); set => SetParameter("Relay2Action", value); }
                    [JsonIgnore]
                    public SpecialActions Relay3Action { get => GetParameter<SpecialActions>("Relay3Action"); set => SetParameter("Relay3Action", value); }
                    [JsonIgnore]
                    public SpecialActions Relay4Action { get => GetParameter<SpecialActions>("Relay4Action"); set => SetParameter("Relay4Action", value); }
                    [JsonIgnore]
                    public bool RequireSecondIdentification { get => GetParameter<bool>("RequireSecondIdentification"); set => SetParameter("RequireSecondIdentification", value); }
                    [JsonIgnore]
                    public bool VerifyWithFingerprint { get => GetParameter<bool>("VerifyWithFingerprint"); set => SetParameter("VerifyWithFingerprint", value); }
                    [JsonIgnore]
                    public bool UseOntimeRelayAction { get => GetParameter<bool>("UseOntimeRelayAction"); set => SetParameter("UseOntimeRelayAction", value); }
                    [JsonIgnore]
                    public bool UseSpecialActions { get => GetParameter<bool>("UseSpecialActions"); set => SetParameter("UseSpecialActions", value); }
                    [JsonIgnore]
                    public int OnTimeRelay1 { get => GetParameter<int>("OnTimeRelay1"); set => SetParameter("OnTimeRelay1", value); }
                    [JsonIgnore]
                    public int OnTimeRelay2 { get => GetParameter<int>("OnTimeRelay2"); set => SetParameter("OnTimeRelay2", value); }
                    [JsonIgnore]
                    public int OnTimeRelay3 { get => GetParameter<int>("OnTimeRelay3"); set => SetParameter("OnTimeRelay3", value); }
                    [JsonIgnore]
                    public int OnTimeRelay4 { get => GetParameter<int>("OnTimeRelay4"); set => SetParameter("OnTimeRelay4", value); }
                }

                /// <summary>
                /// Shape of the backend's reply to the identification event. The DataMember names
                /// map the JSON keys isAuthorized and text onto these properties.
                /// </summary>
                [DataContract]
                private class CardIdentificationResponseDto
                {
                    [DataMember(Name = "isAuthorized")]
                    public bool IsAuthorized { get; set; }
                    [DataMember(Name = "text")]
                    public string Text { get; set; }
                }

                /// <summary>
                /// Clears the state that links an identification to a later locker info read.
                /// </summary>
                private void Reset()
                {
                    cardNumber = null;
                    lockerSegments = null;
                }

                /// <summary>
                /// Compares the card stored by the last identification with the expected number,
                /// using an ordinal, case-sensitive string comparison. The no-card and wrong-card
                /// cases throw the same error code, which PrepareReadLockerInfoEventDto adds to its
                /// result.
                /// </summary>
                private void ValidateCard(string expectedNumber)
                {
                    if (String.IsNullOrEmpty(cardNumber))
                    {
                        throw new ErrorResponseException("No card detected by reader!", "errormessage.device.invalid.card.number");
                    }
                    else if(cardNumber != expectedNumber)
                    {
                        throw new ErrorResponseException("Wrong card detected by reader!", "errormessage.device.invalid.card.number");
                    }
                }

                /// <summary>
                /// Writes each error's message to the log as a separate entry.
                /// </summary>
                private void LogErrors(List<JallaBex.API.ErrorResponse> errors)
                {
                    errors.ForEach(e => logger.Error(e.Message));
                }
            }
        }
    }
}
