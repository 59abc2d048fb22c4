/*
 * Command that calls Sync on its access-unit device; Execute returns true when the call completes
 * and false after logging an exception.
 */
using System;

namespace JallaBex.Device.Manager {

    public class SyncOnfitDeviceCommand : DeviceCommand<Onfit.AccessUnit> {

        public SyncOnfitDeviceCommand(Onfit.AccessUnit device, long id, long optlock) : base(device, id, optlock) {}

        public override bool Execute() {
            try {
                device.Sync();
                return true;
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
                return false;
            }
        }

    }

}
