/*
 * Sets up the TimeAxx shower device and loads its tariff. Initialize enables the shower first and
 * pushes benefits only afterwards; if enabling returns false, the benefits are not fetched.
 * UpdateBenefits fetches the current price for this device id from the server and passes it to
 * ConfigureShower.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using RestSharp;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Events;
using JallaBex.Rest;

namespace JallaBex.Device.Manager {
	partial class LORRIVEX {

		public static partial class DirectConnect {

			public partial class TimeAxx : Access, IBenefitDevice, IInitializingDevice {

				public TimeAxx(IDeviceManagerService deviceManagerService,
							   ISettingsService settingsService,
							   EventBroker eventBroker,
							   long id,
							   string name,
							   int requestTimeout,
							   string address,
							   uint port)
					: base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout, address, port, null) {

				}

				public bool Initialize(Command command) {
					return EnableShower() && UpdateBenefits(command);
				}

				public bool UpdateBenefits(Command command) {
					BenefitResponseDto benefit = GetBenefit();
					return ConfigureShower(benefit);
				}

				/// <summary>
				/// Sends a GET to the price endpoint with the device Id as the deviceId query
				/// parameter and deserializes the reply.
				/// </summary>
				private BenefitResponseDto GetBenefit() {
					RestRequest request = CreateRequest("/rest-api/device/lorrivex/timeaxx/price", Method.GET);
					request.AddQueryParameter("deviceId", Id.ToString());
					return Execute<BenefitResponseDto>(request);
				}
			}
		}

	}

}
