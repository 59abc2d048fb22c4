/*
 * Declares the messages and payloads that vending devices exchange. The request and response
 * classes read and write their fields through the string-keyed parameter store of their base,
 * using GetParameter and SetParameter. The DTO classes carry the data posted to the REST backend,
 * and each names its endpoint through Url. End-of-vend and revalue each get a request, a DTO and a
 * response with a byte StatusCode, and the enums give the numeric codes for booking, media,
 * pricing and vend outcome.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using static JallaBex.Device.Manager.LORRIVEX.DirectConnect.FL;

namespace JallaBex.Device.Manager {
  public static partial class LORRIVEX {
    public static partial class DirectConnect {
      public abstract partial class Vending : FL {
        partial class ProductVendingResponseDto {
          /// <summary>
          /// Nullable, so a response without availableCash or price deserializes to null rather
          /// than 0.
          /// </summary>
          [DataMember(Name = "availableCash")]		 public decimal? AvailableMoney {get; set;}
          [DataMember(Name = "price")]		 public decimal? Price {get; set;}
        }

        [JsonContract("FL_EndOfVendRequest")]
        public class EndOfVendRequest : BaseVendingRequest {
          /// <summary>
          /// JsonIgnore keeps the property itself out of the JSON; the value is held only under the
          /// key "Status", so that string must not change.
          /// </summary>
          [JsonIgnore]
          public VendingStatus Status {
            get { return GetParameter<VendingStatus>("Status"); }
            set { SetParameter("Status", value); }
          }
        }

				[DataContract]
				class EndOfVendRequestDto : CardIdentificationEventDto {
          [DataMember(Name = "productId")]
          public string ProductId {get; set;}

          public override string Url => "/rest-api/device/lorrivex/vending/usage";
        }

        [JsonContract("FL_EndOfVendResponse")]
        public class EndOfVendResponse : BaseResponse {
          [JsonIgnore]
          public byte StatusCode {
            get { return GetParameter<byte>("StatusCode"); }
            set { SetParameter("StatusCode", value); }
          }
        }

        [JsonContract("FL_RevalueRequest")]
        public class RevalueRequest : CardIdentificationRequest {
          [JsonIgnore]
          public override List<BaseSegment> CardData {
          	// Read-only: segments come from "CardSegments", and the card number below uses the key
          	// "CardUID" rather than one named after the property.
          	get { return GetSegments("CardSegments"); }
          }

        	[JsonIgnore]
          public override string CardNumber {
          	get { return GetParameter<string>("CardUID"); }
          	set { SetParameter("CardUID", value); }
          }

          [JsonIgnore]
          public decimal RevalueAmount {
            get { return GetParameter<decimal>("RevalueAmount"); }
            set { SetParameter("RevalueAmount", value); }
          }
        }

				[DataContract]
				class RevalueRequestDto : CardIdentificationEventDto {
          [DataMember(Name = "amount")]
          public decimal Amount {get; set;}

          [DataMember(Name = "transactionId")]
          public Guid TransactionId {get; set;}

          public override string Url { get { return "/rest-api/device/lorrivex/vending/revalue"; } }
        }

        [JsonContract("FL_RevalueResponse")]
        public class RevalueResponse : BaseResponse {
          [JsonIgnore]
          public byte StatusCode {
            get { return GetParameter<byte>("StatusCode"); }
            set { SetParameter("StatusCode", value); }
          }
        }

        /// <summary>
        /// Members are listed by name, not by value, but each has an explicit number, so moving a
        /// member keeps its code while editing a number changes it.
        /// </summary>
        public enum BookingType {
          CashSale = 4,
          NegativeVendSuccess = 2,
          OfflineNegativeVendSuccess = 18,
          OfflineRevalue = 21,
          OfflineVendSuccess = 17,
          OfflineVendFailed = 19,
          Revalue = 5,
          VendSuccess = 1,
          VendFailed = 3,
        }

        public enum MediaType {
          NormalCard = 0,
          TestMedia = 1,
          FreeCard = 2
        }

        public enum PricingModel {
          VMCDefaultPrices = 0,
          PriceListNumber = 1,
          DiscountGroupIndex = 2,
          DiscountPercentage = 3,
          SurchargePercentage = 4
        }

        /// <summary>
        /// A nested VendingStatus with different names and values exists in Vending6100Trugge, and
        /// code inside that class resolves to its own.
        /// </summary>
        public enum VendingStatus {
          Successfull = 0,
          Aborted = 1,
          Error = 2
        }
      }
    }
  }
}
