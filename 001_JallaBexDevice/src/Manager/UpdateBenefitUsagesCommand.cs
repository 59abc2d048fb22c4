/*
 * Command that has a benefit-usage device update its usages and returns the device's own result,
 * or false after logging an exception.
 */
using System;

namespace JallaBex.Device.Manager {

    public class UpdateBenefitUsagesCommand : DeviceCommand<IBenefitUsageDevice> {

        public UpdateBenefitUsagesCommand(IBenefitUsageDevice device, long id, long optlock) : base(device, id, optlock) {}

        public override bool Execute() {
            try {
                return device.UpdateBenefitUsages();
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
                return false;
            }
        }

    }

}
