using System;
using JallaBex.Device.API;

namespace JallaBex.Device.Manager {
    /// <summary>
    /// Opens a cash drawer, recording which user opened it and why.
    /// </summary>
    public class OpenCashDrawerCommand : DeviceCommand<ICashDrawerDevice> {

        /// <summary>
        /// The command is handed to the device whole, so the device can read Reason and UserId.
        /// </summary>
        public OpenCashDrawerCommand(ICashDrawerDevice device, long id, long optlock, long userId, CashDrawerOpeningReason reason) : base(device, id, optlock) {
            Reason = reason;
            UserId = userId;
        }

        public CashDrawerOpeningReason Reason { get; private set; }

        public long UserId { get; private set; }

        public override bool Execute() {
            try {
                device.OpenCashDrawer(this);
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
            }
            // Returns true even when opening failed.
            return true;
        }

    }

}
