using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.CDI;
using static JallaBex.Device.IO.CdiClient;
using JallaBex.API;
using JallaBex.Device.Manager.Resources;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;

namespace JallaBex.Device.Manager {
	/// <summary>
	/// Summarizes PSTec devices.
	/// </summary>
	public static class PSTec {
		/// <summary>
		/// Represents an PSTec control.
		/// </summary>
		public class Control : CdiDevice, IRelayDevice {
			private readonly ushort relaisTime;

			/// <summary>
			/// Product id approved by the last sale request; an ActionStartedNotification then
			/// reports it as the end of a vend. Null when no vend is pending.
			/// </summary>
			private string selectedProduct;

			/// <summary>
			/// Duration approved by the last access-with-price request; an
			/// ActionStartedNotification then reports it as usage. It takes precedence over
			/// selectedProduct, though each request handler clears the other field, so normally
			/// only one is set.
			/// </summary>
			private int? selectedTime;

			#region Construction

			/// <summary>
			/// Creates a new instance of this class.
			/// </summary>
			/// <param name="deviceManagerService">The device manager service to provide services for the device.</param>
			/// <param name="eventBroker">The event broker to publish events through.</param>
			/// <param name="id">The id of the device.</param>
			/// <param name="name">The name of the device.</param>
			/// <param name="requestTimeout">The timeout value (in milliseconds) for requests on this client.</param>
			/// <param name="address">The address to listen for packets on.</param>
			/// <param name="port">The port to listen for packets on.</param>
			/// <param name="relaisTime">The relais time initial setup.</param>
			/// <param name="leadingZeros">indicate wether leading zeros form device should be prepended to the cardnumber or not</param>
			public Control(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, Int64 id, String name, Int32 requestTimeout, String address, UInt32 port, UInt16 relaisTime, Boolean leadingZeros)
				: base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout, address, port, leadingZeros) {
				this.relaisTime = relaisTime;
			}

			#endregion

			#region Implementation - CdiDevice

			/// <inheritdoc />
			protected override void RegisterReceiver() {
				RegisterReceiver<AccessRequest>(PSTecControl_AccessRequest, (e) => IsDevice(e));
				RegisterReceiver<AccessWithPriceRequest>(PSTecControl_AccessWithPriceRequest, (e) => IsDevice(e));
				RegisterReceiver<ActionStartedNotification>(PSTecControl_ActionStartedNotification, (e) => IsDevice(e));
				RegisterReceiver<SaleRequest>(PSTecControl_SaleRequest, (e) => IsDevice(e));
			}

			#endregion

			#region Implementation - IRelayDevice

			/// <inheritdoc />
			public void ActivateRelay(ActivateRelayCommand command) {
				// The wait covers the relay time plus the client's read timeout, so a device that
				// holds the relay for its full time still answers in time. Example: relaisTime
				// 3000 ms and ReadTimeout 2000 ms give 5000 ms.
				var response = client.Send<DirectStartDeviceRequestResponse>(new DirectStartDeviceRequest {
					Address = this.Address,
					Port = this.Port
				}).WaitForResult(this.relaisTime + this.client.ReadTimeout);

				// A failed direct start becomes an exception so the caller of the relay command
				// sees the failure.
				if (!response.Success) {
					throw new Exception("Unable to execute direct access control: " + response.Texts);
				}
			}

			/// <inheritdoc />
			public void ReadRelayInfo(ReadRelayInfoCommand command) {
				throw new NotSupportedException();
			}

			#endregion

			#region Events

			/// <summary>
			/// Handles the <see cref="CdiDevice.AccessRequest" /> event.
			/// </summary>
			/// <param name="request">The request containing the information for the request.</param>
			private async void PSTecControl_AccessRequest(AccessRequest request) {
				var dto = new CardIdentificationRequestDto();
				var result = new AccessRequestResponse {
					RequestId = request.Id,
					DeviceIp = request.DeviceIp,
					DevicePort = request.DevicePort
				};

				// An invalid card number is never sent to the server. The device gets a denial
				// with the invalid-card text instead.
				if (PrepareCardIdentificationEventDto(dto, request.CardNumber)) {
					logger.DebugFormat("Requested identification for card '{0}'", dto);
					await SendEventAsync<CardIdentificationResponseDto>(dto, response => {
						result.IsAuthorized = response.IsAuthorized;
						result.AvailableMoney = response.AvailableMoney;
						result.Texts = response.Text;
					}, errors => {
						IEnumerable<String> errorMessages = errors.Select(err => err.Message);
						errorMessages.ForEach(message => logger.Error(message));
						// Only errors that emergency mode accepts are decided locally. Any other
						// error denies access and passes the joined error messages to the device.
						if (IsHandledByEmergencyMode(errors)) {
							result.IsAuthorized = HandleEmergencyMode();
							if (!result.IsAuthorized) {
								// The fallback text is shown only on denial. On approval the texts
								// stay as they were.
								result.Texts = Strings.ErrormessageDeviceManagerEmergencyModeFallback;
							}
							return;
						}
						result.IsAuthorized = false;
						result.Texts = String.Join(" ", errorMessages);
					});
				} else {
					result.Texts = Strings.ErrormessageDeviceInvalidCardNumber;
					result.IsAuthorized = false;
				}

				// A plain access request ends any pending vend or timed usage, so a later
				// ActionStartedNotification reports nothing for it.
				selectedProduct = null;
				selectedTime = null;
				client.Send(result);
			}

			/// <summary>
			/// Handles the <see cref="CdiDevice.AccessWithPriceRequest" /> event.
			/// </summary>
			/// <param name="request">The request containing the information for the request.</param>
			private async void PSTecControl_AccessWithPriceRequest(AccessWithPriceRequest request) {
				// The duration is sent for the authorization only, with ShouldExecuteAction set to
				// false. Usage is reported later through ActionStartedRequestDto when the device
				// signals that the action started.
				var dto = new CardIdentificationRequestDto {
					Duration = request.SelectedTime,
					ShouldExecuteAction = false
				};

				var result = new AccessWithPriceRequestResponse {
					RequestId = request.Id,
					DeviceIp = request.DeviceIp,
					DevicePort = request.DevicePort
				};

				if (PrepareCardIdentificationEventDto(dto, request.CardNumber)) {
					logger.DebugFormat("Requested identification for card '{0}'", dto);
					await SendEventAsync<CardIdentificationResponseDto>(dto, response => {
						result.IsAuthorized = response.IsAuthorized;
						result.Texts = response.Text;
					}, errors => {
						IEnumerable<String> errorMessages = errors.Select(err => err.Message);
						errorMessages.ForEach(message => logger.Error(message));

						if (IsHandledByEmergencyMode(errors)) {
							result.IsAuthorized = HandleEmergencyMode();
							if (!result.IsAuthorized) {
								result.Texts = Strings.ErrormessageDeviceManagerEmergencyModeFallback;
							}
							return;
						}

						result.IsAuthorized = false;
						result.Texts = String.Join(" ", errorMessages);
					});
				} else {
					result.Texts = Strings.ErrormessageDeviceInvalidCardNumber;
					result.IsAuthorized = false;
				}

				// The duration is kept only when access was granted, whether by the server or by
				// emergency mode. Otherwise the next action start reports no usage.
				if (result.IsAuthorized) {
					selectedTime = request.SelectedTime;
				} else {
					selectedTime = null;
				}

				// Clearing the product keeps a pending vend from being reported for a timed
				// action.
				selectedProduct = null;
				client.Send(result);
			}

			/// <summary>
			/// Handles the <see cref="CdiDevice.SaleRequest" /> event.
			/// </summary>
			/// <param name="request">The request containing the information for the request.</param>
			private async void PSTecControl_SaleRequest(SaleRequest request) {
				var dto = new ProductVendingRequestDto {
					ProductId = request.ProductId.ToString()
				};

				var result = new SaleRequestResponse {
					RequestId = request.Id,
					DeviceIp = request.DeviceIp,
					DevicePort = request.DevicePort
				};

				if (PrepareCardIdentificationEventDto(dto, request.CardNumber)) {
					logger.DebugFormat("Requested vending for card '{0}' and product '{1}'", dto, request.ProductId);
					// Unlike access requests, vending has no emergency-mode path: every server
					// error leaves ProductAllowed false.
					await SendEventAsync<ProductVendingResponseDto>(dto, response => {
						result.ProductAllowed = response.IsAuthorized;
						result.Price = response.Price;
					}, errors => {
						result.ProductAllowed = false;
						IEnumerable<String> errorMessages = errors.Select(err => err.Message);
						errorMessages.ForEach(message => logger.Error(message));
						result.Texts = String.Join(" ", errorMessages);
					});
				} else {
					result.Texts = Strings.ErrormessageDeviceInvalidCardNumber;
					result.ProductAllowed = false;
				}

				// The product id is kept only when the sale is allowed. The next
				// ActionStartedNotification then reports the end of the vend for it.
				if (result.ProductAllowed) {
					selectedProduct = request.ProductId.ToString();
				} else {
					selectedProduct = null;
				}

				// A sale replaces any pending timed usage.
				selectedTime = null;
				client.Send(result);
			}

			/// <summary>
			/// Handles the <see cref="CdiDevice.ActionStartedNotification" /> event.
			/// </summary>
			/// <param name="notification">The notification containing the information for the notification.</param>
			private async void PSTecControl_ActionStartedNotification(ActionStartedNotification notification) {
				// Timed usage is checked before a vend. With neither pending, the notification is
				// ignored.
				if (selectedTime != null) {
					var dto = new ActionStartedRequestDto {
						Duration = selectedTime.Value
					};

					if (PrepareCardIdentificationEventDto(dto, notification.CardNumber)) {
						logger.DebugFormat("Action started for card '{0}'", dto);
						await SendEventAsync(dto, errors => {
							errors.ForEach(e => logger.Error(e.Message));
						});
					}

					// The pending duration is cleared even if the card number was invalid or
					// sending failed, so one approval is reported at most once.
					selectedTime = null;
				} else if (selectedProduct != null) {
					var dto = new EndOfVendRequestDto {
						ProductId = selectedProduct
					};

					if (PrepareCardIdentificationEventDto(dto, notification.CardNumber)) {
						logger.DebugFormat("Vending ended for card '{0}' and product '{1}'", dto, selectedProduct);
						await SendEventAsync(dto, errors => {
							errors.ForEach(e => logger.Error(e.Message));
						});
					}

					// The pending product is cleared even if the card number was invalid or
					// sending failed, so one vend is reported at most once.
					selectedProduct = null;
				}
			}

			#endregion

			#region Data

			[DataContract]
			private class ActionStartedRequestDto : CardIdentificationEventDto {
				/// <inheritdoc />
				public override String Url {
					get { return "/rest-api/device/pstec/usage"; }
				}

				[DataMember(Name = "duration")]
				public Int32 Duration {
					get;
					set;
				}
			}

			[DataContract]
			private class CardIdentificationRequestDto : CardIdentificationEventDto {
				/// <inheritdoc />
				public override String Url {
					get { return "/rest-api/device/pstec/identification"; }
				}

				[DataMember(Name = "duration")]
				public Int32? Duration {
					get;
					set;
				}

				[DataMember(Name = "shouldExecuteAction")]
				public Boolean? ShouldExecuteAction {
					get;
					set;
				}
			}

			[DataContract]
			private class CardIdentificationResponseDto {
				[DataMember(Name = "isAuthorized")]
				public Boolean IsAuthorized {
					get;
					set;
				}

				[DataMember(Name = "availableCash")]
				public Decimal? AvailableMoney {
					get;
					set;
				}

				[DataMember(Name = "text")]
				public String Text {
					get;
					set;
				}
			}

			[DataContract]
			private class ProductVendingRequestDto : CardIdentificationEventDto {
				/// <inheritdoc />
				public override String Url {
					get { return "/rest-api/device/pstec/selection"; }
				}

				[DataMember(Name = "productId")]
				public String ProductId {
					get;
					set;
				}
			}

			[DataContract]
			private class ProductVendingResponseDto {
				[DataMember(Name = "isAuthorized")]
				public Boolean IsAuthorized {
					get;
					set;
				}

				[DataMember(Name = "availableCash")]
				public Decimal AvailableMoney {
					get;
					set;
				}

				[DataMember(Name = "price")]
				public Decimal Price {
					get;
					set;
				}
			}

			[DataContract]
			private class EndOfVendRequestDto : CardIdentificationEventDto {
				/// <inheritdoc />
				public override String Url {
					// Uses the same usage endpoint as ActionStartedRequestDto. The server tells
					// them apart by productId versus duration.
					get { return "/rest-api/device/pstec/usage"; }
				}

				[DataMember(Name = "productId")]
				public String ProductId {
					get;
					set;
				}
			}

			#endregion
		}

		/// <summary>
		/// Represents an PSTec reader.
		/// </summary>
		public class Reader : CdiDevice, IRelayDevice {
			private readonly ushort relaisTime;

			#region Construction

			/// <summary>
			/// Creates a new instance of this class.
			/// </summary>
			/// <param name="deviceManagerService">The device manager service to provide services for the device.</param>
			/// <param name="eventBroker">The event broker to publish events through.</param>
			/// <param name="id">The id of the device.</param>
			/// <param name="name">The name of the device.</param>
			/// <param name="requestTimeout">The timeout value (in milliseconds) for requests on this client.</param>
			/// <param name="address">The address to listen for packets on.</param>
			/// <param name="port">The port to listen for packets on.</param>
			/// <param name="relaisTime">The relais time initial setup.</param>
			/// <param name="leadingZeros">indicate wether leading zeros form device should be prepended to the cardnumber or not</param>
			public Reader(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, Int64 id, String name, Int32 requestTimeout, String address, UInt32 port, UInt16 relaisTime, Boolean leadingZeros)
				: base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout, address, port, leadingZeros) {
				this.relaisTime = relaisTime;
			}

			#endregion

			#region Implementation - CdiDevice

			/// <inheritdoc />
			protected override void RegisterReceiver() {
				RegisterReceiver<AccessRequest>(PSTecReader_AccessRequest, (e) => IsDevice(e));
			}

			#endregion

			#region Implementation - IRelayDevice

			/// <inheritdoc />
			public void ActivateRelay(ActivateRelayCommand command) {
				var response = client.Send<DirectStartDeviceRequestResponse>(new DirectStartDeviceRequest {
					Address = this.Address,
					Port = this.Port
				}).WaitForResult(this.relaisTime + this.client.ReadTimeout);

				if (!response.Success) {
					throw new Exception("Unable to execute direct access control: " + response.Texts);
				}
			}

			/// <inheritdoc />
			public void ReadRelayInfo(ReadRelayInfoCommand command) {
				throw new NotSupportedException();
			}

			#endregion

			#region Events

			/// <summary>
			/// Handles the <see cref="CdiDevice.AccessRequest" /> event.
			/// </summary>
			/// <param name="request">The request containing the information for the request.</param>
			private async void PSTecReader_AccessRequest(AccessRequest request) {
				var dto = new CardIdentificationRequestDto();
				var result = new AccessRequestResponse {
					RequestId = request.Id,
					DeviceIp = request.DeviceIp,
					DevicePort = request.DevicePort
				};

				if (PrepareCardIdentificationEventDto(dto, request.CardNumber)) {
					logger.DebugFormat("Requested identification for card '{0}'", dto);
					await SendEventAsync<CardIdentificationResponseDto>(dto, response => {
						result.IsAuthorized = response.IsAuthorized;
						result.Texts = response.Text;
					}, errors => {
						IEnumerable<String> errorMessages = errors.Select(err => err.Message);
						errorMessages.ForEach(message => logger.Error(message));
						if (IsHandledByEmergencyMode(errors)) {
							result.IsAuthorized = HandleEmergencyMode();
							if (!result.IsAuthorized) {
								result.Texts = Strings.ErrormessageDeviceManagerEmergencyModeFallback;
							}
							return;
						}
						result.IsAuthorized = false;
						result.Texts = String.Join(" ", errorMessages);
					});
				} else {
					result.Texts = Strings.ErrormessageDeviceInvalidCardNumber;
					result.IsAuthorized = false;
				}

				client.Send(result);
			}

			#endregion

			#region Data

			[DataContract]
			private class CardIdentificationRequestDto : CardIdentificationEventDto {
				/// <inheritdoc />
				public override String Url {
					get { return "/rest-api/device/pstec/identification"; }
				}
			}

			[DataContract]
			private class CardIdentificationResponseDto {
				[DataMember(Name = "isAuthorized")]
				public Boolean IsAuthorized {
					get;
					set;
				}

				[DataMember(Name = "text")]
				public String Text {
					get;
					set;
				}
			}

			#endregion
		}

	}
}
