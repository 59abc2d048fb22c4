/*
 * Bridges a LORRIVEX vending terminal's requests to a REST backend. Once RegisterReceiver
 * subscribes the handlers for this device's UniqueDeviceId, each card identification, product
 * vending, end-of-vend or revalue request goes through the same steps.
 * CreateCardIdentificationEvent turns it into a DTO and SendEventAsync sends that DTO. A success
 * or error callback fills a response, which then goes back through client.Send. Two kinds of
 * revalue go through SendRevalueRequest, which retries forever with a growing delay: revalues
 * whose errors IsHandledByEmergencyMode accepts, and revalue bookings announced by
 * BookingsAvailableNotification. Flags set in the constructor control credit capping, price texts
 * and booking processing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Events;
using JallaBex.Exceptions;
using JallaBex.Support;
using static JallaBex.Support.RetryPolicy;
using JsonIgnoreAttribute = Newtonsoft.Json.JsonIgnoreAttribute;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;
using System.Text.RegularExpressions;
using log4net;
using JallaBex.Device.Manager.Resources;
using System.Globalization;
using JallaBex.Rest;
using JallaBex.API;
using RestSharp;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
            public abstract partial class Vending : FL
            {
                /// <summary>
                /// Status byte sent in RevalueResponse when the backend accepted the revalue or
                /// when it was queued for retry.
                /// </summary>
                private const byte REVALUE_OK = 0x00;
                /// <summary>
                /// Status byte sent in RevalueResponse when the backend refused the revalue and
                /// emergency mode does not take it over.
                /// </summary>
                private const byte REVALUE_DENIED = 0xff;

                /// <summary>
                /// When false, the identification response carries the product-choose text.
                /// </summary>
                protected readonly bool useCredits;
                /// <summary>
                /// Upper bound on the money reported to the terminal; null means no cap (see
                /// GetCreditValue).
                /// </summary>
                protected readonly decimal? creditLimit;
                /// <summary>
                /// When true, an allowed vending response carries a formatted price text.
                /// </summary>
                protected readonly bool useOnlinePrice;
                /// <summary>
                /// Gates the processing of booking notifications; when false,
                /// BookingsAvailableNotification is ignored.
                /// </summary>
                protected readonly bool isRevalueAllowed;
                /// <summary>
                /// Supplies the number format used for the price text.
                /// </summary>
                protected readonly CultureInfo language;
                /// <summary>
                /// Supplies the ISO currency symbol appended to the price text.
                /// </summary>
                protected readonly RegionInfo region;

                protected Vending(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, CultureInfo language, RegionInfo region, int requestTimeout, string address, uint port, bool useCredits, decimal? creditLimit, bool useOnlinePrice, bool isRevalueAllowed) : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
                {
                    // OpenRequest describes the terminal's network endpoint (address and TCP port)
                    // under this device's unique id.
                    OpenRequest = new DC.AddFunlineDeviceRequest { UniqueDeviceId = UniqueDeviceId, DeviceType = LORRIVEXDeviceType.LORRIVEXVending6100, RemoteLocation = address, TcpPort = port };
                    this.useCredits = useCredits;
                    this.creditLimit = creditLimit;
                    this.useOnlinePrice = useOnlinePrice;
                    this.isRevalueAllowed = isRevalueAllowed;
                    this.language = language;
                    this.region = region;
                }

                protected override void RegisterReceiver(string uniqueDeviceId)
                {
                    // The base registrations run first, then the five vending handlers, each
                    // filtered so that only messages carrying this device's UniqueDeviceId reach
                    // it.
                    base.RegisterReceiver(uniqueDeviceId);

                    RegisterReceiver<BookingsAvailableNotification>
                    (
                        LORRIVEXVending_BookingsAvailableNotification,
                        e => e.UniqueDeviceId == uniqueDeviceId
                    );

                    RegisterReceiver<CardIdentificationRequest>
                    (
                        LORRIVEXVending_CardIdentificationRequested,
                        e => e.UniqueDeviceId == uniqueDeviceId
                    );

                    RegisterReceiver<ProductVendingRequest>
                    (
                        LORRIVEXVending_ProductVendingRequested,
                        e => e.UniqueDeviceId == uniqueDeviceId
                    );

                    RegisterReceiver<EndOfVendRequest>
                    (
                        LORRIVEXVending_VendingEnded,
                        e => e.UniqueDeviceId == uniqueDeviceId
                    );

                    RegisterReceiver<RevalueRequest>
                    (
                        LORRIVEXVending_RevalueRequested,
                        e => e.UniqueDeviceId == uniqueDeviceId
                    );
                }

                /// <summary>
                /// Turns revalue bookings into backend revalues; only Revalue and OfflineRevalue
                /// entries are forwarded, and any other type is logged as fatal and skipped.
                /// </summary>
                private void LORRIVEXVending_BookingsAvailableNotification(BookingsAvailableNotification notification)
                {
                    if (isRevalueAllowed)
                    {
                        // At most 100 entries are requested per notification.
                        List<BookingEntry> bookingEntries = client.Send<GetBookingsResponse>(new GetBookingsRequest { Limit = 100, UniqueDeviceId = UniqueDeviceId}).WaitForSuccess().BookingEntries;
                        logger.DebugFormat("Received {0} booking entries", bookingEntries.Count);
                        foreach (BookingEntry bookingEntry in bookingEntries)
                        {
                            if (bookingEntry.EventType == BookingType.Revalue || bookingEntry.EventType == BookingType.OfflineRevalue)
                            {
                                // The booking id becomes the transaction id, so the backend
                                // receives the same identifier the terminal used for the booking.
                                Guid transactionId = bookingEntry.Id.ToGuid();
                                logger.DebugFormat("Received revalue booking entry for card '{0}' and amount '{1:0.00}' (transaction={2})", bookingEntry.CardNumber, bookingEntry.ProductPrice, transactionId);
                                SendRevalueRequest(bookingEntry.CardNumber, bookingEntry.ProductPrice, transactionId);
                            }
                            else
                            {
                                logger.FatalFormat("Booking entry '{0}' with unsupported type '{1}'", bookingEntry.Id, bookingEntry.EventType);
                            }
                        }
                    }
                }

                /// <summary>
                /// Answers a card identification. A refusal or a backend error becomes
                /// RejectionCode 0x01, because this response type throws on IsAuthorized. When
                /// authorized, the response carries the reported money, capped by the credit limit,
                /// and the age if one is given.
                /// </summary>
                private async void LORRIVEXVending_CardIdentificationRequested(CardIdentificationRequest request)
                {
                    var identificationRequest = CreateCardIdentificationEvent<CardIdentificationRequestDto>(request);

                    logger.DebugFormat("Requested identification for card '{0}'", identificationRequest.ToString());

                    var result = new CardIdentificationResponse { RequestId = request.Id };
                    await SendEventAsync<CardIdentificationResponseDto>(identificationRequest, response =>
                    {
                        if (!(response.IsAuthorized))
                        {
                            result.RejectionCode = 0x01; //Rejected by backend
                            return;
                        }

                        if (!useCredits)
                        {
                            result.Texts = Strings.LorrivexVendingProductChoose;
                        }

                        // Requires availableCash in an authorized response; reading Value on an
                        // empty nullable throws.
                        result.AvailableMoney = GetCreditValue(response.AvailableMoney.Value);

                        if (response.PersonAge.HasValue)
                        {
                            result.PersonAge = response.PersonAge.Value;
                        }
                    }, errors =>
                    {
                        result.RejectionCode = 0x01; //Rejected by backend

                        // The messages are joined with ";" so that the terminal gets the same
                        // separator used for line breaks below.
                        var messages = errors.Select(err => err.Message);
                        messages.ForEach(message => logger.Error(message));
                        result.Texts = string.Join(";", messages);
                    });

                    //Replace Linebreaks with ';'
                    if (!string.IsNullOrEmpty(result.Texts))
                    {
                        if (result.Texts.Contains("\n"))
                        {
                            // Normalizes line breaks to the terminal's ";" separator and
                            // guarantees a trailing ";"; for example, "A\r\nB" becomes "A;B;".
                            // Null or empty text is left unchanged.
                            result.Texts = Regex.Replace(result.Texts, "\r?\n", ";");
                        }
                        if (!result.Texts.EndsWith(";"))
                        {
                            result.Texts += ";";
                        }
                    }
                    //Set always to normal card type
                    result.MediaType = MediaType.NormalCard;
                    //Set no special pricing model
                    result.PricingModel = PricingModel.VMCDefaultPrices;
                    client.Send(result);
                }

                /// <summary>
                /// Answers a product selection. ProductAllowed mirrors the backend's IsAuthorized,
                /// and any backend error forces it to false, so the terminal refuses the product
                /// whenever the backend cannot be reached or reports an error.
                /// </summary>
                private async void LORRIVEXVending_ProductVendingRequested(ProductVendingRequest request)
                {
                    var productVendingRequest = CreateCardIdentificationEvent<ProductVendingRequestDto>(request);

                    logger.DebugFormat("Requested vending for card '{0}' and product '{1}' with price '{2}'", productVendingRequest.ToString(), request.ProductId, request.Price);

                    var result = new ProductVendingResponse { RequestId = request.Id };
                    // The ushort product id is sent to the backend as text.
                    productVendingRequest.ProductId = request.ProductId.ToString();
                    await SendEventAsync<ProductVendingResponseDto>(productVendingRequest, response =>
                    {
                        result.ProductAllowed = response.IsAuthorized;
                        if (result.ProductAllowed)
                        {
                            if (useOnlinePrice)
                            {
                                result.Texts = GetDisplayText(response);
                            }
                            // Money is capped by GetCreditValue, and the backend price is passed
                            // on as OnlineProductPrice; both read Value, so the backend must
                            // supply them when authorizing.
                            result.AvailableMoney = GetCreditValue(response.AvailableMoney.Value);
                            result.OnlineProductPrice = response.Price.Value;
                        }
                    }, errors =>
                    {
                        result.ProductAllowed = false;
                        errors.ForEach(e => logger.Error(e.Message));
                    });

                    //Replace Linebreaks with ';'
                    if (!string.IsNullOrEmpty(result.Texts))
                    {
                        // Uses the same line-break normalization as the identification handler.
                        if (result.Texts.Contains("\n"))
                        {
                            result.Texts = Regex.Replace(result.Texts, "\r?\n", ";");
                        }
                        if (!result.Texts.EndsWith(";"))
                        {
                            result.Texts += ";";
                        }
                    }
                    client.Send(result);
                }

                /// <summary>
                /// Confirms the end of a vend. The terminal's own status is echoed back, and only a
                /// Successfull vend is reported to the backend. A backend error replaces the status
                /// with 0x02 so the terminal learns the rebooking failed.
                /// </summary>
                private async void LORRIVEXVending_VendingEnded(EndOfVendRequest request)
                {
                    var endOfVendRequest = CreateCardIdentificationEvent<EndOfVendRequestDto>(request);

                    logger.DebugFormat("Vending ended for card '{0}' and product '{1}' with status: '{2}'", endOfVendRequest.ToString(), request.ProductId, request.Status);

                    var result = new EndOfVendResponse { RequestId = request.Id, StatusCode = (byte)request.Status };
                    if(request.Status == VendingStatus.Successfull)
                    {
                        endOfVendRequest.ProductId = request.ProductId.ToString();
                        await SendEventAsync(endOfVendRequest, errors =>
                        {
                            result.StatusCode = 0x02; //Rebooking failed
                            errors.ForEach(e => logger.Error(e.Message));
                        });
                    }

                    client.Send(result);
                }

                /// <summary>
                /// Forwards a terminal revalue, using the terminal's request id as the transaction
                /// id. Any error that IsHandledByEmergencyMode accepts is handed to
                /// SendRevalueRequest, and the terminal still gets REVALUE_OK. Any other error
                /// yields REVALUE_DENIED.
                /// </summary>
                private async void LORRIVEXVending_RevalueRequested(RevalueRequest request)
                {
                    var cardInformation = CreateCardIdentificationEvent<RevalueRequestDto>(request);

                    logger.DebugFormat("Requested revalue for card '{0}' and amount '{1:0.00}' (transaction={2})", cardInformation.ToString(), request.RevalueAmount, request.Id);

                    var result = new RevalueResponse {RequestId = request.Id};
                    cardInformation.TransactionId = request.Id;
                    cardInformation.Amount = request.RevalueAmount;
                    await SendEventAsync(cardInformation, response =>
                    {
                        result.StatusCode = REVALUE_OK;
                    }, errors =>
                    {
                        var messages = errors.Select(err => err.Message);
                        messages.ForEach(message => logger.Error(message));

                        //Check if emergency mode
                        if (IsHandledByEmergencyMode(errors))
                        {
                            // The same card, amount and request id are reused, so the retried
                            // revalue keeps the original transaction id.
                            SendRevalueRequest(request.CardNumber, request.RevalueAmount, request.Id);
                            result.StatusCode = REVALUE_OK;
                            return;
                        }

                        result.StatusCode = REVALUE_DENIED;
                    });

                    client.Send(result);
                }

                /// <summary>
                /// Caps the reported money at creditLimit; for example, 50 available with a limit
                /// of 20 gives 20, and without a limit it gives 50.
                /// </summary>
                private decimal GetCreditValue(decimal availableMoney)
                {
                    return creditLimit.HasValue ? Math.Min(availableMoney, creditLimit.Value) : availableMoney;
                }

                private string GetDisplayText(ProductVendingResponseDto response)
                {
                    // Formats with two decimals in the configured language, so 2.5 becomes "2,50"
                    // under a culture using a comma separator. The result is then placed into the
                    // LorrivexVendingPrice template together with the region's ISO currency
                    // symbol.
                    string price = string.Format(language.NumberFormat, "{0:0.00}", response.Price);
                    return string.Format(Strings.LorrivexVendingPrice, price, region.ISOCurrencySymbol);
                }

                private void SendRevalueRequest(string cardNumber, decimal amount, Guid transactionId)
                {
                    // Builds a retry policy whose Handle predicate selects exceptions by
                    // IsHandledByEmergencyMode and logs each selected failure with its stack
                    // trace.
                    new Builder().Handle<Exception>(ex => IsHandledByEmergencyMode(ex), (ex) =>
                    {
                        logger.ErrorFormat("Error sending revalue for card '{0}' and amount '{1:0.00}' (transaction={2})", cardNumber, amount, transactionId);
                        logger.Error(ex.GetStackTraceAsString());
                    })
                    .WaitAndRetryForever((attempt) =>
                    {
                        // The delay grows by attempt: below 10 it is 1 s, 10–14 gives 10 s, 15–24
                        // gives 1 min, and 25 or more gives 5 min. The checks go from the highest
                        // threshold down, so each attempt takes its first match.
                        if (attempt >= 25)
                        {
                            return TimeSpan.FromMinutes(5);
                        }

                        if (attempt >= 15)
                        {
                            return TimeSpan.FromMinutes(1);
                        }

                        if (attempt >= 10)
                        {
                            return TimeSpan.FromSeconds(10);
                        }

                        return TimeSpan.FromSeconds(1);
                    },
                    (exception, retry) =>
                    {
                        logger.TraceFormat("Sending revalue attempt {0} failed! Waiting {1}ms...", retry.Attempt, retry.Delay.TotalMilliseconds);
                    })
                    .RetryAsync(() => SendEventAsync(new RevalueRequestDto { CardInformation = cardNumber, CardType = CardType.Number, TransactionId = transactionId, Amount = amount }, errors =>
                    {
                        errors.ForEach(e => logger.Error(e.Message));
                        // Backend errors are rethrown as one AggregateException so the retry
                        // policy can see them. Errors without an Exception are left out, so the
                        // aggregate may be empty.
                        throw new AggregateException(errors.Where(e => e.Exception != null).Select(e => e.Exception).ToList());
                    }));
                }

                /// <summary>
                /// The card fields live in a parameter bag under the terminal's key names, such as
                /// CardNumber under "CardUID" and IsNegativeVending under "IsNegativeVend";
                /// JsonIgnore keeps the properties themselves out of the JSON.
                /// </summary>
                public abstract class BaseVendingRequest : FL.CardIdentificationRequest
                {
                    [JsonIgnore]
                    public override List<BaseSegment> CardData => GetSegments("CardSegments");
                    [JsonIgnore]
                    public override string CardNumber { get => GetParameter<string>("CardUID"); set => SetParameter("CardUID", value); }
                    [JsonIgnore]
                    public bool IsNegativeVending { get => GetParameter<bool>("IsNegativeVend"); set => SetParameter("IsNegativeVend", value); }
                    [JsonIgnore]
                    public ushort ProductId { get => GetParameter<ushort>("ProductId"); set => SetParameter("ProductId", value); }
                    [JsonIgnore]
                    public decimal Price { get => GetParameter<decimal>("Price"); set => SetParameter("Price", value); }
                }

                [JsonContract("FL_GetBookingsRequest")]
                public class GetBookingsRequest : FL.GetBookingsRequest
                {
                }

                [JsonContract("FL_GetBookingsResponse")]
                public class GetBookingsResponse : FL.GetBookingsResponse<BookingEntry>
                {
                }

                /// <summary>
                /// Maps the terminal's booking JSON names onto clearer properties, for example
                /// ItemId to ProductId, ItemPrice to ProductPrice and CardType to MediaType.
                /// </summary>
                public class BookingEntry : BaseBookingEntry
                {
                    [JsonProperty("EventType")]
                    public BookingType EventType { get; set; }
                    [JsonProperty("CashValueA")]
                    public decimal CashValueA { get; set; }
                    [JsonProperty("CashValueB")]
                    public decimal CashValueB { get; set; }
                    [JsonProperty("ItemId")]
                    public string ProductId { get; set; }
                    [JsonProperty("ItemPrice")]
                    public decimal ProductPrice { get; set; }
                    [JsonProperty("CardType")]
                    public MediaType MediaType { get; set; }
                    [JsonProperty("Pricing")]
                    public PricingModel PricingModel { get; set; }
                    [JsonProperty("PricingUserGroup")]
                    public byte PricingUserGroup { get; set; }
                    [JsonProperty("PricingValue")]
                    public byte PricingValue { get; set; }
                }

                public class CardIdentificationRequest : FL.CardIdentificationRequest
                {
                    [JsonIgnore]
                    public int VendorInformationValue { get => GetParameter<int>("VendorInformationValue"); set => SetParameter("VendorInformationValue", value); }
                }

                [DataContract]
                private class CardIdentificationRequestDto : CardIdentificationEventDto
                {
                    public override string Url => "/rest-api/device/lorrivex/vending/identification";
                }

                public class CardIdentificationResponse : FL.CardIdentificationResponse
                {
                    [JsonIgnore]
                    public decimal AvailableMoney { get => GetParameter<decimal>("AvailableCash"); set => SetParameter("AvailableCash", value); }
                    [JsonIgnore]
                    public MediaType MediaType { get => GetParameter<MediaType>("CardType"); set => SetParameter("CardType", value); }
                    /// <summary>
                    /// Both accessors throw, so handlers must express refusal through RejectionCode
                    /// instead.
                    /// </summary>
                    [JsonIgnore]
                    public override bool IsAuthorized { get => throw new NotSupportedException("Not supported by the LORRIVEX Vending 6150"); set => throw new NotSupportedException("Not supported by the LORRIVEX Vending 6150"); }
                    [JsonIgnore]
                    public byte PersonAge { get => GetParameter<byte>("PersonAge"); set => SetParameter("PersonAge", value); }
                    [JsonIgnore]
                    public PricingModel PricingModel { get => GetParameter<PricingModel>("PricingModel"); set => SetParameter("PricingModel", value); }
                    [JsonIgnore]
                    public byte PricingUserGroup { get => GetParameter<byte>("PricingUserGroup"); set => SetParameter("PricingUserGroup", value); }
                    [JsonIgnore]
                    public byte PricingValue { get => GetParameter<byte>("PricingValue"); set => SetParameter("PricingValue", value); }
                }

                /// <summary>
                /// Backend answer to an identification; AvailableMoney and PersonAge are nullable
                /// because the backend may omit them.
                /// </summary>
                [DataContract]
                private class CardIdentificationResponseDto
                {
                    [DataMember(Name = "isAuthorized")]
                    public bool IsAuthorized { get; set; }
                    [DataMember(Name = "availableCash")]
                    public decimal? AvailableMoney { get; set; }
                    [DataMember(Name = "personAge")]
                    public byte? PersonAge { get; set; }
                }

                [JsonContract("FL_ProductVendingRequest")]
                public class ProductVendingRequest : BaseVendingRequest
                {
                    [JsonIgnore]
                    public object TerminalType { get => GetParameter<object>("TerminalType"); set => SetParameter("TerminalType", value); }
                }

                [DataContract]
                private class ProductVendingRequestDto : CardIdentificationEventDto
                {
                    /// <summary>
                    /// Carries the selected product as text next to the card data inherited from
                    /// CardIdentificationEventDto.
                    /// </summary>
                    [DataMember(Name = "productId")]
                    public string ProductId { get; set; }
                    public override string Url => "/rest-api/device/lorrivex/vending/selection";
                }

                /// <summary>
                /// Vending answer whose fields are stored in the parameter bag under the keys named
                /// in each accessor.
                /// </summary>
                [JsonContract("FL_ProductVendingResponse")]
                public class ProductVendingResponse : BaseResponse
                {
                    [JsonIgnore]
                    public decimal AvailableMoney { get => GetParameter<decimal>("AvailableMoney"); set => SetParameter("AvailableMoney", value); }
                    [JsonIgnore]
                    public decimal OnlineProductPrice { get => GetParameter<decimal>("OnlineProductPrice"); set => SetParameter("OnlineProductPrice", value); }
                    [JsonIgnore]
                    public bool ProductAllowed { get => GetParameter<bool>("ProductAllowed"); set => SetParameter("ProductAllowed", value); }
                    [JsonIgnore]
                    public string Texts { get => GetParameter<string>("Texts"); set => SetParameter("Texts", value); }
                }

                [DataContract]
                private partial class ProductVendingResponseDto
                {
                    [DataMember(Name = "isAuthorized")]
                    public bool IsAuthorized { get; set; }
                }
            }
        }
    }
}
