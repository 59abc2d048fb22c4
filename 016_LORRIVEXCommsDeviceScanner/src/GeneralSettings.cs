using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;

namespace LORRIVEX.Comms.DeviceScanner
{
    [XmlRoot(ElementName = "GeneralSettings", Namespace = "http://vendor.example/LORRIVEX.Comms.DeviceScanner.GeneralSettings")]
    public class GeneralSettings
    {
        #region Variables
        private Boolean _useAdvancedInterfaceSettings;
        private IPAddress _ipAddress;
        private String _subnetMask;
        private LORRIVEXDeviceParameters _commonParameters;
        private String _interfaceName;
        #endregion

        #region Properties

        /// <summary>
        /// Set by the constructor from the machine's adapters at that moment and not written to the
        /// file.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<NetworkInterfaceData> NetworkInterfaces { get; private set; }

        public static string ConfigFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LORRIVEX\\LORRIVEX Device Finder\\Config\\LORRIVEX Device Finder.cfg");
            }
        }

        /// <summary>
        /// Saved to the file; on Load the deserialized value replaces the first-interface default
        /// that the constructor set.
        /// </summary>
        public string InterfaceName
        {
            get { return _interfaceName; }
            set { _interfaceName = value; }
        }

        public Boolean UseAllNetworkInterfaces { get; set; }

        [XmlIgnore]
        public String MACAddress { get; set; }

        /// <summary>
        /// Not saved, so after Load the stored address is null until it is set again. The setter
        /// stores any value, but the getter returns it only in advanced mode, which is why
        /// ScanAllNetworks sets both for each address.
        /// </summary>
        [XmlIgnore]
        public IPAddress IPAddress
        {
            get
            {
                IPAddress retVal = null;
                if (_useAdvancedInterfaceSettings)
                {
                    retVal = _ipAddress;
                }
                else
                {
                    retVal = IPAddress.Any;
                }
                return retVal;
            }
            set
            {
                _ipAddress = value;
            }
        }

        public String SubnetMask
        {
            get
            {
                String retVal = String.Empty;
                if (_useAdvancedInterfaceSettings)
                {
                    retVal = _subnetMask;
                }
                else
                {
                    retVal = "0.0.0.0";
                }
                return retVal;
            }
            set
            {
                _subnetMask = value;
            }
        }

        /// <summary>
        /// Milliseconds; used as the socket ReceiveTimeout and, in ScanAllNetworks, divided among
        /// addresses.
        /// </summary>
        public Int32 NetworkScanTimeout { get; set; }

        public String DefaultDirectory { get; set; }

        public Boolean AutoScanOnLaunch { get; set; }

        public Boolean AutoUpdateOnEdit { get; set; }

        public DateTime LastScanTime { get; set; }

        public String LastFilePath { get; set; }

        public Boolean UseAdvancedInterfaceSettings
        {
            get { return _useAdvancedInterfaceSettings; }
            set { _useAdvancedInterfaceSettings = value; }
        }

        public LORRIVEXDeviceParameters CommonParameters
        {
            // Built on first read from the same four-hex-digit codes a device sends: "0701"
            // decodes to "FLEX", "0702" to "RS485(RS232|RS485|Modem)" and "0F04" to
            // "38400(9600|19200|38400|57600)".
            get
            {
                if (_commonParameters == null)
                {
                    _commonParameters = new LORRIVEXDeviceParameters();
                    // this parameters are internal, so you can't set them inside lorrivex device finder
                    _commonParameters["PROT"] = GATUDPProtocol.DecodeProtocol("0701");
                    _commonParameters["RSTYPE"] = GATUDPProtocol.DecodeSerialInterfaceType("0702");
                    _commonParameters["RSBAUD"] = GATUDPProtocol.DecodeBaudRate("0F04");
                    _commonParameters["TCPPORT"] = "8000";
                }
                return _commonParameters;
            }
        }

        public Boolean AllowTelenet { get; set; }

        public Boolean AskToSaveConfiguration { get; set; }
        #endregion

        /// <summary>
        /// Class constructor.
        /// </summary>
        public GeneralSettings()
            : base()
        {
            // These defaults also apply to any value absent from a loaded file, because
            // XmlSerializer runs this constructor before filling properties.
            NetworkScanTimeout = 2 * 1000;
            DefaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LORRIVEX\\LORRIVEX Device Finder");
            AutoScanOnLaunch = false;
            UseAllNetworkInterfaces = true;
            AllowTelenet = false;
            AskToSaveConfiguration = true;

            List<NetworkInterfaceData> networkInterfaceList = new List<NetworkInterfaceData>();

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (IsIPNetworkAddress(ip))
                        {
                            var networkInterfaceData = new NetworkInterfaceData(networkInterface, ip);
                            networkInterfaceList.Add(networkInterfaceData);
                        }
                    }
                }
            }

            NetworkInterfaces = networkInterfaceList;

            var firstNetworkInterface = NetworkInterfaces.FirstOrDefault();

            // With no qualifying adapter the list is empty and InterfaceName stays null.
            if (firstNetworkInterface != null && firstNetworkInterface.NetworkInterface != null)
            {
                _interfaceName = firstNetworkInterface.NetworkInterface.Name;
            }
        }

        /// <summary>
        /// Parse a single settings file only. 
        /// The first file is the path to the application, so parse args starting at 1.
        /// </summary>
        /// <param name="args">String array of all of our command-line args.</param>
        public void ParseCommandLine(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                // Each argument naming an existing file overwrites LastFilePath, so the last one
                // wins; other arguments are ignored.
                if (File.Exists(args[i]))
                {
                    LastFilePath = args[i];
                }
            }
        }

        public String GetApplicationName()
        {
            String retVal = String.Empty;
            return retVal;
        }

        public static GeneralSettings Load(String filePath)
        {
            GeneralSettings retVal = null;
            TextReader reader = null;
            if (File.Exists(filePath) == true)
            {
                try
                {
                    using (reader = new StreamReader(filePath))
                    {
                        XmlSerializer deserializer = new XmlSerializer(typeof(GeneralSettings));
                        // DTD processing is prohibited and no resolver is given, so the reader
                        // fetches no external resources while parsing.
                        retVal = deserializer.Deserialize(XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) as GeneralSettings;
                    }
                }
                catch (IOException)
                {
                    retVal = new GeneralSettings();
                }
                catch (InvalidOperationException)
                {
                    retVal = new GeneralSettings();
                }
            }
            else
            {
                retVal = new GeneralSettings();
            }
            return retVal;
        }

        public void Save(String filePath)
        {
            TextWriter writer = null;
            XmlSerializerNamespaces namespaces = null;
            FileInfo fileInfo = null;
            fileInfo = new FileInfo(filePath);
            // The folder is created first because StreamWriter does not create missing
            // directories; an existing file is overwritten.
            if (!Directory.Exists(fileInfo.DirectoryName))
            {
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }
            using (writer = new StreamWriter(filePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(GeneralSettings));
                namespaces = new XmlSerializerNamespaces();
                // The empty prefix writes the XmlRoot namespace as the default namespace, which
                // the root element must carry for Load to read it back.
                namespaces.Add("", "http://vendor.example/LORRIVEX.Comms.DeviceScanner.GeneralSettings");
                serializer.Serialize(writer, this, namespaces);
            }
        }

        private bool IsIPNetworkAddress(UnicastIPAddressInformation addr)
        {
            // Only IPv4 addresses pass, matching the InterNetwork sockets that GATUDPProtocol
            // creates.
            return addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }
    }
}
