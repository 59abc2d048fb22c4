using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Device.API
{
	/// <summary>
	///     The device manager service.
	/// </summary>
	public interface IDeviceManagerService
	{
		/// <summary>
		///     Gets the authenticated device manager.
		/// </summary>
		DeviceManagerDto GetAuthenticatedDeviceManager();

		/// <summary>
		///     Deletes the device manager command.
		/// </summary>
		/// <param name="id">
		///     The device command identifier.
		/// </param>
		/// <param name="optlock">
		///     The device command optlock.
		/// </param>
		void DeleteCommand(long id, long optlock);

		/// <summary>
		///     Gets all devices for the device manager.
		/// </summary>
		/// <returns>
		///     A list with all devices.
		/// </returns>
		List<DeviceDto> GetDevices(bool onlyActive = true);

		/// <summary>
		///     Sends the command event.
		/// </summary>
		/// <param name="commandEvent">
		///     The command event.
		/// </param>
		void SendCommandEvent(DeviceManagerCommandEventDto commandEvent);

		/// <summary>
		///     Updates the status for a device.
		/// </summary>
		/// <param name="deviceId">
		/// 		The device identifier.
		/// </param>
		/// <param name="status">
		/// 		The connection status.
		/// </param>
		void UpdateDeviceStatus(long deviceId, ConnectionStatus status);

		/// <summary>
		///     Uploads the logs.
		/// </summary>
		/// <param name="uploadEvent">
		///     The upload event.
		/// </param>
		/// <param name="bytes">
		///     The bytes of the file.
		/// </param>
		void UploadLogs(UploadLogsEventDto uploadEvent, byte[] bytes);

		/// <summary>
		///     Close the device manager session.
		/// </summary>
		void Logoff();

		/// <summary>
		///     Enqueues event for the device manager.
		/// </summary>
		/// <param name="command">
		///     The device command.
		/// </param>
		void EnqueueCommand(DeviceManagerCommandDto command);

		/// <summary>
		///     Gets a device manager event.
		/// </summary>
		/// <param name="cancellationToken"/>
		Task<DeviceManagerPollingResponseDto> PollAsync(CancellationToken cancellationToken);
	}
}
