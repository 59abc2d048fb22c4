/*
 * Abstract base for locker-info commands, adding the card number that its read and reset
 * subclasses expose to the device.
 */
using System;

namespace JallaBex.Device.Manager {

    public abstract class LockerInfoCommand : DeviceCommand<ILockerInfoDevice> {

        public String CardNumber { get; private set; }

        public LockerInfoCommand(ILockerInfoDevice device, long id, long optlock, String cardNumber) : base(device, id, optlock) {
            CardNumber = cardNumber;
        }

    }

}
