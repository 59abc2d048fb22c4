/*
 * During initialization, asks an ACR1252U reader for its serial number and then its firmware
 * version through two control commands that share one response parser, then publishes a
 * description like "ACR1252U (Firmware X; Serial No. Y)". A blank serial number is left out of the
 * description, while a malformed reply to either query throws out of initialization.
 */
#region Using Directives

using JallaBex.Device.API;
using JallaBex.Device.IO.Smartcard;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

#endregion

namespace JallaBex.Device.Manager
{
	public static partial class ACS
	{
		public class ACR1252U : PCSC.Device
		{
			#region Constructors

			public ACR1252U(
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
				var serialNumber = GetSerialNumber();
				var firmwareVersion = GetFirmwareVersion();

				var additionalInformation = new List<String>();
				{
					additionalInformation.Add($"Firmware {firmwareVersion}");
					if (!String.IsNullOrWhiteSpace(serialNumber))
						additionalInformation.Add($"Serial No. {serialNumber}");
				}

				UpdateDeviceInformation($"ACR1252U ({String.Join("; ", additionalInformation)})");
			}

			#endregion

			public String GetSerialNumber()
			{
				return ReadString(CreateGetSerialNumber());
			}

			private String GetFirmwareVersion()
			{
				return ReadString(CreateGetFirmwareVersion()).Replace("ACR1252U_V", String.Empty);
			}

			/// <summary>
			/// Accepts only replies whose first four bytes are 0xE1, the request's INS byte, 0x00
			/// and 0x00; byte 4 gives the payload length and the payload starts at byte 5, so a
			/// length of 3 copies bytes 5 to 7 and decodes them as ASCII.
			/// </summary>
			private String ReadString(ApduCommand apdu)
			{
				var command = new ControlCommand(apdu);
				client.Execute(command);

				if (!command.OutputBuffer.StartsWith(new Byte[] { 0xE1, apdu.INS, 0x00, 0x00 }))
					throw new Exception("Invalid response!");

				var length = command.OutputBuffer[4];

				var bytes = new Byte[length];
				Array.Copy(command.OutputBuffer, 5, bytes, 0, length);

				return encoding.GetString(bytes);
			}

			private static ApduCommand CreateGetFirmwareVersion()
			{
				return new ApduCommand(0xE0, 0x00, 0x00, 0x18, 0x00);
			}

			private static ApduCommand CreateGetSerialNumber()
			{
				return new ApduCommand(0xE0, 0x00, 0x00, 0x33, 0x00);
			}

			#region Members

			private static readonly System.Text.Encoding encoding = System.Text.Encoding.ASCII;

			#endregion
		}
	}
}
