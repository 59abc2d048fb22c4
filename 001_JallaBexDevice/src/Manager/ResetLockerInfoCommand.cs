/*
 * Command that has a locker-info device reset data for the command's card number; Execute returns
 * true when the call completes and false after logging an exception.
 */
using System;

namespace JallaBex.Device.Manager {

    public class ResetLockerInfoCommand : LockerInfoCommand {

        public ResetLockerInfoCommand(ILockerInfoDevice device, long id, long optlock, String cardNumber) : base(device, id, optlock, cardNumber) {}

        public override bool Execute() {
            try {
                device.ResetLockerInfo(this);
                return true;
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
                return false;
            }
        }

    }

}
