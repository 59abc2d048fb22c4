/*
 * Reads the firmware string from an ACR122U reader with a PC/SC control command during
 * initialization and publishes it as the device description, such as "ACR122U (Firmware X)", where
 * X is whatever the reply holds once the model name is removed.
 */
#region Using Directives

using JallaBex.Device.API;
using JallaBex.Device.IO.Smartcard;
using JallaBex.Events;
using System;

#endregion

namespace JallaBex.Device.Manager
{
	public static partial class ACS
	{
		public class ACR122U : PCSC.Device
		{
			#region Constructors

			public ACR122U(
				IDeviceManagerService deviceManagerService,
				ISettingsService settingsService,
				EventBroker eventBroker,
				PCSC.Client client,
				long id,
				string name,
				int requestTimeout)
				: base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
			{ }

			#endregion

			#region BaseDevice Overrides

			protected override void InitializeDeviceInformation()
			{
				var firmwareVersion = GetFirmwareVersion();

				UpdateDeviceInformation($"ACR122U (Firmware {firmwareVersion})");
			}

			private string GetFirmwareVersion()
			{
				var command = new ControlCommand(CreateGetFirmwareVersion());
				client.Execute(command);

				// The whole output buffer is decoded as ASCII without a length or status check,
				// and every occurrence of the model name is stripped so it does not repeat inside
				// the parentheses.
				return encoding.GetString(command.OutputBuffer).Replace("ACR122U", String.Empty);
			}

			private static ApduCommand CreateGetFirmwareVersion()
			{
				return new ApduCommand(0xFF, 0x00, 0x48, 0x00, 0x00);
			}

			#endregion

			#region Members

			private static readonly System.Text.Encoding encoding = System.Text.Encoding.ASCII;

			#endregion
		}
	}
}
