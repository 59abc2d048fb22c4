/*
 * Internal command that triggers Download on its device; exceptions are logged and Execute returns
 * true either way.
 */
using System;

namespace JallaBex.Device.Manager {

    internal class SmartXChangeDownloadCommand : DeviceCommand<SimonsVoss.SmartXChange> {

        public SmartXChangeDownloadCommand(SimonsVoss.SmartXChange device, long id, long optlock) : base(device, id, optlock) {}

        public override bool Execute() {
            try {
                device.Download();
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
            }
            return true;
        }

    }

}
