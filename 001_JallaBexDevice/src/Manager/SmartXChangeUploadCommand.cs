/*
 * Command that triggers an upload on its device, passing the lastSync time captured at
 * construction; exceptions are logged and Execute returns true regardless of outcome.
 */
using System;

namespace JallaBex.Device.Manager {

    public class SmartXChangeUploadCommand : DeviceCommand<SimonsVoss.SmartXChange> {

        private readonly DateTime lastSync;

        public SmartXChangeUploadCommand(SimonsVoss.SmartXChange device, long id, long optlock, DateTime lastSync) : base(device, id, optlock) {
            this.lastSync = lastSync;
        }

        public override bool Execute() {
            try {
                device.Upload(lastSync);
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
            }
            return true;
        }

    }

}
