/*
 * Event command that carries a card number to a check-out receiver device; the base Execute runs
 * Fire, which hands this command to the device's check-out handler.
 */
using System;

namespace JallaBex.Device.Manager {

    public class CheckoutEventCommand : DeviceEventCommand<ICheckoutEventReceiverDevice> {

        public String CardNumber { get; private set; }

        public CheckoutEventCommand(ICheckoutEventReceiverDevice device, long id, long optlock, String cardNumber) : base(device, id, optlock) {
            CardNumber = cardNumber;
        }

        protected override void Fire() {
            device.OnCheckoutEvent(this);
        }

    }

}
