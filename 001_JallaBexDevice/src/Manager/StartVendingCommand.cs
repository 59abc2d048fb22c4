/*
 * Command that starts vending on a vending device for the card number given at construction;
 * exceptions are logged and Execute returns true regardless of outcome.
 */
using System;

namespace JallaBex.Device.Manager {

    public class StartVendingCommand : DeviceCommand<IVendingDevice> {

        private readonly String cardNumber;

        public StartVendingCommand(IVendingDevice device, long id, long optlock, String cardNumber) : base(device, id, optlock) {
            this.cardNumber = cardNumber;
        }

        public override bool Execute() {
            try {
                device.StartVending(cardNumber);
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
            }
            return true;
        }

    }

}
