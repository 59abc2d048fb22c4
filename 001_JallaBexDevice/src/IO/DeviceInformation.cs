/*
 * Holds identifying and descriptive properties of one device as public fields, such as class and
 * interface GUIDs, paths, names, vendor, product and revision numbers, and serial number.
 */
using System;

namespace JallaBex.Device.IO
{
    public class DeviceInformation
    {
        public string Class;
        public Guid ClassGuid;
        public Guid BusTypeGuid;
        public string DeviceDescription;
        public string DevicePath;
        public string DeviceType;
        public string FriendlyName;
        public string HardwareId;
        public string InstanceId;
        public Guid InterfaceClassGuid;
        public string Manufacturer;
        public string Service;
        public string Path;
        public string PhysicalObjectName;
        public string PortName;
        public ushort RevisionNumber;
        public string SerialNumber;
        public ushort VID;
        public ushort PID;

        /// <summary>
        /// Shallow copy; every field is a string or a value type, so changing the copy's fields
        /// leaves the original unchanged.
        /// </summary>
        public DeviceInformation Clone()
        {
            return (DeviceInformation)MemberwiseClone();
        }

    }
}
