/*
 * Manager-level command that refreshes the status of each device in the DeviceManager's Devices
 * collection and always returns true.
 */
using System;

namespace JallaBex.Device.Manager {

    public class UpdateDeviceStatusCommand : DeviceManagerCommand {

        public UpdateDeviceStatusCommand(DeviceManager deviceManager, long id, long optlock) : base(deviceManager, id, optlock) {}

        public override bool Execute() {
            // Locking on the collection keeps out other code that locks the same collection while
            // the loop iterates.
            lock (deviceManager.Devices) {
                foreach (IDevice device in deviceManager.Devices) {
                    // A try around each device lets one failing device be logged by its id without
                    // stopping the rest.
                    try {
                        device.UpdateStatus();
                    } catch (Exception e) {
                        logger.Error($"Error while updating status! (id={device.Id})", e);
                    }
                }
            }
            return true;
        }

    }

}
