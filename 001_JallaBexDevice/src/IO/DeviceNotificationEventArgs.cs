/*
 * Carries the device path and port name reported with a device arrival or removal.
 */
using System;

namespace JallaBex.Device.IO
{
    public class DeviceNotificationEventArgs : EventArgs
    {
        public string DevicePath { get; set; }
        public string PortName { get; set; }
    }
}
