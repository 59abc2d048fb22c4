/*
 * Command that targets any IDevice but delegates to the DeviceManager, which reconnects that
 * device; exceptions are logged and Execute returns true regardless.
 */
using System;

namespace JallaBex.Device.Manager {

    public class ReconnectDeviceCommand : DeviceCommand<IDevice> {

        /// <summary>
        /// Kept here because DeviceCommand stores only the device.
        /// </summary>
        private readonly DeviceManager deviceManager;

        public ReconnectDeviceCommand(IDevice device, long id, long optlock, DeviceManager deviceManager) : base(device, id, optlock) {
            this.deviceManager = deviceManager;
        }

        public override bool Execute() {
            try {
                deviceManager.Reconnect(device);
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
            }
            return true;
        }

    }

}
