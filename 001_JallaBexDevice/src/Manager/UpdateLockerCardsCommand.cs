/*
 * Command that has a locker-card device update its cards; Execute returns true when the call
 * completes and false after logging an exception.
 */
using System;

namespace JallaBex.Device.Manager {

    public class UpdateLockerCardsCommand : DeviceCommand<ILockerCardDevice> {

        public UpdateLockerCardsCommand(ILockerCardDevice device, long id, long optlock) : base(device, id, optlock) {}

        public override bool Execute() {
            try {
                device.UpdateLockerCards();
                return true;
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
                return false;
            }
        }

    }

}
