/*
 * Lists the hardware platforms a device can be; Unknown comes first, so it is the enum's zero and
 * default value.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace LORRIVEX.DeviceUpdater.Data
{
    [Serializable()]
    public enum DevicePlattform
    {
        Unknown,
        WindowsCE,
        SAM7x,
        LORRIVEX_Terminal,
        HCS08,
        ATMega,
        G7,
        SAM7xBaseline,
    }
}
