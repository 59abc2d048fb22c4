/*
 * Base for device event commands: Execute is sealed, so subclasses only supply Fire, and any
 * exception from Fire is logged as a warning while true is still returned.
 */
using System;

namespace JallaBex.Device.Manager {

    public abstract class DeviceEventCommand<T> : DeviceCommand<T> where T : IDevice {

        protected DeviceEventCommand(T device, long id, long optlock) : base(device, id, optlock) {}

        public sealed override bool Execute() {
            try {
                Fire();
            } catch (Exception e) {
                logger.Warn("Error processing event!", e);
            }
            return true;
        }

        protected abstract void Fire();

    }

}
