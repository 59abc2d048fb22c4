using System;

namespace JallaBex.Device.Manager {

    /// <summary>
    /// Asks an ID card reader to read a card.
    /// </summary>
    public class ReadEidCommand : DeviceCommand<IEidDevice> {

        public ReadEidCommand(IEidDevice device, long id, long optlock) : base(device, id, optlock) {}

        public override bool Execute() {
            try {
                device.ReadEid(this);
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
            }
            // Returns true even after a failure, which is only logged.
            return true;
        }

    }

}
