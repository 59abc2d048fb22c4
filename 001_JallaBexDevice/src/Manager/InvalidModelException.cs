/*
 * Unrecoverable device error for a device configuration with an invalid model; its message carries
 * the device's id and model.
 */
using JallaBex.Device.API;
using JallaBex.Device.IO;
namespace JallaBex.Device.Manager
{
    public class InvalidModelException : UnrecoverableDeviceException
    {
        public InvalidModelException(DeviceConfigDto device) : base($"Invalid model for device (id={device.Id}, model={device.Model})")
        {
        }
    }
}
