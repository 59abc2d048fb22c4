/*
 * Manager-level command that has the DeviceManager update its configuration and returns that
 * call's result, or false after logging an exception.
 */
using System;

namespace JallaBex.Device.Manager {

    public class ReloadConfigurationCommand : DeviceManagerCommand {

        public ReloadConfigurationCommand(DeviceManager deviceManager, long id, long optlock) : base(deviceManager, id, optlock) {}

        public override bool Execute() {
            try {
                return deviceManager.UpdateConfiguration();
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
                return false;
            }
        }

    }

}
