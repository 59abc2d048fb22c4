/*
 * Command that has a relay device activate its relay, passing itself so the device can read the
 * parameters dictionary.
 */
using System;
using System.Collections.Generic;

namespace JallaBex.Device.Manager {

    public class ActivateRelayCommand : DeviceCommand<IRelayDevice> {

        public ActivateRelayCommand(IRelayDevice device, long id, long optlock, Dictionary<string, object> parameters) : base(device, id, optlock, parameters) {}

        public override bool Execute() {
            try {
                device.ActivateRelay(this);
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
            }
            // Returns true even when ActivateRelay threw, since the exception is only logged.
            return true;
        }

    }

}
