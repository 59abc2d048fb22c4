/*
 * Holds the scanned device list that is read from and written to an XML network file, tracks
 * whether anything needs saving, and lists the local IPv4 addresses used for scans. Load
 * deserializes a file, recomputes device conflict flags and clears the modified flag. Save writes
 * the file back and clears the flag again, while ExportDocumentation renders the same list as a
 * plain-text report. Modified combines the network's own flag with each device's IsModified, so
 * edits made on a device are seen without setting the network flag. The two static methods walk
 * the machine's interfaces with the same filter and differ only in what they return.
 */
using LORRIVEX.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace LORRIVEX.Comms.DeviceScanner
{
    #region XML Serialization

    /// <summary>
    /// The root element carries a default namespace, and Save maps it to an empty prefix so the
    /// written document uses it unqualified. The serializer expects the root of files given to Load
    /// to be in this namespace.
    /// </summary>
    [XmlRoot(ElementName = "network", Namespace = "http://vendor.example/schemas/lorrivex_device_finder/network")]
    public class NetworkConfiguration
    {
        #region Elements
        
        [XmlElement("last-scan-time")]
        public DateTime LastScanTime { get; set; }

        /// <summary>
        /// Devices returns this same list instance, so items added through either name are the ones
        /// saved, exported and conflict-checked.
        /// </summary>
        [XmlElement("device")]
        public readonly List<DeviceConfiguration> _devices = new List<DeviceConfiguration>();
        
        #endregion Elements

        #region Parameters

        [XmlIgnore]
        public List<DeviceConfiguration> Devices { get { return _devices; } }

        private Boolean _modified = false;
        [XmlIgnore]
        public Boolean Modified
        {
            // True when the network's own flag is set or, failing that, when any device reports
            // IsModified. Setting false clears only the own flag, so Modified stays true after
            // Load or Save while any device still reports a change.
            get {
                Boolean modified = false;
                if (_modified)
                {
                    modified = _modified;
                }
                else
                {
                    modified = DevicesModified;
                }
                return modified; 
            }
            set { _modified = value; }
        }

        [XmlIgnore]
        public Boolean DevicesModified
        {
            // Stops at the first modified device; an empty list gives false.
            get
            {
                Boolean result = false;
                foreach (var device in _devices)
                {
                    if (device.IsModified)
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }
        }
        #endregion Parameters
        #region Static members
        /// <summary>
        /// Skips loopback interfaces and any that are not up, then keeps only IPv4 unicast
        /// addresses, one entry per address. An interface with two IPv4 addresses therefore appears
        /// twice under the same name.
        /// </summary>
        public static List<NetworkInterfaceData> GetInterfaceList()
        {
            List<NetworkInterfaceData> result = null;
            NetworkInterfaceData data = null;
            
            result = new List<NetworkInterfaceData>();

            IEnumerable<NetworkInterface> interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in interfaces)
            {
                IPInterfaceProperties ip_properties;
                UnicastIPAddressInformationCollection addresses;
                
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    networkInterface.OperationalStatus != OperationalStatus.Up) { continue; }
                ip_properties = networkInterface.GetIPProperties();
                addresses = ip_properties.UnicastAddresses;
                foreach (UnicastIPAddressInformation info in addresses)
                {
                    if (NetworkInterfaceData.IsIPNetworkAddress(info))
                    {
                        data = new NetworkInterfaceData(networkInterface, info);
                        result.Add(data);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Applies the same interface and IPv4 filter as GetInterfaceList but returns only the
        /// address records. NetworkUpdater copies this list into the array it passes to
        /// RefreshDevice when all interfaces are to be used.
        /// </summary>
        public static List<UnicastIPAddressInformation> GetUnicastIPAddressList()
        {
            List<UnicastIPAddressInformation> result = null;

            result = new List<UnicastIPAddressInformation>();

            IEnumerable<NetworkInterface> interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in interfaces)
            {
                IPInterfaceProperties ip_properties;
                UnicastIPAddressInformationCollection addresses;

                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    networkInterface.OperationalStatus != OperationalStatus.Up) { continue; }
                ip_properties = networkInterface.GetIPProperties();
                addresses = ip_properties.UnicastAddresses;
                foreach (UnicastIPAddressInformation info in addresses)
                {
                    if (NetworkInterfaceData.IsIPNetworkAddress(info))
                    {
                        result.Add(info);
                    }
                }
            }
            return result;
        }
        #endregion Static members

        #region Import / Export

        public static NetworkConfiguration Load(TextReader reader)
        {
            NetworkConfiguration network = null;
            XmlSerializer serializer;

            serializer = new XmlSerializer(typeof(NetworkConfiguration));
            network = serializer.Deserialize(reader) as NetworkConfiguration;
            if (network != null) {
                // Conflict flags are recomputed from the loaded devices. The own modified flag is
                // cleared afterwards so that loading alone does not mark the network as changed.
                network.CheckConflicts();
                network.Modified = false;
            }
            return network;
        }

        public void Save(TextWriter writer)
        {
            XmlSerializerNamespaces namespaces = null;
            XmlSerializer serializer;
     
            serializer = new XmlSerializer(typeof(NetworkConfiguration));
            namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "http://vendor.example/schemas/lorrivex_device_finder/network");
            serializer.Serialize(writer, this, namespaces);
            // Cleared only after Serialize returns, so a write that throws leaves the flag as it
            // was.
            Modified = false;
        }

        /// <summary>
        /// Builds the whole report in memory and writes it in one call, so a failure while
        /// formatting writes nothing. The finally block closes the writer in every case, so the
        /// caller cannot use it afterwards. Devices are numbered from 1, and each block ends with
        /// three line breaks.
        /// </summary>
        public void ExportDocumentation(TextWriter writer)
        {
            StringBuilder builder = null;
            int index = 1;
            string newline = Environment.NewLine;

            builder = new StringBuilder();
            try
            {
                builder.Append("LORRIVEX DEVICE FINDER DOCUMENTATION");
                builder.Append(String.Format("{0}===============================================" +
                    "{0}{0}", newline));
                builder.Append(String.Format("Date / Time:  {0}{1}", DateTime.Now, newline));
                builder.Append(String.Format("Device Count: {0}{1}{1}{1}",
                    _devices.Count, newline));
                
                foreach (DeviceConfiguration device in _devices)
                {
                    builder.Append(String.Format("DEVICE: # {0}{1}",index,newline));
                    builder.Append(String.Format("- Last Scan Time:   {0}{1}", device.LastScanTime.Value, newline));
                    builder.Append(String.Format("- MAC Address:      {0}{1}", device.MACAddress, newline));
                    builder.Append(String.Format("- IP Address:       {0}{1}", device.IPAddress, newline));
                    builder.Append(String.Format("- DHCP On:          {0}{1}", device.DHCPEnabled, newline));
                    builder.Append(String.Format("- SubNetMask:       {0}{1}", device.SubnetMask, newline));
                    builder.Append(String.Format("- Gateway:          {0}{1}", device.Gateway, newline));
                    builder.Append(String.Format("- DHCP IP:          {0}{1}", device.DHCPServerIPAddress, newline));
                    builder.Append(String.Format("- DHCP SubNetMask:  {0}{1}", device.DHCPSubnetMask, newline));
                    builder.Append(String.Format("- DHCP Gateway:     {0}{1}", device.DHCPDefaultGateway, newline));
                    builder.Append(String.Format("- NetBIOS Name:     {0}{1}", device.NetBiosName, newline));
                    builder.Append(String.Format("- Device Type:      {0}{1}", device.DeviceType, newline));
                    builder.Append(String.Format("- Serial Number:    {0}{1}", device.SerialNumber, newline));
                    builder.Append(String.Format("- Article Number:   {0}{1}", device.ArticleNumber, newline));
                    builder.Append(String.Format("- Model:            {0}{1}", device.DeviceModel, newline));
                    builder.Append(String.Format("- Firmware Version: {0}{1}", device.FirmwareVersion, newline));
                    builder.Append(String.Format("- Hardware Version: {0}{1}", device.HardwareVersion, newline));
                    builder.Append(String.Format("- DNS 1 IP:         {0}{1}", device.DNS1, newline));
                    builder.Append(String.Format("- DNS 2 IP:         {0}{1}", device.DNS2, newline));
                    builder.Append(String.Format("- RS Type:          {0}{1}", device.SerialInterfaceType, newline));
                    builder.Append(String.Format("- Protocol:         {0}{1}", device.Protocol, newline));
                    builder.Append(String.Format("- TCP Port:         {0}{1}", device.ServerPort, newline));
                    builder.Append(String.Format("- Address:          {0}{1}", device.SerialDeviceAddress, newline));
                    builder.Append(String.Format("- TimeSync IP:      {0}{1}{1}{1}", device.TimeSyncIP, newline));
                    index++;
                }
                writer.Write(builder);
                writer.Flush();
            }
            finally { writer.Close(); }
        }
        #endregion Import / Export

        #region Conflicts

        /// <summary>
        /// Clears every flag first so a device no longer in conflict loses a stale mark, then
        /// compares each unordered pair once and marks both sides on a hit. For three devices the
        /// pairs are (0,1), (0,2) and (1,2). With zero or one device the outer loop does not run
        /// and all flags stay false.
        /// </summary>
        public void CheckConflicts()
        {
            DeviceConfiguration device = null;
            DeviceConfiguration other = null;

            foreach (DeviceConfiguration d in _devices)
            {
                d.HasConflict = false;
            }
            
            for (int x = 0; x < _devices.Count - 1; x++)
            {
                device = _devices[x];
                for (int i = x + 1; i < _devices.Count; i++)
                {
                    other = _devices[i];
                    if (device.ConflictsWith(other)) { device.HasConflict = other.HasConflict = true; }
                }
            }
        }
        #endregion Conflicts

        #region Devices

        public void ClearDevices()
        {
            // Empties the list in place, keeping the same instance that Devices returns; it does
            // not change the modified flag or LastScanTime.
            _devices.RemoveRange(0, _devices.Count);
        }
        #endregion Devices
    }
    #endregion XML Serialization
}
