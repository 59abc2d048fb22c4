/*
 * Unrecoverable device error for a device configuration with an unsupported interface; its message
 * carries the device's id, model and interface.
 */
using JallaBex.Device.API;
using JallaBex.Device.IO;
namespace JallaBex.Device.Manager
{
    public class UnsupportedInterfaceException : UnrecoverableDeviceException
    {
        public UnsupportedInterfaceException(DeviceConfigDto device) : base($"Unsupported interface for device (id={device.Id}, model={device.Model}, interface={device.Interface})")
        {
        }
    }
}
