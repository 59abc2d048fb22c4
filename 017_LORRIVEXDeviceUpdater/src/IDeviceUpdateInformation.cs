/*
 * Describes what a device reports about itself: its identity, DHCP state, serial interface and
 * network names. Every value is a plain string. The DisplayName, Category and Description
 * attributes shape how each property shows in a property grid. The XmlElement attributes give each
 * property a short XML element name, such as TYPE or SN.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace LORRIVEX.DeviceUpdater
{
    public interface IDeviceUpdateInformation
    {
        [DisplayName("LORRIVEX device type"), 
         Category("Device Information"), 
         Description("Device type"),
         XmlElement("TYPE")]
        string DeviceType { get; set; }

        [DisplayName("LORRIVEX device model"), 
         Category("Device Information"),
         Description("Device model"),
         XmlElement("MODEL")]
        string DeviceModel { get; set; }

        [DisplayName("Article Number"), 
         Category("Device Information"),
         Description("Article number of the device"),
         XmlElement("ARTICLE")]
        string ArticleNumber { get; set; }

        [DisplayName("Serial Number"), 
         Category("Device Information"),
         Description("Serial number of the device"),
         XmlElement("SN")]
        string SerialNumber { get; set; }

        [DisplayName("Firmware Version"), 
         Category("Device Information"),
         Description("Firmware version of the device"),
         XmlElement("HW")]
        string HardwareVersion { get; set; }

        /// <summary>
        /// Kept as text rather than bool, so the flag passes through in whatever form it was given;
        /// callers must parse it themselves.
        /// </summary>
        [DisplayName("DHCP enabled"), 
         Category("DHCP"),
         Description("Determines whether DHCP is enabled"),
         XmlElement("DHCPON")]
        string DHCPEnabled { get; set; }

        [DisplayName("DHCP server address"), 
         Category("DHCP"),
         Description("The IP address of the DHCP server"),
         XmlElement("DHCPIP")]
        string DHCPServerIPAddress { get; set; }

        /// <summary>
        /// This property, NetBiosName and IPAddress have no Category or Description. A property
        /// grid therefore lists them under its default Misc group without help text.
        /// </summary>
        [DisplayName("MAC address"),
         XmlElement("MAC")]
        string MACAddress { get; set; }

        [DisplayName("NetBIOS name"),
         XmlElement("NETNAME")]
        string NetBiosName { get; set; }

        [DisplayName("Firmware version"), 
         Category("Device Information"),
         Description("Firmware version of the device"),
         XmlElement("FW")]
        string FirmwareVersion { get; set; }

        /// <summary>
        /// The rate is a string, so callers must check and convert it before using it as a number.
        /// </summary>
        [DisplayName("Baud rate"), 
         Category("Serial Interface"),
         Description("Baud rate of serial interface"),
         XmlElement("RSBAUD")]
        string BaudRate { get; set; }

        [DisplayName("Serial device address"), 
         Category("Serial Interface"),
         Description("Address of the serial interface"),
         XmlElement("ADR")]
        string SerialDeviceAddress { get; set; }

        [DisplayName("IP address"),
         XmlElement("IP")]
        string IPAddress { get; set; }
    }
}
