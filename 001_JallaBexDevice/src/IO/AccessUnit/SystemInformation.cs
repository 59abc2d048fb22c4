/*
 * Data contract for a system information reply, mapping its JSON members onto properties; the
 * swVersion member lands in FirmwareVersion and hwVersion in HardwareVersion.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using JallaBex.Device.IO.AccessUnit;

namespace JallaBex.Device.IO.AccessUnit
{
    [DataContract]
    public class SystemInformation
    {
        [DataMember(Name = "deviceName")]
        public string DeviceName { get; set; }

        [DataMember(Name = "variant")]
        public String Variant { get; set; }

        [DataMember(Name = "hwVersion")]
        public string HardwareVersion { get; set; }

        [DataMember(Name = "swVersion")]
        public string FirmwareVersion { get; set; }

        [DataMember(Name = "serialNumber")]
        public string SerialNumber { get; set; }
    }
}
