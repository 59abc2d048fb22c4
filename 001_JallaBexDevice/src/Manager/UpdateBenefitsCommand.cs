/*
 * Command that passes itself, with the LastModified set at construction, to a benefit device's
 * update and returns its result, or false after logging an exception.
 */
using System;

namespace JallaBex.Device.Manager {

    public class UpdateBenefitsCommand : DeviceCommand<IBenefitDevice> {

        public UpdateBenefitsCommand(IBenefitDevice device, long id, long optlock, DateTime lastModified) : base(device, id, optlock, lastModified) {}

        public override bool Execute() {
            try {
                return device.UpdateBenefits(this);
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
                return false;
            }
        }

    }

}
