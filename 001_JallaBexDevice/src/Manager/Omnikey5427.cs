/*
 * Builds this reader's description from three queries through the Omnikey.Device helpers: product
 * name, then firmware version, then hardware revision. It joins them into one formatted string for
 * UpdateDeviceInformation. A failing query throws first, so the description is only updated when
 * all three succeed.
 */
using JallaBex.Device.API;
using JallaBex.Device.IO.Smartcard;
using JallaBex.Events;

namespace JallaBex.Device.Manager
{
    public static partial class HIDGlobal
    {
        public class Omnikey5427 : Omnikey.Device
        {
            public Omnikey5427(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, PCSC.Client client, long id, string name, int requestTimeout)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
            {
            }

            protected override void InitializeDeviceInformation()
            {
                var productName = GetProductName();
                var firmwareVersion = GetFirmwareVersion();
                var hardwareVersion = GetHardwareVersion();
                UpdateDeviceInformation(string.Format("HID {0} (Firmware {1}; Hardware Rev. {2})", productName, firmwareVersion, hardwareVersion));
            }
        }
    }
}
