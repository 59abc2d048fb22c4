using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.ComponentModel;

namespace LORRIVEX.Comms.DeviceScanner
{	
	/// <summary>
	/// Each device keeps two parameter sets: values reported by the device ("network") and values
	/// changed by the user. Reads merge them with user values taking precedence, and updates send
	/// only the user values that differ from the network ones.
	/// </summary>
	[XmlRootAttribute(ElementName = "device", Namespace = "http://devices.example/schemas/lorrivex_device_finder/network")]
	public class DeviceConfiguration : IXmlSerializable, LORRIVEX.DeviceUpdater.IDeviceUpdateInformation
	{		
		#region private data members

		private LORRIVEXDeviceParameters _networkDeviceParameters = null;
		private LORRIVEXDeviceParameters _userDeviceParameters = null;

		#endregion private data members

		#region public stuff
        
		#region public properties -------------------------------------------------------

		[DisplayName("Device description")]
		[System.Xml.Serialization.XmlElementAttribute("description")]        
        public string Description {get; set;}

        [DisplayName("MAC address")]
        [System.Xml.Serialization.XmlElementAttribute("MAC")]
		public string MACAddress {
			// All the string properties below follow one pattern. The getter returns the merged
			// value, so a pending user change shows up in the property. The setter writes into the
			// network set, so setting a property records a reported value and is never sent as an
			// update.
			get {return GetParameter("MAC");}
			set {SetNetworkParameter("MAC",value);}
		}
		
		[DisplayName("IP address")]
		[System.Xml.Serialization.XmlElementAttribute("IP")]
		public string IPAddress {
			get {return GetParameter("IP");}
			set {SetNetworkParameter("IP",value);}
		}        
		
		[DisplayName("Timesync IP")]
		[System.Xml.Serialization.XmlElementAttribute("TIMESYNCIP")]
		public string TimeSyncIP {
			get {return GetParameter("TIMESYNCIP");}
			set {SetNetworkParameter("TIMESYNCIP",value);}
		}
		
		[DisplayName("Subnet mask")]
		[System.Xml.Serialization.XmlElementAttribute("SNM")]
		public string SubnetMask {
			get {return GetParameter("SNM");}
			set {SetNetworkParameter("SNM",value);}
		}
		
		[DisplayName("Gateway")]
		[System.Xml.Serialization.XmlElementAttribute("GTW")]
		public string Gateway {
			get {return GetParameter("GTW");}
			set {SetNetworkParameter("GTW",value);}
		}
		
		[DisplayName("NetBIOS name")]
		[System.Xml.Serialization.XmlElementAttribute("NETNAME")]
        public string NetBiosName {
            get { return GetParameter("NETNAME"); }
            set { SetNetworkParameter("NETNAME", value); }
        }

        [DisplayName("LORRIVEX device serial number")]
		[Category("Device Information")]
        [Description("Serial number of the device")]
		[System.Xml.Serialization.XmlElementAttribute("SN")]
		public string SerialNumber {
			get {return GetParameter("SN");}
			set {SetNetworkParameter("SN",value);}
		}
		
		[DisplayName("LORRIVEX device article number")]
		[Category("Device Information")]
        [Description("Article number of the device")]
		[System.Xml.Serialization.XmlElementAttribute("AN")]
		public string ArticleNumber {
			get {return GetParameter("AN");}
			set {SetNetworkParameter("AN",value);}
		}
		
		[DisplayName("LORRIVEX device type")]
		[Category("Device Information")]
        [Description("Device type")]
		[System.Xml.Serialization.XmlElementAttribute("TYPE")]
		public string DeviceType {
			get {return GetParameter("TYPE");}
			set {SetNetworkParameter("TYPE",value);}
		}
		
		[DisplayName("LORRIVEX device model")]
		[Category("Device Information")]
        [Description("Device model")]
		[System.Xml.Serialization.XmlElementAttribute("MODEL")]
		public string DeviceModel {
			get {return GetParameter("MODEL");}
			set {SetNetworkParameter("MODEL",value);}
		}
		
		[DisplayName("Firmware version")]
		[Category("Device Information")]
        [Description("Firmware version of the device")]
		[System.Xml.Serialization.XmlElementAttribute("FW")]
		public string FirmwareVersion {
			get {return GetParameter("FW");}
			set {SetNetworkParameter("FW",value);}
		}
		
		[DisplayName("Hardware version")]
		[Category("Device Information")]
        [Description("Hardware version of the device")]
		[System.Xml.Serialization.XmlElementAttribute("HW")]
		public string HardwareVersion {
			get {return GetParameter("HW");}
			set {SetNetworkParameter("HW",value);}
		}

        [DisplayName("Server Port")]
        [Category("IP Settings")]
        [Description("Server port for IP communication")]
		[System.Xml.Serialization.XmlElementAttribute("TCPPORT")]
		public string ServerPort {
			get {return GetParameter("TCPPORT");}
			set {SetNetworkParameter("TCPPORT", value);}
		}
		
		[DisplayName("DHCP enabled")]
		[Category("DHCP")]
        [Description("Determines whether DHCP is enabled")]
		[System.Xml.Serialization.XmlElementAttribute("DHCPON")]
		public string DHCPEnabled {
			get {return GetParameter("DHCPON");}
			set {SetNetworkParameter("DHCPON",value);}
		}
		
		[DisplayName("DHCP server address")]
		[Category("DHCP")]
        [Description("The IP address of the DHCP server")]
		[System.Xml.Serialization.XmlElementAttribute("DHCPIP")]
		public string DHCPServerIPAddress {
			get {return GetParameter("DHCPIP");}
			set {SetNetworkParameter("DHCPIP",value);}
		}
		
		[DisplayName("DHCP subnet mask")]
		[Category("DHCP")]
        [Description("The subnet mask for the DHCP server")]
		[System.Xml.Serialization.XmlElementAttribute("DHCPSNM")]
		public string DHCPSubnetMask {
			get {return GetParameter("DHCPSNM");}
			set {SetNetworkParameter("DHCPSNM",value);}
		}
		
		[DisplayName("DHCP default gateway")]
		[Category("DHCP")]
        [Description("The default gateway for the DHCP server")]
		[System.Xml.Serialization.XmlElementAttribute("DHCPGTW")]
		public string DHCPDefaultGateway {
			get {return GetParameter("DHCPGTW");}
			set {SetNetworkParameter("DHCPGTW",value);}
		}
		
		[DisplayName("Primary DNS IP Address")]
		[Category("DHCP")]
        [Description("The IP address of the primary DNS")]
		[System.Xml.Serialization.XmlElementAttribute("DNS1")]
		public string DNS1 {
			get {return GetParameter("DNS1");}
			set {SetNetworkParameter("DNS1",value);}
		}
		
		[DisplayName("Secondary DNS IP Address")]
		[Category("DHCP")]
        [Description("The IP address of the secondary DNS")]
		[System.Xml.Serialization.XmlElementAttribute("DNS2")]
		public string DNS2 {
			get {return GetParameter("DNS2");}
			set {SetNetworkParameter("DNS2",value);}
		}
		
		[DisplayName("Primary WINS IP Address")]
		[Category("DHCP")]
        [Description("The IP address of the primary WINS")]
		[System.Xml.Serialization.XmlElementAttribute("WINS1")]
		public string WINS1 {
			get {return GetParameter("WINS1");}
			set {SetNetworkParameter("WINS1",value);}
		}
		
		[DisplayName("Secondary WINS IP Address")]
		[Category("DHCP")]
        [Description("The IP address of the secondary WINS")]
		[System.Xml.Serialization.XmlElementAttribute("WINS2")]
		public string WINS2 {
			get {return GetParameter("WINS2");}
			set {SetNetworkParameter("WINS2",value);}
		}

        [DisplayName("Serial interface type")]
        [Category("Serial Interface")]
        [Description("Type of serial interface")]
        [System.Xml.Serialization.XmlElementAttribute("RSTYPE")]
		public string SerialInterfaceType {
			get {return GetParameter("RSTYPE");}
			set {SetNetworkParameter("RSTYPE",value);}
		}
		
		[DisplayName("Baud rate")]
		[Category("Serial Interface")]
        [Description("Baud rate of serial interface")]
		[System.Xml.Serialization.XmlElementAttribute("RSBAUD")]
		public string BaudRate {
			get {return GetParameter("RSBAUD");}
			set {SetNetworkParameter("RSBAUD",value);}
		}
		
		[DisplayName("Protocol")]
		[Category("Serial Interface")]
        [Description("Protocol of serial interface")]
		[System.Xml.Serialization.XmlElementAttribute("PROT")]
		public string Protocol {
			get {return GetParameter("PROT");}
			set {SetNetworkParameter("PROT",value);}
		}
		
		[DisplayName("Serial device address")]
		[Category("Serial Interface")]
        [Description("Address of the serial interface")]
		[System.Xml.Serialization.XmlElementAttribute("ADR")]
		public string SerialDeviceAddress {
			get {return GetParameter("ADR");}
			set {SetNetworkParameter("ADR",value);}
		}

        [DisplayName("Devices time")]
		[Category("Device Information")]
        [Description("Current time on the device")]
		[System.Xml.Serialization.XmlElementAttribute("DATETIME")]
		public string DeviceDateTime {
			get {return GetParameter("DATETIME");}
			set {SetNetworkParameter("DATETIME",value);}
		}

		[DisplayName("Devices time UTC")]
		[Category("Device Information")]
        [Description("Current time UTC on the device")]
		[System.Xml.Serialization.XmlElementAttribute("DATETIME.UTC")]
		public string DeviceDateTimeUTC {
			get {return GetParameter("DATETIME.UTC");}
			set {SetNetworkParameter("DATETIME.UTC",value);}
		}

		/// <summary>
        /// Last scan time of the device
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("last-scan-time")]
        public DateTime? LastScanTime {
			get {
				DateTime? result = null;
				
				// A configuration built only from user parameters has no scan time.
				if (_networkDeviceParameters != null) {
					result = _networkDeviceParameters.LastScanTime;
				}
				return result;
			}
        }

        /// <summary>
        /// True iff the device has the same IP or NetBIOS address 
        /// as another one.
        /// </summary>
        [XmlIgnore]
        public bool HasConflict {get; set;}

        /// <summary>
        /// True iff the device is recognized as a valid device.
        /// </summary>
        [XmlIgnore]
        public bool IsValidDevice {
            // Reads the merged parameters, so a MAC given only in the user set also makes the
            // device count as valid.
            get {return MACAddress!=null;}
        }

        /// <summary>
        /// True iff a configuration information was changed but not
        /// yet sent to the device.
        /// </summary>
        [XmlIgnore]
        public bool IsModified {
			get {
				// Any non-null difference counts as modified, even one that holds no parameters;
				// what the subtraction returns when nothing differs decides this.
				return (GetUpdateParameters() != null);
			}
        }

        [XmlIgnore]
        public LORRIVEXDeviceErrors LastErrors {get; set;}

        /// <summary>
        /// Address this device was last known to use. This can be
        /// different from the configured address.
        /// </summary>
        [XmlIgnore]
		public System.Net.IPEndPoint LastKnownAddress {get; set;}
		
		[XmlIgnore]
		public bool IsRestarting{
			get {
				bool result = false;
				// No reply from the device yet means it is not reported as restarting.
				if (LastErrors != null)
					result = LastErrors.IsRestarting;
				return result;
			}
		}
		
		/// <summary>
		/// Returns the address this device used in the latest connection,
		/// or, if there were no connections, the configured IP.
		/// </summary>
		[XmlIgnore]
		public string EffectiveIPAddress {
			get {
				string result = String.Empty;
				
				// Order matters here: an actual reply address beats configured values. With DHCP
				// on ("1") the DHCP server address is used in place of the static IP.
				if (LastKnownAddress != null) {
					result = LastKnownAddress.Address.ToString();
				} else if ("1".Equals(DHCPEnabled)) {
					result = DHCPServerIPAddress;
				} else {
					result = IPAddress;
				}
				return result;
			}			
		}
		
		/// <summary>
		/// Tests whether this object conflicts with the argument, i.e.
		/// it has the same IP, NetBIOS, etc..
		/// </summary>
		/// <param name="other">
		/// A <see cref="DeviceConfiguration"/>
		/// </param>
		/// <returns>
		/// A <see cref="System.Boolean"/>
		/// </returns>
		public bool ConflictsWith(DeviceConfiguration other) {
			bool result = false;
			
			// Compares EffectiveIPAddress rather than IPAddress, so two devices that last answered
			// from the same address conflict even if their configured IPs differ. Empty strings
			// are not null, so two devices that both lack an address may be reported as
			// conflicting.
			if (EffectiveIPAddress != null && EffectiveIPAddress.Equals(other.EffectiveIPAddress)) {
				result = true;
			} else if (NetBiosName != null && NetBiosName.Equals(other.NetBiosName)) {
				result = true;
			}
			return result;
		}
		
		
        /// <summary>
        /// Constructs a configuration for a ntework device
        /// </summary>
        /// <param name="deviceParameters"></param>
        /// <returns></returns>
        public static DeviceConfiguration FromNetwork(LORRIVEXDeviceParameters deviceParameters) {
            // Also takes the reply address out of the parameters and into LastKnownAddress; see
            // SetNetworkParameters.
            DeviceConfiguration dev = new DeviceConfiguration();
            dev.SetNetworkParameters(deviceParameters, null);
            return dev;
        }
		
        /// <summary>
        /// Constructs a configuration from user defined parameters
        /// </summary>
        /// <param name="deviceParameters"></param>
        /// <returns></returns>
        public static DeviceConfiguration FromUser(LORRIVEXDeviceParameters deviceParameters) {
            DeviceConfiguration dev = new DeviceConfiguration();
            // The argument is stored by reference and not copied, so later changes by the caller
            // show up in this configuration.
            dev.SetUserParameters(deviceParameters);
            return dev;
        }
		
        /// <summary>
        /// Removes user device parameters from the update list that are 
        /// unchanged in the network device and records errors.
        /// </summary>
        public void ConsolidateNetworkDevice(LORRIVEXDeviceErrors deviceErrors) {
            if (_userDeviceParameters != null && _networkDeviceParameters != null) {
                // Consolidate returns null once every user value has been taken over without
                // error. Only then are the pending user changes dropped; otherwise they stay
                // pending so they can be sent again.
                LastErrors = _networkDeviceParameters.Consolidate(_userDeviceParameters, deviceErrors);
                if (LastErrors == null)
                    _userDeviceParameters = null;
            }
        }

        /// <summary>
        /// Returns new, modified device parameters for the update.
        /// </summary>
        /// <returns>
        /// A <see cref="LORRIVEXDeviceParameters"/>
        /// </returns>
        public LORRIVEXDeviceParameters GetUpdateParameters() {
            
                        
            LORRIVEXDeviceParameters result = null;
            
            if (_userDeviceParameters != null) {
                if (_networkDeviceParameters != null) {
                    // Only the entries that differ from what the device reports are sent. With no
                    // network data, for example a configuration loaded from the user, everything
                    // the user set is sent.
                    result = _userDeviceParameters - _networkDeviceParameters;
                } else {
                    result = _userDeviceParameters;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a summary of all configured parameters.
        /// </summary>
        /// <returns>
        /// A <see cref="LORRIVEXDeviceParameters"/>
        /// </returns>
        public LORRIVEXDeviceParameters GetCurrentParameters() {
			
            LORRIVEXDeviceParameters result = null;
            
            result = new LORRIVEXDeviceParameters();
            // Order matters: user values are applied second so that they override network values.
            if (_networkDeviceParameters != null) 
                result.SetNewParameters(_networkDeviceParameters, null);
            
            if (_userDeviceParameters != null) {
                result.SetNewParameters(_userDeviceParameters, null);
            }
            return result;
        }

        /// <summary>
        /// Returns the object that contains additional user set parameters.
        /// Creates that object if neccesary.
        /// </summary>
        /// <returns>
        /// A <see cref="LORRIVEXDeviceParameters"/>
        /// </returns>
        public LORRIVEXDeviceParameters GetUserParameters() {
            // Creating the set here makes IsModified depend on its contents rather than its
            // existence; an empty set still goes through the subtraction in GetUpdateParameters.
            if (_userDeviceParameters == null)
                _userDeviceParameters = new LORRIVEXDeviceParameters();
            return _userDeviceParameters;
        }


        /// <summary>
        /// Copies network status information from the argument
        /// device configuration.
        /// </summary>
        /// <param name="other">
        /// A <see cref="DeviceConfiguration"/>
        /// </param>
        public void OverwriteFromNetwork(DeviceConfiguration other) {
            // Shares the other object's network set and does not copy it. User changes on this
            // object are kept, so pending edits survive a rescan.
            _networkDeviceParameters = other._networkDeviceParameters;
            LastKnownAddress = other.LastKnownAddress;
        }
		

        /// <summary>
        /// Returns the device parameters as inherited from the device or from
        /// user changes, giving precedence to  the latter.
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
		public string GetParameter(string parameter) {
			string result = String.Empty;
			
			// This builds a fresh merged set on every call, so each property read pays for a full
			// merge.
			result = GetCurrentParameters()[parameter];
			return result;
		}

        /// <summary>
        /// Throws NullReferenceException when there is no network set, as for configurations
        /// created only by FromUser.
        /// </summary>
        public bool CanChangeParameter(string parameter) {
            // note, this only works for devices loaded from the UDP answer!
            return ! _networkDeviceParameters.IsReadOnly(parameter);
        }

        /// <summary>
        /// Sets a parameter in the "user" category.  
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public void SetUserParameter(string parameter, string value)
        {
            if (_userDeviceParameters == null)
                _userDeviceParameters = new LORRIVEXDeviceParameters();
            _userDeviceParameters[parameter] = value;
        }

        /// <summary>
        /// Sets a parameter in the "network" category.
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public void SetNetworkParameter(string parameter, string value)
        {
            if (_networkDeviceParameters == null)
                _networkDeviceParameters = new LORRIVEXDeviceParameters();
            _networkDeviceParameters[parameter] = value;
        }

        /// <summary>
        /// Applies common parameters to the configuration.
        /// </summary>
        /// <param name="commonParameters"></param>
        public void ApplyCommonParameters(LORRIVEXDeviceParameters commonParameters) {
            LORRIVEXDeviceParameters result = null;
			
			result = new LORRIVEXDeviceParameters();
            // Current values, including pending user changes, form the base. Common parameters are
            // applied last and win. The result then replaces the user set, so every current value
            // becomes a user value. GetUpdateParameters still sends only those that differ from
            // the network.
            result.OverwriteParameters(GetCurrentParameters());
			
            result.OverwriteParameters(commonParameters);
			
			_userDeviceParameters = result;
        }

        /// <summary>
        /// Gives an overview of all known information about this device; for
        /// debugging.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/>
        /// </returns>
        public override string ToString() {
            string s = string.Empty;
            LORRIVEXDeviceParameters tmp = null;

            s = GetType().ToString();
            if (_userDeviceParameters != null)
                s += "\r\nuser: " + _userDeviceParameters;
            if (_networkDeviceParameters != null)
                s += "\r\nnetw: " + _networkDeviceParameters;
            
            if (_userDeviceParameters != null && _networkDeviceParameters != null) {
                // "updt" lists what would be sent. "urev" lists the network values that the user
                // overrides.
                tmp = _userDeviceParameters - _networkDeviceParameters;
                if (tmp != null)
                    s += "\r\nupdt: " + tmp;
                tmp = _networkDeviceParameters - _userDeviceParameters;
                if (tmp != null)
                    s += "\r\nurev: " + tmp;
            }
            return s;
        }
        #endregion public properties -------------------------------------------------------

        #region IXmlSerializable interface implementation

        /// <summary>
        /// This schema does not really exist - return null;
        /// </summary>
        /// <returns></returns>
        public XmlSchema GetSchema() {
            return null;
        }

        /// <summary>
        /// Reads the configuration from XML 
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader) {
            XmlDocument doc = null;
            XmlAttribute descriptionAttribute = null;
			XmlAttribute lastScanTimeAttribute = null;
            
            if (_networkDeviceParameters == null) 
                _networkDeviceParameters = new LORRIVEXDeviceParameters();
            
            doc = new XmlDocument();
            bool isEmpty = reader.IsEmptyElement;
            // Reading the subtree into a DOM consumes the element's content, so only the end tag
            // is left for ReadEndElement. An empty element has no end tag and is skipped instead.
            doc.Load(reader.ReadSubtree());
            
            descriptionAttribute = doc.DocumentElement.Attributes["description"];
            if (descriptionAttribute != null)
                Description = descriptionAttribute.Value;
			
			lastScanTimeAttribute = doc.DocumentElement.Attributes["last-scan-time"];
            if (lastScanTimeAttribute != null)
                _networkDeviceParameters.LastScanTime = DateTime.Parse(lastScanTimeAttribute.Value);
            
            // Loaded values always go into the network set, because only the network set is
            // written out. Pending user changes are therefore never saved or restored.
            _networkDeviceParameters.ReadXML(doc);
            
            if (isEmpty)
                reader.Read();
            else
                reader.ReadEndElement();
        }

        /// <summary>
        /// Writes the configuration as XML.
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer) {
            if (Description != null) 
                writer.WriteAttributeString("description", Description);
			// Description and scan time are written as attributes of the root element, matching
			// what ReadXml looks for.
			if (LastScanTime.HasValue)
                writer.WriteAttributeString("last-scan-time", LastScanTime.Value.ToString("O"));
            if (_networkDeviceParameters != null) 
                _networkDeviceParameters.WriteXML(writer);            
        }

        #endregion ixmlserializable interface

        #endregion public stuff

        #region private stuff
        #region private methods

        /// <summary>
        /// Take over the data from the argument into the network
        /// information part of the object.
        /// </summary>
        /// <param name="fromNetwork"></param>
        private void SetNetworkParameters(LORRIVEXDeviceParameters fromNetwork, LORRIVEXDeviceErrors errors) {
            string s = string.Empty;
            
            if (_networkDeviceParameters == null)
                _networkDeviceParameters = new LORRIVEXDeviceParameters();

            // record the last known IP address.
            s = fromNetwork["_LastKnownAddress"];
            // The reply address is a pseudo parameter. It is cleared on the argument itself so
            // that it does not end up among the device parameters. The caller's object is changed.
            fromNetwork["_LastKnownAddress"] = null;
            
            _networkDeviceParameters.SetNewParameters(fromNetwork, errors);
            
            if (s != null)
                LastKnownAddress = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(s), GATUDPProtocol.LORRIVEX_UDP_SERVER_PORT);
            else
                LastKnownAddress = null;
        }

        /// <summary>
        /// Take over the data from the argument into the user
        /// information part of the object. If the argument is null,
        /// clear the user information.
        /// </summary>
        /// <param name="fromUser"></param>
        private void SetUserParameters(LORRIVEXDeviceParameters fromUser) {
            _userDeviceParameters = fromUser;
        }

        #endregion private methods
        #endregion private stuff
    }
}
