using System;

namespace JallaBex.Device.Manager {

    /// <summary>
    /// Reads locker information for the card number held by the base class.
    /// </summary>
    public class ReadLockerInfoCommand : LockerInfoCommand {

        public ReadLockerInfoCommand(ILockerInfoDevice device, long id, long optlock, String cardNumber) : base(device, id, optlock, cardNumber) {}

        public override bool Execute() {
            try {
                device.ReadLockerInfo(this);
                return true;
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
                // Unlike the fire-and-forget commands, a failure is reported as false.
                return false;
            }
        }

    }

}
