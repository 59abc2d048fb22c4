/*
 * Extends the inherited smartcard reader with a device description and electronic ID reading.
 * InitializeDeviceInformation queries product name, firmware and hardware revision to build the
 * description. ReadEid chooses an IEid implementation from the card's ATR and lets it fill an
 * event DTO tagged with the command id before sending it. Send forwards raw APDU commands to the
 * PC/SC client.
 */
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Smartcard;
using JallaBex.Events;
using JallaBex.Rest;
using System;

namespace JallaBex.Device.Manager
{
    public static partial class Cherry
    {
        public class ST1044U : HIDGlobal.Omnikey3121, ISmartcardReader, IEidDevice
        {
            public ST1044U(IDeviceManagerService deviceManagerService, ISettingsService settingsService,
                EventBroker eventBroker, PCSC.Client client, long id, string name, int requestTimeout)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
            {
            }

            protected override void InitializeDeviceInformation()
            {
                var name = GetProductName();
                var version = GetFirmwareVersion();
                var hwRev = GetHardwareVersion();

                UpdateDeviceInformation($"Cherry {name} (Firmware {version}; Hardware Rev. {hwRev})");
            }
            
            public void ReadEid(ReadEidCommand command)
            {
                var dto = new SmartcardDocumentIdentificationEventDto {CommandId = command.Id};

                try
                {
                    // The reader itself is handed to the factory together with the ATR attribute.
                    var eid = ISO7816.CreateInstance<IEid>(client.GetAttribute(Attributes.SCARD_ATTR_ATR_STRING), this);
                    eid.PrepareDto(dto);
                }
                catch (Exception exception)
                {
                    logger.Error("Error processing card!", exception);

                    // A failure becomes an error key on the same DTO instead of an exception, so
                    // an event is still sent for the command.
                    dto.AddError("error.message.device.read.eid.failed");
                }

                // Wait blocks until sending finishes, so ReadEid returns only afterwards; each
                // error handed to the callback is logged.
                SendEventAsync(dto, errors => errors.ForEach(e => logger.Error(e.Message))).Wait();
            }

            public byte[] Send(ApduCommand command)
            {
                return client.Send(command);
            }
        }
    }
}
