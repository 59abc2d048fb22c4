/*
 * Command that asks a relay device for its relay info; a NotSupportedException is logged but still
 * counted as success, while any other exception is logged and returns false.
 */
using System;

namespace JallaBex.Device.Manager {

    public class ReadRelayInfoCommand : DeviceCommand<IRelayDevice> {

        public ReadRelayInfoCommand(IRelayDevice device, long id, long optlock) : base(device, id, optlock) {}

        public override bool Execute() {
            try {
                device.ReadRelayInfo(this);
                return true;
            } catch (NotSupportedException e) {
                logger.Error("Command not supported!", e);
                return true;
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
                return false;
            }
        }

    }

}
