/*
 * Base for commands acting on the whole DeviceManager instead of one device; it only stores the
 * manager for subclasses.
 */
namespace JallaBex.Device.Manager {

    public abstract class DeviceManagerCommand : Command {

        protected readonly DeviceManager deviceManager;

        protected DeviceManagerCommand(DeviceManager deviceManager, long id, long optlock) : base(id, optlock) {
            this.deviceManager = deviceManager;
        }

    }

}
