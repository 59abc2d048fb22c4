/*
 * Command that calls ReadMasterKey on an FL device, passing itself; Execute returns true on
 * success and false after logging any exception.
 */
using System;

namespace JallaBex.Device.Manager {

    public class ReadMasterKeyCommand : DeviceCommand<LORRIVEX.DirectConnect.FL> {

        public ReadMasterKeyCommand(LORRIVEX.DirectConnect.FL device, long id, long optlock) : base(device, id, optlock) {}

        public override bool Execute() {
            try {
                device.ReadMasterKey(this);
                return true;
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
                return false;
            }
        }

    }

}
