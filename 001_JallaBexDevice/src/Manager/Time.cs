using NodaTime;
using NodaTime.Text;
using Newtonsoft.Json;
using RestSharp;
using LogExtensions = log4net.LogExtensions;
using ErrorResponse = JallaBex.API.ErrorResponse;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.G7;
using JallaBex.Device.Manager.Resources;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public abstract partial class G7 : Device
        {
            /// <summary>
            /// Implements a G7 device with either usage or training time applications.
            /// </summary>
            public partial class Time : G7, IBenefitDevice
            {
                #region Constructors

                /// <summary>
                /// Initializes a new instance of the <see cref="Time"/> class.
                /// </summary>
                /// <param name="deviceManagerService"></param>
                /// <param name="settingsService"></param>
                /// <param name="eventBroker"></param>
                /// <param name="id"></param>
                /// <param name="name"></param>
                /// <param name="language"></param>
                /// <param name="region"></param>
                /// <param name="preActiveTime"></param>
                /// <param name="postActiveTime"></param>
                /// <param name="requestTimeout"></param>
                /// <param name="address"></param>
                /// <param name="password"></param>
                /// <param name="useOnlinePrice"></param>
                /// <param name="verifyFingerprint"></param>
                public Time(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker,
                    long id, string name, CultureInfo language, RegionInfo region, TimeSpan? preActiveTime, TimeSpan? postActiveTime,
                    int requestTimeout, string address, string password, bool useOnlinePrice, bool verifyFingerprint, bool leadingZeros)
                    : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout, address, password, leadingZeros)
                {
                    this.preActiveTime = preActiveTime;
                    this.postActiveTime = postActiveTime;
                    this.useOnlinePrice = useOnlinePrice;
                    this.verifyFingerprint = verifyFingerprint;
                    this.language = language;
                    this.region = region;
                }

                #endregion

                #region Device implementation

                protected override string Application
                {
                    // This name selects the time application on the device.
                    get { return "Time"; }
                }

                /// <summary>
                /// Registers the event handler methods to the G7 device events.
                /// </summary>
                protected override void RegisterReceiver()
                {
                    // The base receivers are registered first, and the time-specific handlers are
                    // added after them.
                    base.RegisterReceiver();

                    RegisterReceiver<ApplicationStateChangedEvent>(G7Time_ApplicationStateChanged);
                    RegisterReceiver<CardIdentificationEvent>(G7Time_CardIdentificationRequested);
                    RegisterReceiver<VerifyFingerprintResultEvent>(G7Time_FingerprintVerification);
                    RegisterReceiver<DurationSelectedEvent>(G7Time_DurationSelected);
                    RegisterReceiver<ConfirmationResultEvent>(G7Time_PriceConfirmed);
                    RegisterReceiver<TimerStartedEvent>(G7Time_TimerStarted);
                }

                /// <summary>
                /// Initializes the device configuration.
                /// </summary>
                /// <param name="command">Unused command interface.</param>
                /// <returns>
                /// <c>true</c> if the operation was completed successfully; otherwise, <c>false</c>.
                /// </returns>
                public bool Initialize(Command command)
                {
                    return UpdateBenefits(command);
                }

                /// <summary>
                /// Updates the device benefits.
                /// </summary>
                /// <param name="command">Unused command interface.</param>
                /// <returns>
                /// <c>true</c> if the operation was completed successfully; otherwise, <c>false</c>.
                /// </returns>
                public bool UpdateBenefits(Command command)
                {
                    // The price list is fetched before the device configuration is read, so a
                    // failing back office request stops the update before anything is written to
                    // the device.
                    BenefitResponseDto benefit = GetBenefit();
                    // ToDictionary throws if the device returns two groups with the same name. The
                    // indexers below throw if either named group is absent.
                    Dictionary<string, ConfigurationGroup> groups = client.GetConfiguration().ToDictionary(
                        delegate(ConfigurationGroup group) { return group.Name; });

                    // The && short-circuits, so the timer group is not configured when the price
                    // list transfer fails.
                    return ConfigurePriceList(groups["time_PriceList"], benefit) &&
                        ConfigureTimer(groups["time_Timer"]);
                }

                #endregion

                #region G7 events

                /// <summary>
                /// G7 event handler method for <see cref="CardIdentificationEvent"/>s.
                /// </summary>
                /// <param name="notification"><inheritdoc /></param>
                private void G7Time_CardIdentificationRequested(CardIdentificationEvent notification)
                {
                    CardIdentificationRequestDto request = new CardIdentificationRequestDto();
                    Boolean verify = true;

                    // Barcode and PIN identify the member directly, so these branches clear the
                    // verify flag and never start a fingerprint check, even when verifyFingerprint
                    // is set.
                    if (notification.MediaType == MEDIA_TYPE_BARCODE)
                    {
                        var barcode = notification.Segments.OfType<BarcodeSegment>().Single();

                        request.CardInformation = barcode.Data;
                        request.CardType = barcode.Data.IsQrcode(QrcodeFormat) ? CardType.Qrcode : CardType.Number;

                        verify = false;
                    }
                    else if (notification.MediaType == MEDIA_TYPE_PIN)
                    {
                        var pin = notification.Segments.OfType<PinSegment>().
                            Single(delegate(PinSegment segment) { return segment.PinType == PinType.Identification; });
                        request.CardInformation = pin.Data;
                        request.CardType = CardType.Pin;

                        verify = false;
                    }
                    else
                    {
                        // Wiegand media also skips fingerprint verification, but it still goes
                        // through ConvertCardNumber like any other card.
                        if (notification.MediaType == MEDIA_TYPE_WIEGAND)
                            verify = false;

                        request.CardInformation = ConvertCardNumber(notification.CardNumber);
                        request.CardType = CardType.Number;
                    }

                    // When verification is required, the request is stored first, because the
                    // fingerprint result handler reads the identification back from this field.
                    if (verifyFingerprint && verify)
                    {
                        identification = request;

                        logger.DebugFormat("Requesting verification for card '{0}'", request);
                        StartVerifyFingerprint(null, notification.ReaderName);
                    }
                    else
                    {
                        // The member may pick a duration before presenting a card. In that case
                        // the stored duration is used and identification and selection go to the
                        // back office in one step.
                        if (selectedDuration.HasValue)
                        {
                            logger.DebugFormat("Requested identification for card '{0}' and duration '{1}'", request, selectedDuration.Value);
                            ProcessSelection(request, selectedDuration.Value);
                        }
                        else
                        {
                            logger.DebugFormat("Requested identification for card '{0}'", request);
                            ProcessIdentification(request);
                        }
                    }
                }

                /// <summary>
                /// G7 event handler method for <see cref="DurationSelectedEvent"/>s.
                /// </summary>
                /// <param name="notification"><inheritdoc /></param>
                private void G7Time_DurationSelected(DurationSelectedEvent notification)
                {
                    if (notification.Successful)
                    {
                        // If the card came first, the selection is processed at once. Otherwise
                        // the duration is kept until a card is identified.
                        if (identification != null)
                        {
                            logger.DebugFormat("Selected duration '{0}' for card '{1}'", notification.Duration, identification);

                            ProcessSelection(identification, notification.Duration);
                        }
                        else
                        {
                            logger.DebugFormat("Selected duration '{0}'", notification.Duration);
                            selectedDuration = notification.Duration;
                        }
                    }
                    else
                    {
                        if (identification != null)
                        {
                            logger.DebugFormat("Selection aborted for card '{0}'", identification);
                        }

                        // Any failed or aborted selection clears both the stored card and the
                        // stored duration, so the next card starts a fresh flow.
                        Reset();
                    }
                }

                /// <summary>
                /// G7 event handler method for <see cref="VerifyFingerprintResultEvent"/>s.
                /// </summary>
                /// <param name="notification"><inheritdoc /></param>
                private void G7Time_FingerprintVerification(VerifyFingerprintResultEvent notification)
                {
                    if (notification.Successful)
                    {
                        // On success the stored duration decides between a combined selection
                        // request and a plain identification request, the same way as the card
                        // handler.
                        if (selectedDuration.HasValue)
                        {
                            logger.DebugFormat("Requested identification for card '{0}' and duration '{1}'", identification, selectedDuration.Value);
                            ProcessSelection(identification, selectedDuration.Value);
                        }
                        else
                        {
                            logger.DebugFormat("Requested identification for card '{0}'", identification);
                            ProcessIdentification(identification);
                        }
                    }
                    else
                    {
                        logger.DebugFormat("Fingerprint verification failed for card '{0}'", identification);

                        // Abort clears the stored state before it shows the denial text.
                        Abort(Strings.ErrormessageFingerprintVerificationFailed);
                    }
                }

                /// <summary>
                /// G7 event handler method for <see cref="ConfirmationResultEvent"/>s.
                /// </summary>
                /// <param name="notification"><inheritdoc /></param>
                private void G7Time_PriceConfirmed(ConfirmationResultEvent notification)
                {
                    if (notification.Successful)
                    {
                        logger.DebugFormat("Price accepted for card '{0}' and duration '{1}'", identification, selectedDuration);

                        // The timer only starts after the member confirms the price. This handler
                        // runs only when useOnlinePrice routed the flow through StartConfirmation.
                        StartTimer();
                    }
                    else
                    {
                        logger.DebugFormat("Price declined for card '{0}' and duration '{1}'", identification, selectedDuration);

                        Reset();
                    }
                }

                /// <summary>
                /// G7 event handler method for <see cref="TimerStartedEvent"/>s.
                /// </summary>
                /// <param name="notification"><inheritdoc /></param>
                private void G7Time_TimerStarted(TimerStartedEvent notification)
                {
                    logger.DebugFormat("Timer started for card '{0}' and duration '{1}'", identification, selectedDuration);

                    // The card and duration are read here and passed as arguments, because
                    // ProcessTimerStarted calls Reset before it sends them. This relies on
                    // ProcessSelection having stored a duration.
                    ProcessTimerStarted(identification, selectedDuration.Value);
                }

                /// <summary>
                /// G7 event handler method for <see cref="ApplicationStateChangedEvent"/>s.
                /// </summary>
                /// <param name="notification"><inheritdoc /></param>
                private void G7Time_ApplicationStateChanged(ApplicationStateChangedEvent notification)
                {
                    LogExtensions.VerboseFormat(logger, "State changed (state={0})", notification.State);
                }

                #endregion

                #region Business logic

                /// <summary>
                /// API POST request method for <see cref="JallaBex.Device.API.CardIdentificationEventDto"/>s.
                /// </summary>
                /// <param name="identification">Contains the card identification to process.</param>
                private void ProcessIdentification(CardIdentificationRequestDto identification)
                {
                    // These locals are filled by the callbacks. The Wait below blocks until one of
                    // the callbacks has run, so the values are set before they are read.
                    string displayText = null;
                    bool isAuthorized = false;

                    SendEventAsync<CardIdentificationResponseDto>(identification,
                        delegate(CardIdentificationResponseDto response)
                        {
                            isAuthorized = response.IsAuthorized;
                            displayText = response.Text;
                        },
                        delegate(List<ErrorResponse> errors)
                        {
                            var message = errors.Select(delegate(ErrorResponse err) { return err.Message; });
                            message.ForEach(delegate(String msg) { logger.Error(msg); });

                            // For errors handled by emergency mode, the emergency handler decides
                            // authorization. A fallback text is shown only when it denies.
                            if (IsHandledByEmergencyMode(errors))
                            {
                                isAuthorized = HandleEmergencyMode();
                                if (!isAuthorized)
                                    displayText = Strings.ErrormessageDeviceManagerEmergencyModeFallback;
                            }
                            else
                            {
                                isAuthorized = false;
                                // Each back office error message becomes its own display line. For
                                // example, two errors "A" and "B" become "A<br/>B".
                                displayText = string.Join("<br/>", message);
                            }
                        }
                    ).Wait();

                    // The device text uses <br/> for line breaks, so CRLF and LF from the back
                    // office are both converted. For example, "a\r\nb" becomes "a<br/>b".
                    if (!string.IsNullOrEmpty(displayText) && displayText.Contains("\n"))
                    {
                        displayText = Regex.Replace(displayText, "\r?\n", "<br/>");
                    }

                    if (isAuthorized)
                    {
                        // The card is kept only when it is authorized, so a later duration
                        // selection is tied to an accepted card.
                        this.identification = identification;

                        StartDurationSelection(displayText);
                    }
                    else
                    {
                        Abort(displayText);
                    }
                }

                /// <summary>
                /// API POST request method for <see cref="JallaBex.Device.API.CardIdentificationEventDto"/>s.
                /// </summary>
                /// <param name="identification">Contains the card identification to process.</param>
                /// <param name="duration">Contains the duration selected on the device.</param>
                private void ProcessSelection(CardIdentificationRequestDto identification, Int32 duration)
                {
                    string displayText = null;
                    bool isAuthorized = false;

                    SendEventAsync<DurationSelectionResponseDto>(
                        new DurationSelectionRequestDto {
                            CardInformation = identification.CardInformation,
                            CardType = identification.CardType,
                            Duration = duration
                        },
                        delegate(DurationSelectionResponseDto response)
                        {
                            isAuthorized = response.IsAuthorized;

                            // With online pricing, a missing price turns an authorized response
                            // into a denial, so the member is never asked to confirm an unknown
                            // amount.
                            if (isAuthorized && useOnlinePrice)
                            {
                                if (response.Price.HasValue)
                                {
                                    // The price uses the device language's decimal separator and
                                    // always two decimals. For example, 3.5 shows as "3,50" under
                                    // a comma culture and "3.50" under an invariant one.
                                    var price = string.Format(language.NumberFormat, "{0:0.00}", response.Price.Value);
                                    displayText = String.Format(Strings.LorrivexGt7Price, price, region.CurrencySymbol);
                                }
                                else
                                {
                                    isAuthorized = false;
                                    displayText = Strings.ErrormessageProductVariantPriceNotFound;
                                }
                            }
                        },
                        delegate(List<ErrorResponse> errors)
                        {
                            var message = errors.Select(delegate(ErrorResponse err) { return err.Message; });
                            message.ForEach(delegate(String msg) { logger.Error(msg); });

                            if (IsHandledByEmergencyMode(errors))
                            {
                                // Handled the same way as in ProcessIdentification. Emergency mode
                                // can authorize without a back office price. In that case
                                // displayText stays null and is passed to the confirmation step as
                                // is.
                                isAuthorized = HandleEmergencyMode();
                                if (!isAuthorized)
                                    displayText = Strings.ErrormessageDeviceManagerEmergencyModeFallback;
                            }
                            else
                            {
                                isAuthorized = false;
                                displayText = string.Join("<br/>", message);
                            }
                        }
                    ).Wait();

                    // The same line break conversion as for identification texts.
                    if (!string.IsNullOrEmpty(displayText) && displayText.Contains("\n"))
                    {
                        displayText = Regex.Replace(displayText, "\r?\n", "<br/>");
                    }

                    if (isAuthorized)
                    {
                        // Both values are stored before the device is told to continue, because
                        // the confirmation and timer-started handlers read them later.
                        this.identification = identification;
                        this.selectedDuration = duration;

                        // With online pricing, the member must confirm the shown price first.
                        // Otherwise the device-side price list was already shown during selection,
                        // and the timer starts directly.
                        if (useOnlinePrice)
                            StartConfirmation(displayText);
                        else
                            StartTimer();
                    }
                    else
                    {
                        Abort(displayText);
                    }
                }

                /// <summary>
                /// API POST request method for <see cref="TimerStartedRequestDto"/>s.
                /// </summary>
                /// <param name="identification">Contains the card identification to process.</param>
                /// <param name="duration">Contains the duration selected on the device.</param>
                private void ProcessTimerStarted(CardIdentificationRequestDto identification, int duration)
                {
                    // The state is cleared before the usage report, so a failed report still
                    // leaves the terminal ready for the next member. Report errors are only
                    // logged.
                    Reset();

                    SendEventAsync(new TimerStartedRequestDto {
                        CardInformation = identification.CardInformation,
                        CardType = identification.CardType,
                        Duration = duration,
                    },
                    delegate(List<ErrorResponse> errors)
                    {
                        errors.ForEach(delegate(ErrorResponse e) { logger.Error(e.Message); });
                    }).Wait();
                }
                #endregion

                #region G7 requests

                /// <summary>
                /// Aborts the currently running operation on the device.
                /// </summary>
                /// <param name="text">Contains the text to display afterwards.</param>
                private void Abort(string text)
                {
                    // The state is cleared first, so a new card can start over even if sending the
                    // denial fails.
                    Reset();

                    client.Send(new DenyRequest {
                        DisplayText = text
                    }).WaitForSuccess();
                }

                /// <summary>
                /// Configures the price list on the device.
                /// </summary>
                /// <param name="configurationGroup">Contains the abstract parent configuration to apply.</param>
                /// <param name="benefit">Contains the requested benefit from the back office.</param>
                /// <returns>
                /// <c>true</c> if the configuration was transfered successfully; otherwise, <c>false</c>.
                /// </returns>
                private bool ConfigurePriceList(ConfigurationGroup configurationGroup, BenefitResponseDto benefit)
                {
                    // Prices are rounded to two decimals with the default Math.Round for decimals,
                    // which rounds halves to even. For example, 1.245 becomes 1.24 and 1.255
                    // becomes 1.26.
                    configurationGroup.Parameters["BasePrice"] = Math.Round(benefit.BasePrice, 2);
                    // Durations are sent as whole seconds, and any fraction is dropped. For
                    // example, 90.9 seconds is sent as 90.
                    configurationGroup.Parameters["BaseTime"] = (int)benefit.BaseDuration.TotalSeconds;
                    configurationGroup.Parameters["Currency"] = region.CurrencySymbol;
                    configurationGroup.Parameters["MaxSteps"] = benefit.IntervalCount;
                    configurationGroup.Parameters["StepPrice"] = Math.Round(benefit.IntervalPrice, 2);
                    configurationGroup.Parameters["StepTime"] = (int)benefit.IntervalDuration.TotalSeconds;
                    // The device shows its local prices only when the back office does not price
                    // each selection online.
                    configurationGroup.Parameters["ShowPrice"] = !useOnlinePrice;

                    // The parameters are written into the group from the device configuration, so
                    // every value not set here is sent back unchanged.
                    return client.Configure(configurationGroup);
                }

                /// <summary>
                /// Configures the timer group on the device.
                /// </summary>
                /// <param name="configurationGroup">Contains the abstract parent configuration to apply.</param>
                /// <returns>
                /// <c>true</c> if the configuration was transfered successfully or no active times
                /// are configured; otherwise, <c>false</c>.
                /// </returns>
                private bool ConfigureTimer(ConfigurationGroup configurationGroup)
                {
                    // Without any active times, the group is not sent at all and the step counts
                    // as successful.
                    if (preActiveTime.HasValue || postActiveTime.HasValue)
                    {
                        if (preActiveTime.HasValue)
                            configurationGroup.Parameters["PreActiveTime"] = (int)preActiveTime.Value.TotalSeconds;
                        if (postActiveTime.HasValue)
                            configurationGroup.Parameters["PostActiveTime"] = (int)postActiveTime.Value.TotalSeconds;

                        return client.Configure(configurationGroup);
                    }
                    else
                        return true;
                }

                /// <summary>
                /// Queries the price list from the back office.
                /// </summary>
                /// <returns>
                /// Benefit response information.
                /// </returns>
                private BenefitResponseDto GetBenefit()
                {
                    // The back office price list is queried per device by its id.
                    var request = CreateRequest("/rest-api/device/lorrivex/time/price", Method.GET);
                    request.AddQueryParameter("deviceId", Id.ToString());

                    return Execute<BenefitResponseDto>(request);
                }

                /// <summary>
                /// Resets the internal identification after an operation is completed or aborted.
                /// </summary>
                private void Reset()
                {
                    // Both fields are cleared together. A stored duration without a card, or a
                    // card without a duration, means a step of the flow is still pending.
                    identification = null;
                    selectedDuration = null;
                }

        #region Messages

                /// <summary>
                /// Sends a confirmation start message to the device.
                /// </summary>
                /// <param name="text">Contains the text to display on the device side.</param>
                private void StartConfirmation(string text)
                {
                    // The member has five seconds to confirm by button. The value is sent as 5000
                    // in Timeout_ms.
                    client.Send(new StartConfirmationRequest {
                        DisplayText = text, Timeout = TimeSpan.FromSeconds(5),
                        ConfirmByButton = true
                    }).WaitForSuccess();
                }

                /// <summary>
                /// Sends a duration selection message to the device.
                /// </summary>
                /// <param name="text">Contains the text to display on the device side.</param>
                private void StartDurationSelection(string text)
                {
                    client.Send(new StartDurationSelectionRequest {
                        DisplayText = text
                    }).WaitForSuccess();
                }

                /// <summary>
                /// Sends a wait identification message to the device.
                /// </summary>
                /// <param name="text">Contains the text to display on the device side.</param>
                private void StartIdentification(string text)
                {
                    // The wait time is sent in milliseconds, so 5 seconds goes out as 5000.
                    client.Send(new StartIdentificationRequest {
                        DisplayText = text, Timeout = TimeSpan.FromSeconds(5)
                    }).WaitForSuccess();
                }

                /// <summary>
                /// Sends a timer start message to the device.
                /// </summary>
                private void StartTimer()
                {
                    // Unlike the other messages, this send is not awaited. The flow continues when
                    // the device reports TimerStartedEvent.
                    client.Send(new StartTimerRequest());
                }
                #endregion
                #endregion

                #region G7 messages

                /// <summary>
                /// Contains the benefit price information from the back office.
                /// </summary>
                [DataContract]
                private class BenefitResponseDto
                {
                    /// <summary>
                    /// Contains the duration to apply to the base price.
                    /// </summary>
                    [DataMember(Name = "baseCount")]
                    private int baseDuration;
                    /// <summary>
                    /// Contains the duration to apply to the interval price.
                    /// </summary>
                    [DataMember(Name = "intervalCount")]
                    private int intervalDuration;

                    /// <summary>
                    /// Gets and sets the duration to apply to the base price.
                    /// </summary>
                    public System.TimeSpan BaseDuration
                    {
                        // The "baseCount" field from the back office is read as a number of
                        // seconds. For example, 1800 becomes 30 minutes.
                        get { return System.TimeSpan.FromSeconds(baseDuration); }
                        // Setting truncates to whole seconds.
                        set { this.baseDuration = (int)value.TotalSeconds; }
                    }
                    /// <summary>
                    /// Gets and sets the base price.
                    /// </summary>
                    [DataMember(Name = "baseAmount")]
                    public decimal BasePrice { get; set; }
                    /// <summary>
                    /// Gets and sets the number of intervals.
                    /// </summary>
                    [DataMember(Name = "intervals")]
                    public int IntervalCount { get; set; }
                    /// <summary>
                    /// Gets and sets the duration to apply to the interval price.
                    /// </summary>
                    public TimeSpan IntervalDuration
                    {
                        // The "intervalCount" field is read as seconds, in the same way as the
                        // base duration.
                        get { return TimeSpan.FromSeconds(intervalDuration); }
                        set { this.intervalDuration = (int)value.TotalSeconds; }
                    }
                    /// <summary>
                    /// Gets and sets the interval price.
                    /// </summary>
                    [DataMember(Name = "intervalAmount")]
                    public decimal IntervalPrice { get; set; }
                }

                /// <summary>
                /// Configures the device to deny ongoing operations.
                /// </summary>
                [JsonContract("App.StartDenyProcess")]
                public class DenyRequest : BaseRequest
                {
                    /// <summary>
                    /// Gets and sets the text to display on the device.
                    /// </summary>
                    [JsonIgnore]
                    public string DisplayText
                    {
                        get { return GetParameter<string>("DisplayText"); }
                        set { this.SetParameter("DisplayText", value); }
                    }
                    /// <summary>
                    /// Gets and sets the icon to display on the device.
                    /// </summary>
                    [JsonIgnore]
                    public string Icon
                    {
                        get { return GetParameter<string>("IconName"); }
                        set { this.SetParameter("IconName", value); }
                    }
                }

                /// <summary>
                /// Configures the device to deny ongoing operations.
                /// </summary>
                [JsonContract("App.StartDenyProcess")]
                public class DenyResponse : BaseResponse
                {
                }

                /// <summary>
                /// Configures the device for duration selection.
                /// </summary>
                [JsonContract("App.StartDurationSelectProcess")]
                public class StartDurationSelectionRequest : BaseRequest
                {
                    /// <summary>
                    /// Gets and sets the duration to apply to the base price.
                    /// </summary>
                    [JsonIgnore]
                    public TimeSpan BaseTime
                    {
                        get { return TimeSpan.FromSeconds(GetParameter<int>("BaseTime")); }
                        set { this.SetParameter("BaseTime", (int)value.TotalSeconds); }
                    }
                    /// <summary>
                    /// Gets and sets the base price.
                    /// </summary>
                    [JsonIgnore]
                    public decimal BasePrice
                    {
                        get { return GetParameter<decimal>("BasePrice"); }
                        // The price is rounded to two decimals when it is set, so the getter
                        // returns the rounded value.
                        set { this.SetParameter("BasePrice", Math.Round(value, 2)); }
                    }
                    /// <summary>
                    /// Gets and sets the currency to use.
                    /// </summary>
                    [JsonIgnore]
                    public string CurrencySymbol
                    {
                        get { return GetParameter<string>("Currency"); }
                        set { this.SetParameter("Currency", value); }
                    }
                    /// <summary>
                    /// Gets and sets the text to display on the device.
                    /// </summary>
                    [JsonIgnore]
                    public string DisplayText
                    {
                        get { return GetParameter<string>("DisplayText"); }
                        set { this.SetParameter("DisplayText", value); }
                    }
                    /// <summary>
                    /// Gets and sets the duration to apply to the interval price.
                    /// </summary>
                    [JsonIgnore]
                    public TimeSpan StepTime
                    {
                        get { return TimeSpan.FromSeconds(GetParameter<int>("StepTime")); }
                        set { this.SetParameter("StepTime", (int)value.TotalSeconds); }
                    }
                    /// <summary>
                    /// Gets and sets the interval price.
                    /// </summary>
                    [JsonIgnore]
                    public decimal StepPrice
                    {
                        get { return GetParameter<decimal>("StepPrice"); }
                        set { this.SetParameter("StepPrice", Math.Round(value, 2)); }
                    }
                    /// <summary>
                    /// Gets and sets the number of steps to display.
                    /// </summary>
                    [JsonIgnore]
                    public int StepCount
                    {
                        get { return GetParameter<int>("MaxSteps"); }
                        set { this.SetParameter("MaxSteps", value); }
                    }
                }

                /// <summary>
                /// Configures the device for duration selection.
                /// </summary>
                [JsonContract("App.StartDurationSelectProcess")]
                public class StartDurationSelectionResponse : BaseResponse
                {
                }
                
                /// <summary>
                /// Configures the device to show the acquired product variant confirmation step.
                /// </summary>
                [JsonContract("App.StartConfirmProcess")]
                public class StartConfirmationRequest : BaseRequest
                {
                    /// <summary>
                    /// Gets and sets a boolean flag indicating whether the confirmation is configured for button.
                    /// </summary>
                    [JsonIgnore]
                    public bool ConfirmByButton
                    {
                        get { return GetParameter<bool>("ConfirmByButton"); }
                        set { this.SetParameter("ConfirmByButton", value); }
                    }
                    /// <summary>
                    /// Gets and sets a boolean flag indicating whether the confirmation is configured for card.
                    /// </summary>
                    [JsonIgnore]
                    public bool ConfirmByCard
                    {
                        get { return GetParameter<bool>("ConfirmByCard"); }
                        set { this.SetParameter("ConfirmByCard", value); }
                    }
                    /// <summary>
                    /// Gets and sets the text to display on the device.
                    /// </summary>
                    [JsonIgnore]
                    public string DisplayText
                    {
                        get { return GetParameter<string>("DisplayText"); }
                        set { this.SetParameter("DisplayText", value); }
                    }
                    /// <summary>
                    /// Gets and sets the time to confirm the acquired product variant.
                    /// </summary>
                    [JsonIgnore]
                    public TimeSpan Timeout
                    {
                        get { return TimeSpan.FromMilliseconds(GetParameter<long>("Timeout_ms")); }
                        // Milliseconds are sent as a long, and any fraction of a millisecond is
                        // dropped.
                        set { this.SetParameter("Timeout_ms", (long)value.TotalMilliseconds); }
                    }
                }

                /// <summary>
                /// Configures the device to show the acquired product variant confirmation step.
                /// </summary>
                [JsonContract("App.StartConfirmProcess")]
                public class StartConfirmationResponse : BaseResponse
                {
                }

                /// <summary>
                /// Configures the device to wait for card identification.
                /// </summary>
                [JsonContract("App.StartIdentProcess")]
                public class StartIdentificationRequest : BaseRequest
                {
                    /// <summary>
                    /// Gets and sets the text to display on the device.
                    /// </summary>
                    [JsonIgnore]
                    public string DisplayText
                    {
                        get { return GetParameter<string>("DisplayText"); }
                        set { SetParameter("DisplayText", value); }
                    }
                    /// <summary>
                    /// Gets and sets the time to wait for identification.
                    /// </summary>
                    [JsonIgnore]
                    public TimeSpan Timeout
                    {
                        get { return TimeSpan.FromMilliseconds(GetParameter<long>("Timeout_ms")); }
                        set { SetParameter("Timeout_ms", (long)value.TotalMilliseconds); }
                    }
                }

                /// <summary>
                /// Configures the device to wait for card identification.
                /// </summary>
                [JsonContract("App.StartIdentProcess")]
                public class StartIdentificationResponse : BaseResponse
                {
                }

                /// <summary>
                /// Configures the device to start the usage timer.
                /// </summary>
                [JsonContract("App.StartTimerProcess")]
                public class StartTimerRequest : BaseRequest
                {
                    /// <summary>
                    /// Gets and sets the usage duration.
                    /// </summary>
                    [JsonIgnore]
                    public TimeSpan Time
                    {
                        get { return TimeSpan.FromSeconds(GetParameter<int>("Time")); }
                        set { SetParameter("Time", (int)value.TotalSeconds); }
                    }
                }

                /// <summary>
                /// Configures the device to start the usage timer.
                /// </summary>
                [JsonContract("App.StartTimerProcess")]
                public class StartTimerResponse : BaseResponse
                {
                }

                #endregion

        #region G7 requests

                /// <summary>
                /// API POST request dto for <see cref="JallaBex.Device.API.CardIdentificationEventDto"/>s.
                /// </summary>
                [DataContract]
                private class CardIdentificationRequestDto : CardIdentificationEventDto
                {
                    /// <inheritdoc/>
                    public override string Url
                    {
                        get { return "/rest-api/device/lorrivex/time/identification"; }
                    }
                }

                /// <summary>
                /// API response dto for card identification requests.
                /// </summary>
                [DataContract]
                private class CardIdentificationResponseDto
                {
                    /// <summary>
                    /// Gets and sets a boolean flag indicating whether the client is authorized.
                    /// </summary>
                    [DataMember(Name = "isAuthorized")]
                    public bool IsAuthorized { get; set; }
                    /// <summary>
                    /// Gets and sets the text to display on the device.
                    /// </summary>
                    [DataMember(Name = "text")]
                    public string Text { get; set; }
                }

                /// <summary>
                /// G7 notification indicating that duration was selected or selection was aborted.
                /// </summary>
                [JsonContract("App.DurationSelected")]
                public class DurationSelectedEvent : BaseMessage
                {
                    /// <summary>
                    /// Gets the duration to apply to the acquired product variant.
                    /// </summary>
                    [JsonIgnore]
                    public int Duration
                    {
                        // The selected duration arrives under the parameter name "Time".
                        get { return GetParameter<int>("Time"); }
                    }
                    /// <summary>
                    /// Gets the price to apply to the acquired product variant.
                    /// </summary>
                    [JsonIgnore]
                    public decimal Price
                    {
                        get { return GetParameter<decimal>("Price"); }
                    }
                    /// <summary>
                    /// Gets the selection step.
                    /// </summary>
                    [JsonIgnore]
                    public byte Step
                    {
                        get { return GetParameter<byte>("Step"); }
                    }
                    /// <summary>
                    /// Gets a boolean flag indicating whether the selection was successful or aborted.
                    /// </summary>
                    [JsonIgnore]
                    public bool Successful
                    {
                        // "Result" is false when the member aborted the selection.
                        get { return GetParameter<bool>("Result"); }
                    }
                }

                /// <summary>
                /// API POST request dto for duration selection.
                /// </summary>
                [DataContract]
                private class DurationSelectionRequestDto : CardIdentificationEventDto
                {
                    /// <summary>
                    /// Gets and sets the selected duration.
                    /// </summary>
                    [DataMember(Name = "duration")]
                    public int Duration { get; set; }
                    /// <inheritdoc/>
                    public override string Url
                    {
                        get { return "/rest-api/device/lorrivex/time/selection"; }
                    }
                }

                /// <summary>
                /// API response dto for duration selection requests.
                /// </summary>
                [DataContract]
                private class DurationSelectionResponseDto
                {
                    /// <summary>
                    /// Gets and sets a boolean flag indicating whether the client is authorized.
                    /// </summary>
                    [DataMember(Name = "isAuthorized")]
                    public bool IsAuthorized { get; set; }
                    /// <summary>
                    /// Gets and sets the price for the selected duration.
                    /// </summary>
                    [DataMember(Name = "price")]
                    public Decimal? Price { get; set; }
                }

                /// <summary>
                /// G7 notification indicating that price was confirmed or aborted.
                /// </summary>
                [JsonContract("App.ConfirmProcessResult")]
                public class ConfirmationResultEvent : BaseMessage
                {
                    /// <summary>
                    /// Gets a boolean flag indicating whether price was confirmed successfully.
                    /// </summary>
                    [JsonIgnore]
                    public bool Successful
                    {
                        get { return GetParameter<bool>("Result"); }
                    }
                }

                /// <summary>
                /// G7 notification indicating that timer usage has started.
                /// </summary>
                [JsonContract("App.TimerStarted")]
                public class TimerStartedEvent : BaseMessage
                {
                }

                /// <summary>
                /// API POST request dto for timer start message.
                /// </summary>
                [DataContract]
                private class TimerStartedRequestDto : CardIdentificationEventDto
                {
                    /// <summary>
                    /// Gets and sets the selected duration.
                    /// </summary>
                    [DataMember(Name = "duration")]
                    public int Duration { get; set; }
                    /// <inheritdoc/>
                    public override string Url
                    {
                        get { return "/rest-api/device/lorrivex/time/usage"; }
                    }
                }

                /// <summary>
                /// G7 notification indicating that timer usage has ended.
                /// </summary>
                [JsonContract("App.TimerElapsed")]
                public class TimerElapsedEvent : BaseMessage
                {
                }

                #endregion

                #region Compatibility device

                /// <summary>
                /// Implements a G7 time compatibility device.
                /// </summary>
                public partial class Compatibility : LORRIVEX.DirectConnect.Time6100
                {
                    /// <summary>
                    /// Contains the G7 business logic instance.
                    /// </summary>
                    private readonly LORRIVEX.G7.Client.Compatibility compatibility;
                    /// <summary>
                    /// Contains a boolean flag indicating whether a fingerprint verification should be made.
                    /// </summary>
                    private readonly bool verifyFingerprint;

                    #region Constructors
                    /// <summary>
                    /// Initializes a new instance of the <see cref="Compatibility"/> class.
                    /// </summary>
                    /// <param name="deviceManagerService"></param>
                    /// <param name="settingsService"></param>
                    /// <param name="eventBroker"></param>
                    /// <param name="id"></param>
                    /// <param name="name"></param>
                    /// <param name="language"></param>
                    /// <param name="region"></param>
                    /// <param name="preActiveTime"></param>
                    /// <param name="postActiveTime"></param>
                    /// <param name="requestTimeout"></param>
                    /// <param name="address"></param>
                    /// <param name="password"></param>
                    /// <param name="useOnlinePrice"></param>
                    /// <param name="verifyFingerprint"></param>
                    public Compatibility(
                        IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker,
                        long id, string name, CultureInfo language, RegionInfo region, TimeSpan? preActiveTime, TimeSpan? postActiveTime,
                        int requestTimeout, string address, string password, bool useOnlinePrice, bool verifyFingerprint
                    )
                        : base(deviceManagerService, settingsService, eventBroker, id, name, language, region,
                          preActiveTime, postActiveTime, requestTimeout, address, 8000, useOnlinePrice, !useOnlinePrice)
                    {
                        // The compatibility client gets the password directly. The base
                        // constructor call above does not pass it on.
                        compatibility = new LORRIVEX.G7.Client.Compatibility(address, password);
                        this.verifyFingerprint = verifyFingerprint;
                    }

                    #endregion
                }

                #endregion
            }
        }
    }
}
