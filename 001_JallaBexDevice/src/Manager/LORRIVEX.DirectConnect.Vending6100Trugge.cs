/*
 * Connects the Vending6100 Trugge terminal to the backend. The constructor prepares an open
 * request with the device type, address and TCP port. RegisterReceiver subscribes two handlers
 * that accept only messages whose UniqueDeviceId matches this device. A card identification
 * request becomes a DTO that is posted to the Trugge identification endpoint, and the
 * authorization and texts are then sent back through the client. An action-started notification is
 * posted to the Trugge usage endpoint only when its vending status is Ok.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using static JallaBex.Device.Manager.LORRIVEX.DirectConnect.FL;
using static JallaBex.Device.Manager.LORRIVEX.DirectConnect.Vending6100;

namespace JallaBex.Device.Manager {
  public static partial class LORRIVEX {
    public static partial class DirectConnect {
      public class Vending6100Trugge : FL {
        public Vending6100Trugge(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout, string address, uint port)
          : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout) {
          // Describes the connection for the base: this device's id and type plus the terminal's
          // address and TCP port.
          OpenRequest = new DC.AddFunlineDeviceRequest {
            UniqueDeviceId = UniqueDeviceId,
            DeviceType = LORRIVEXDeviceType.LORRIVEXVending6100Trugge,
            RemoteLocation = address,
            TcpPort = port
          };
        }

        protected override void RegisterReceiver() {
          // The base registrations are kept, and the filters stop another device's messages from
          // reaching these handlers.
          base.RegisterReceiver();
          this.RegisterReceiver<ActionStartedNotification>(LORRIVEXVending6100Trugge_ActionStarted, e => e.UniqueDeviceId == UniqueDeviceId);
          this.RegisterReceiver<CardIdentificationRequest>(LORRIVEXVending6100Trugge_CardIdentificationRequested, e => e.UniqueDeviceId == UniqueDeviceId);
        }

        private async void LORRIVEXVending6100Trugge_CardIdentificationRequested(CardIdentificationRequest request) {
          var dto = CreateCardIdentificationEvent<CardIdentificationRequestDto>(request);
          logger.DebugFormat("Requested vending for card '{0}' and product '{1}' and amount '{2}'", dto.ToString(), request.ProductKey, request.AmountKey);
          var result = new CardIdentificationResponse {
            RequestId = request.Id
          };
          // The keys are copied explicitly, and their byte values widen to the DTO's int fields.
          dto.AmountKey = request.AmountKey;
          dto.ProductKey = request.ProductKey;
          // The success callback copies IsAuthorized and Text. The error callback sets
          // RejectionCode 1 and joins the messages with ";". The reply goes out only after the
          // post has completed.
          await SendEventAsync<CardIdentificationResponseDto>(dto, (response) => {
            result.IsAuthorized = response.IsAuthorized;
            result.Texts = response.Text;
          }, (errors) => {
            result.RejectionCode = 1;
            // Select is lazy, so the messages are enumerated once for logging and again for the
            // join.
            var messages = errors.Select(err => err.Message);
            messages.ForEach(message => logger.Error(message));
            result.Texts = string.Join(";", messages);
          });
          // Non-empty texts always end with ";": errors "A" and "B" give "A;B;", and a success
          // text "OK" becomes "OK;". Null or empty text is left as it is.
          if(!string.IsNullOrEmpty(result.Texts) && !result.Texts.EndsWith(";")) {
            result.Texts += ";";
          }
          client.Send(result);
        }

        private async void LORRIVEXVending6100Trugge_ActionStarted(ActionStartedNotification notification) {
          var dto = CreateCardIdentificationEvent<ActionStartedRequestDto>(notification);
          logger.DebugFormat("Vending ended for card '{0}' and product '{1}' and amount '{2}' with status: '{3}'", dto.ToString(), notification.ProductKey, notification.AmountKey, notification.VendingStatus);
          // Any status other than Ok is only logged, and no usage is posted for it.
          if(notification.VendingStatus == VendingStatus.Ok) {
            dto.AmountKey = notification.AmountKey;
            dto.ProductKey = notification.ProductKey;
            // Errors are only logged, and nothing is sent back to the terminal.
            await SendEventAsync(dto, (errors) => {
              errors.ForEach(e => logger.Error(e.Message));
            });
          }
        }

        [JsonContract("FL_ActionStartedNotification")]
        public class ActionStartedNotification : FL.ActionStartedNotification {
          [JsonIgnore]
          public byte AmountKey {
            get { return GetParameter<byte>("RequestedAmountKey"); }
            set { SetParameter("RequestedAmountKey", value); }
          }

          [JsonIgnore]
          public bool IsValidData {
            get { return GetParameter<bool>("IsValidData"); }
            set { SetParameter("IsValidData", value); }
          }

          [JsonIgnore]
          public byte ProductKey {
            get { return GetParameter<byte>("CurrentProductKey"); }
            set { SetParameter("CurrentProductKey", value); }
          }

          [JsonIgnore]
          public TruggeStatus TruggeStatus {
            get { return GetParameter<TruggeStatus>("IQTerminalStatus"); }
            set { SetParameter("IQTerminalStatus", value); }
          }

          [JsonIgnore]
          public VendingStatus VendingStatus {
            // Resolves to the VendingStatus nested in this class, not to Vending.VendingStatus.
            get { return GetParameter<VendingStatus>("Vending6100Status"); }
            set { SetParameter("Vending6100Status", value); }
          }
        }

        [DataContract]
        class ActionStartedRequestDto : CardIdentificationEventDto {
          [DataMember(Name = "amountKey")]
		 public int AmountKey {get;set;}
          [DataMember(Name = "productKey")]
		 public int ProductKey {get;set;}
          public override string Url { get { return "/rest-api/device/lorrivex/vending/trugge/usage"; } }
        }

        /// <summary>
        /// Uses the same amount and product keys as ActionStartedNotification.
        /// </summary>
        public class CardIdentificationRequest : FL.CardIdentificationRequest {
          [JsonIgnore]
          public byte AmountKey {
            get { return GetParameter<byte>("RequestedAmountKey"); }
            set { SetParameter("RequestedAmountKey", value); }
          }

          [JsonIgnore]
          public byte ProductKey {
            get { return GetParameter<byte>("CurrentProductKey"); }
            set { SetParameter("CurrentProductKey", value); }
          }

          [JsonIgnore]
          public int VendorInformationValue {
            get { return GetParameter<int>("VendorInformationValue"); }
            set { SetParameter("VendorInformationValue", value); }
          }
        }

        [DataContract]
        class CardIdentificationRequestDto : CardIdentificationEventDto {
          [DataMember(Name = "amountKey")]
		 public int AmountKey {get;set;}
          [DataMember(Name = "productKey")]
		 public int ProductKey {get;set;}
          public override string Url { get { return "/rest-api/device/lorrivex/vending/trugge/identification"; } }
        }

        [JsonContract("FL_CardIdentificationResponse")]
        public class CardIdentificationResponse : FL.CardIdentificationResponse {
          [JsonIgnore]
          public byte[] ExtraInformation {
            get { return GetParameter<byte[]>("ExtraInformation"); }
            // The setter stores the ToHexString form of the bytes, not the array itself.
            set { SetParameter("ExtraInformation", value.ToHexString("0x")); }
          }
        }

        [DataContract]
        class CardIdentificationResponseDto {
          [DataMember(Name = "isAuthorized")]
		 public bool IsAuthorized {get;set;}
          [DataMember(Name = "availableCash")]
		 public decimal? AvailableMoney {get;set;}
          [DataMember(Name = "price")]
		 public decimal? Price {get;set;}
          [DataMember(Name = "text")]
		 public string Text {get;set;}
        }

        public enum TruggeStatus {
          Ok = 0,
          Timeout = 1,
          UserAbort = 2
        }

        /// <summary>
        /// Apart from Ok, each value is a single power of two, and the handler here tests only for
        /// Ok.
        /// </summary>
        public enum VendingStatus {
          Ok = 0,
          CommunicationErrorVendingTerminal = 1,
          WrongDataError = 2,
          IQError = 4,
          UserInputNoOrTimeout = 8,
          FIUVerificationError = 32,
          TimeoutGettingProduct = 64,
          IQAbort = 128,
        }
      }
    }
  }
}
