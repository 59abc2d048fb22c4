/*
 * Command that sends a text, captured at construction, to a display device; exceptions from
 * DisplayText are logged as errors and Execute still returns true.
 */
using System;

namespace JallaBex.Device.Manager {

    public class DisplayTextCommand : DeviceCommand<IDisplayDevice> {

        private readonly String text;

        public DisplayTextCommand(IDisplayDevice device, long id, long optlock, String text) : base(device, id, optlock) {
            this.text = text;
        }

        public override bool Execute() {
            try {
                device.DisplayText(text);
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
            }
            return true;
        }

    }

}
