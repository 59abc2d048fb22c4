/*
 * Builds the description of a PC/SC reader from the client's device revision and, when present,
 * its serial number.
 */
using System.Collections.Generic;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;

namespace JallaBex.Device.Manager
{
    public static partial class Cherry
    {
        public class TC1200 : PCSC.Device
        {
            public TC1200(IDeviceManagerService deviceManagerService, ISettingsService settingsService,
                EventBroker eventBroker, PCSC.Client client, long id, string name, int requestTimeout)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
            {
            }

            protected override void InitializeDeviceInformation()
            {
                var additionalInfo = new List<string>();

                additionalInfo.Add($"Firmware {client.DeviceRevision}");
                // A null, empty or whitespace serial is left out, so the parentheses then hold
                // only the firmware entry; otherwise the two entries are joined with "; ".
                if (!string.IsNullOrWhiteSpace(client.SerialNumber))
                    additionalInfo.Add("Serial No. " + client.SerialNumber);

                UpdateDeviceInformation("Cherry TC-1200 (" + string.Join("; ", additionalInfo) + ")");
            }
        }
    }
}
