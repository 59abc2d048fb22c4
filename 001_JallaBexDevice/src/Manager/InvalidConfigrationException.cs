/*
 * Exception for an invalid device configuration, derived from UnrecoverableDeviceException, that
 * names the device's id, model and interface in its message.
 */
using JallaBex.Device.API;
using JallaBex.Device.IO;

namespace JallaBex.Device.Manager
{
    public class InvalidConfigrationException : UnrecoverableDeviceException
    {
        public InvalidConfigrationException(DeviceConfigDto device) : base($"Invalid configration for device (id={device.Id}, model={device.Model}, interface={device.Interface})") { }
    }
}
