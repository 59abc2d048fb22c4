/*
 * Event command that carries a card number to a check-in receiver device; the base Execute runs
 * Fire, which hands this command to the device's check-in handler.
 */
using System;

namespace JallaBex.Device.Manager {

    public class CheckinEventCommand : DeviceEventCommand<ICheckinEventReceiverDevice> {

        public String CardNumber { get; private set; }

        public CheckinEventCommand(ICheckinEventReceiverDevice device, long id, long optlock, String cardNumber) : base(device, id, optlock) {
            CardNumber = cardNumber;
        }

        protected override void Fire() {
            device.OnCheckinEvent(this);
        }

    }

}
