/*
 * Command that initializes a device, passing itself so the device can use the LastModified set in
 * the constructor; Execute returns the device's own result, or false after logging an exception.
 */
using System;

namespace JallaBex.Device.Manager {

    public class InitializeDeviceCommand : DeviceCommand<IInitializingDevice> {

        public InitializeDeviceCommand(IInitializingDevice device, long id, long optlock, DateTime lastModified) : base(device, id, optlock, lastModified) {}

        public override bool Execute() {
            try {
                return device.Initialize(this);
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
                return false;
            }
        }

    }

}
