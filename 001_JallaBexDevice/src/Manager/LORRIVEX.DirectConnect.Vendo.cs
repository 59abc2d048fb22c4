/*
 * Defines the Vendo device, whose constructor only forwards its settings to FL, together with its
 * card identification request. The request exposes the terminal's card fields as typed properties.
 * Each property reads and writes the parameter whose key matches the property name, so the
 * property type is what GetParameter is asked to produce.
 */
using JallaBex.Events;
using static JallaBex.Device.Manager.LORRIVEX.DirectConnect.FL;
using JallaBex.Device.API;
using Newtonsoft.Json;

namespace JallaBex.Device.Manager {
  public static partial class LORRIVEX {
    public static partial class DirectConnect {
			public class Vendo : FL {
				public Vendo(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout)
          : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout) {
				}

				/// <summary>
				/// Every property is JsonIgnore, so none is serialized under its own name; its
				/// value is held only in the parameter store under the quoted key.
				/// </summary>
				public class CardIdentificationRequest : FL.CardIdentificationRequest {
					[JsonIgnore]
					public uint Account {
						get { return GetParameter<uint>("Account"); }
						set { SetParameter("Account", value); }
					}

					[JsonIgnore]
					public byte Age {
						get { return GetParameter<byte>("Age"); }
						set { SetParameter("Age", value); }
					}

					[JsonIgnore]
					public uint Balance {
						get { return GetParameter<uint>("Balance"); }
						set { SetParameter("Balance", value); }
					}

					[JsonIgnore]
					public uint BalanceMax {
						get { return GetParameter<uint>("BalanceMax"); }
						set { SetParameter("BalanceMax", value); }
					}

					[JsonIgnore]
					public byte BK {
						get { return GetParameter<byte>("BK"); }
						set { SetParameter("BK", value); }
					}

					[JsonIgnore]
					public bool CardNumberIsHex {
						get { return GetParameter<bool>("CardNumberIsHex"); }
						set { SetParameter("CardNumberIsHex", value); }
					}

					/// <summary>
					/// Currency, TransactionCounter, ValidFrom and ValidTo are ushort, so each
					/// holds 0 to 65535, while Account, Balance, BalanceMax and Fingerprint are
					/// uint.
					/// </summary>
					[JsonIgnore]
					public ushort Currency {
						get { return GetParameter<ushort>("Currency"); }
						set { SetParameter("Currency", value); }
					}

					[JsonIgnore]
					public byte DatacarierInfo {
						get { return GetParameter<byte>("DatacarierInfo"); }
						set { SetParameter("DatacarierInfo", value); }
					}

					/// <summary>
					/// The key and the property are both spelled "DisountMode", so changing only
					/// the key string would point the property at a different parameter.
					/// </summary>
					[JsonIgnore]
					public byte DisountMode {
						get { return GetParameter<byte>("DisountMode"); }
						set { SetParameter("DisountMode", value); }
					}

					[JsonIgnore]
					public byte DisountValue {
						get { return GetParameter<byte>("DisountValue"); }
						set { SetParameter("DisountValue", value); }
					}

					[JsonIgnore]
					public byte Division {
						get { return GetParameter<byte>("Division"); }
						set { SetParameter("Division", value); }
					}

					[JsonIgnore]
					public uint Fingerprint {
						get { return GetParameter<uint>("Fingerprint"); }
						set { SetParameter("Fingerprint", value); }
					}

					[JsonIgnore]
					public byte PL {
						get { return GetParameter<byte>("PL"); }
						set { SetParameter("PL", value); }
					}

					[JsonIgnore]
					public byte RfidStandard {
						get { return GetParameter<byte>("RfidStandard"); }
						set { SetParameter("RfidStandard", value); }
					}

					[JsonIgnore]
					public byte SellLoadRelease {
						get { return GetParameter<byte>("SellLoadRelease"); }
						set { SetParameter("SellLoadRelease", value); }
					}

					[JsonIgnore]
					public byte SubCommand {
						get { return GetParameter<byte>("SubCommand"); }
						set { SetParameter("SubCommand", value); }
					}

					[JsonIgnore]
					public ushort TransactionCounter {
						get { return GetParameter<ushort>("TransactionCounter"); }
						set { SetParameter("TransactionCounter", value); }
					}

					[JsonIgnore]
					public ushort ValidFrom {
						get { return GetParameter<ushort>("ValidFrom"); }
						set { SetParameter("ValidFrom", value); }
					}

					[JsonIgnore]
					public ushort ValidTo {
						get { return GetParameter<ushort>("ValidTo"); }
						set { SetParameter("ValidTo", value); }
					}

					/// <summary>
					/// Also declared with the same key on the Vending6100Trugge request.
					/// </summary>
					[JsonIgnore]
					public int VendorInformationValue {
						get { return GetParameter<int>("VendorInformationValue"); }
						set { SetParameter("VendorInformationValue", value); }
					}
				}
      }
    }
  }
}
