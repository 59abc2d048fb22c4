namespace LORRIVEX.Framework.CommunicationInterfaces.Services.Configuration
{
    #region Imports

    using LORRIVEX.Framework.CommunicationInterfaces.Services;
    using LORRIVEX.Framework.Communication.Tcp;
    using LORRIVEX.Framework.Entities;
    using LORRIVEX.Framework.Settings.Settings;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;
    using System.Collections;

    #endregion Imports

    /// <summary>
    /// Configuration class for interface. Implements the Load-Save sequence for loading settings from and
    /// saving settings to an XML file.
    /// </summary>
    public abstract class InterfaceConfigurationBase : EntityBase<int>, ICommunicationConfiguration
    {
        #region Private fields

        private string _path;
        private string _remoteLocation;
        private int _portNumber;
        private int _responseTimeout;
        private bool _mustLogin;
        private string _password;
        private string _passwordSalt = string.Empty;
        private Encoding _encoding;
        private IInterfaceSerializer _serializer;
        private string _startOfFrame;
        private string _endOfNotificationFrame;
        private string _endOfFrame;
        private CommandProtocol _commandProtocol;
        private bool _isAuditInterface;

        #endregion Private fields

        #region Abstract Properties

        public abstract string InterfaceName { get; }

        [Browsable(false)]
        public abstract IEnumerable<IInterfaceSerializer> AvailableSerializers { get; }

        /// <summary>
        /// Defines the parallel process grade (i.e. maximum number of clients)
        /// </summary>
        public abstract int ParallelProcessGrade { get; }

        /// <summary>
        /// Provides all available commands that can be sent to the interface. The key of the dictionary is the
        /// command caption, value defines whether the command is enabled.
        /// </summary>
        public abstract Dictionary<string, bool> AvailableCommands { get; }

        #endregion Abstract Properties

        #region Public Properties

        /// <summary>
        /// Gets/sets the remote location to which the interface has to connect
        /// </summary>
        public virtual string RemoteLocation { get { return _remoteLocation; } set { _remoteLocation = value; OnPropertyChanged("RemoteLocation"); } }

        /// <summary>
        /// Gets/sets the port number on which the interface is listening
        /// </summary>
        public virtual int PortNumber { get { return _portNumber; } set { _portNumber = value; OnPropertyChanged("PortNumber"); } }

        /// <summary>
        /// Gets/sets the delay (in millisecond) after which a response must be received, otherwise it is handled as a communication error (timeout)
        /// </summary>
        public int ResponseTimeout { get { return _responseTimeout; } set { _responseTimeout = value; OnPropertyChanged("ResponseTimeout"); } }

        /// <summary>
        /// Gets/sets whether a client must log in
        /// </summary>
        public bool MustLogin { get { return _mustLogin; } set { _mustLogin = value; OnPropertyChanged("MustLogin"); } }

        /// <summary>
        /// Gets/sets the password that is needed to connect to the interface
        /// </summary>
        public string Password { get { var s = _password; if (!string.IsNullOrWhiteSpace(s)) s = s.LORRIVEXDecrypt(); return s; } set { if (value != Password) { if (!string.IsNullOrWhiteSpace(value)) value = value.LORRIVEXEncrypt(); _password = value; OnPropertyChanged("Password"); } } }

        /// <summary>
        /// Gets the password salt
        /// </summary>
        public string PasswordSalt { get { return _passwordSalt; } protected set { if (value != _passwordSalt) { _passwordSalt = value; OnPropertyChanged("PasswordSalt"); } } }

        /// <summary>
        /// Gets/sets the encoding that is used to encode/decode the data
        /// </summary>
        public Encoding Encoding { get { return _encoding; } set { _encoding = value; if (Serializer != null) Serializer.Encoding = Encoding; OnPropertyChanged("Encoding"); OnPropertyChanged("EncodingName"); } }

        /// <summary>
        /// Gets/sets the serializer that is used to serialize/deserialize data
        /// </summary>
        public IInterfaceSerializer Serializer { get { return _serializer; } set { _serializer = value; if (_serializer != null) _serializer.Encoding = Encoding; OnPropertyChanged("Serializer"); } }

        /// <summary>
        /// Gets the available encodings. Returns a new list per default.
        /// </summary>
        [Browsable(false)]
        public virtual IEnumerable<Encoding> AvailableEncodings { get { return new List<Encoding>(new Encoding[] { Encoding.ASCII, Encoding.UTF7, Encoding.UTF8, Encoding.UTF32, Encoding.Unicode, Encoding.BigEndianUnicode }); } }

        public string StartOfFrame { get { return _startOfFrame; } set { _startOfFrame = value; OnPropertyChanged("StartOfFrame"); } }

        public string EndOfFrame { get { return _endOfFrame; } set { _endOfFrame = value; OnPropertyChanged("EndOfFrame"); } }

        public string EndOfNotificationFrame { get { return _endOfNotificationFrame; } set { _endOfNotificationFrame = value; OnPropertyChanged("EndOfNotificationFrame"); } }

        /// <summary>
        /// Gets/sets the protocol of answers to commands
        /// </summary>
        public CommandProtocol CommandProtocol { get { return _commandProtocol; } set { _commandProtocol = value; OnPropertyChanged("CommandProtocol"); } }

        /// <summary>
        /// Gets/sets whether the interface is an audit interface
        /// </summary>
        public bool IsAuditInterface { get { return _isAuditInterface; } set { _isAuditInterface = value; OnPropertyChanged("IsAuditInterface"); } }

        #endregion Public Properties

        #region Constructor

        /// <summary>
        /// Create a new instance of the interface configuration using the given path
        /// </summary>
        /// <param name="path"></param>
        public InterfaceConfigurationBase(string path)
        {
            _path = path;
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Loads the configuration from the defined XML file. Uses the InterfaceName property to look up the
        /// correct node in the XML file.
        /// </summary>
        public virtual void Load()
        {
            SettingsSection settings = null;
            try
            {
                // External entities are not resolved when reading the settings file. A missing or
                // malformed file lands in the outer catch, leaving every property at its current
                // value.
                var xmlDocument = new XmlDocument { XmlResolver = null }; xmlDocument.Load(_path);
                var nodes = xmlDocument.GetElementsByTagName(this.InterfaceName);
                if (nodes.Count >= 1)
                {
                    settings = new XmlSettingsSection(nodes[0]);
                    // Older files nest the values under clients/client; only that first client
                    // section is read, and a "clients" section without a "client" child throws and
                    // ends the whole load silently.
                    if (settings.SubSections.ContainsKey("clients")) //Backward compatibility
                        settings = settings.GetSettingsSection("clients").GetSettingsSection("client");
                }
                else
                    settings = new XmlSettingsSection(0, this.InterfaceName, this.InterfaceName, this.InterfaceName);

                try 
                {
                    // The current encoding's header name is the fallback, so Encoding must be
                    // non-null before Load; an unknown name, or a null current encoding, drops to
                    // UTF-8 here.
                    this.Encoding = Encoding.GetEncoding(settings.GetStringSetting("encoding", this.Encoding.HeaderName)); 
                }
                catch 
                {
                    this.Encoding = Encoding.UTF8;
                }

                this.EndOfFrame = settings.GetStringSetting("endofframe", this.EndOfFrame);
                this.StartOfFrame = settings.GetStringSetting("startofframe", this.StartOfFrame);
                this.EndOfNotificationFrame = settings.GetStringSetting("endofnotificationframe", this.EndOfNotificationFrame);
                // The stored value is already encrypted, so it goes to the field directly; going
                // through the Password setter would encrypt it a second time.
                this._password = settings.GetStringSetting("password", this._password);
                this.RemoteLocation = settings.GetStringSetting("remotelocation", this.RemoteLocation);
                this.PortNumber = settings.GetIntSetting("portnumber", this.PortNumber);
                this.MustLogin = settings.GetBoolSetting("mustlogin", this.MustLogin);
                this.IsAuditInterface = settings.GetBoolSetting("isauditinterface", this.IsAuditInterface);
                this.ResponseTimeout = settings.GetIntSetting("responsetimeout", this.ResponseTimeout);
                // A failed parse leaves the field at default(CommandProtocol) rather than its
                // previous value, and the field is written directly, so no change notification is
                // raised for CommandProtocol.
                Enum.TryParse<CommandProtocol>(settings.GetStringSetting("commandprotocol", this.CommandProtocol.ToString()), out this._commandProtocol);
                // The current serializer's name is the fallback, so Serializer must already be set
                // before Load; a name with no match in AvailableSerializers keeps the current
                // Serializer.
                this.Serializer = AvailableSerializers.FirstOrDefault(x => x.Name == settings.GetStringSetting("serializer", Serializer.Name)) ?? this.Serializer;
                // Setting each property above raises change notifications, so the modified flag is
                // cleared only once all stored values are applied.
                this.IsModified = false;
                // Only commands this type already declares are read back; entries in the file for
                // unknown commands are ignored, and a missing entry keeps its current default.
                foreach (var command in this.AvailableCommands.Keys.ToList())
                {
                    var n = settings.SubSections.FirstOrDefault(x => x.Key == "AvailableCommands");
                    if (!n.Equals(default(KeyValuePair<string, SettingsSection>)) && n.Value.Settings.ContainsKey(command))
                    {
                        this.AvailableCommands[command] = n.Value.GetBoolSetting(command, this.AvailableCommands[command]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the configuration to the defined XML file. Uses the InterfaceName property to match the xml
        /// document node.
        /// </summary>
        public virtual void Save()
        {
            var settings = new XmlSettingsSection(0, this.InterfaceName, this.InterfaceName, this.InterfaceName);
            settings.SetStringSetting("encoding", this.Encoding.HeaderName);
            settings.SetStringSetting("endofframe", this.EndOfFrame);
            settings.SetStringSetting("startofframe", this.StartOfFrame);
            settings.SetStringSetting("endofnotificationframe", this.EndOfNotificationFrame);
            // The encrypted field is written, never the clear-text password.
            settings.SetStringSetting("password", this._password);
            settings.SetStringSetting("remotelocation", this.RemoteLocation);
            settings.SetIntSetting("portnumber", this.PortNumber);
            settings.SetBoolSetting("mustlogin", this.MustLogin);
            settings.SetIntSetting("responsetimeout", this.ResponseTimeout);
            // Throws if no serializer is set.
            settings.SetStringSetting("serializer", this.Serializer.Name);
            settings.SetBoolSetting("isauditinterface", IsAuditInterface);
            settings.SetStringSetting("commandprotocol", this.CommandProtocol.ToString());
            var availableCommandsSection = new XmlSettingsSection(0, "AvailableCommands", "AvailableCommands", "AvailableCommands");
            foreach (KeyValuePair<string, bool> x in this.AvailableCommands)
            {
                var p = new XmlSetting(0, x.Key, x.Value.ToString());
                // Keys of a dictionary are unique, so this branch is never taken for a fresh
                // section; it only guards against duplicate keys.
                if (availableCommandsSection.Settings.ContainsKey(x.Key))
                    availableCommandsSection.Settings[x.Key] = p;
                else
                    availableCommandsSection.Settings.Add(x.Key, p);
            }
            settings.AddSubSection(availableCommandsSection);

            //Write XML
            var xmlDocument = new XmlDocument { XmlResolver = null };
            // A missing or unreadable file yields an empty document, and the "Interfaces" root is
            // created below; a file whose existing root is something else gets a second root
            // element, which makes the Save call below throw.
            try { xmlDocument.Load(_path); }
            catch { }
            var interfacesNode = xmlDocument.GetElementsByTagName("Interfaces")[0] as XmlElement;
            if (interfacesNode == null)
            {
                interfacesNode = xmlDocument.CreateElement("Interfaces");
                xmlDocument.AppendChild(interfacesNode);
            }
            var interfacesNodes = interfacesNode.GetElementsByTagName(this.InterfaceName);
            // Only the first node with this interface name is replaced; the new fragment is
            // appended at the end, so the section order in the file changes on each save.
            if (interfacesNodes.Count > 0)
                interfacesNode.RemoveChild(interfacesNodes[0]);
            var fragment = xmlDocument.CreateDocumentFragment();
            fragment.InnerXml = settings.ToString();
            interfacesNode.AppendChild(fragment);

            xmlDocument.Save(_path);
            IsModified = false;
        }

        public override bool Equals(object obj)
        {
            // Two configurations are equal when they have the same concrete type and the same
            // InterfaceName, regardless of their settings.
            return obj != null && obj.GetType() == this.GetType() && ((InterfaceConfigurationBase)obj).InterfaceName == this.InterfaceName;
        }

        public override int GetHashCode()
        {
            // Kept consistent with Equals; InterfaceName must not be null.
            return this.InterfaceName.GetHashCode();
        }

        /// <summary>
        /// Provides a boolean flag that defines whether a command with given caption is supported by the interface.
        /// </summary>
        /// <param name="commandCaption">Command caption</param>
        /// <returns>Boolean flag that indicates if the command is supported by the interface.</returns>
        public virtual bool IsCommandSupported(string commandCaption)
        {
            var value = false;
            if (this.AvailableCommands.ContainsKey(commandCaption))
                value = this.AvailableCommands[commandCaption];
            return value;
        }

        /// <summary>
        /// Renames the first element called alias to InterfaceName, keeping its attributes and
        /// children, so a section saved under an old name is found again by Load. Every failure,
        /// including a missing file, is swallowed.
        /// </summary>
        protected virtual void UpdateInterfaceName(string alias)
        {
            var xmlDocument = new XmlDocument { XmlResolver = null };
            try
            {
                xmlDocument.Load(_path);
                var nodes = xmlDocument.GetElementsByTagName(alias);
                if (nodes.Count >= 1)
                {
                    var n = xmlDocument.CreateNode(XmlNodeType.Element, this.InterfaceName, "");
                    foreach (XmlAttribute att in nodes[0].Attributes)
                        n.Attributes.Append((XmlAttribute)att.Clone());
                    foreach (XmlNode c in nodes[0].ChildNodes)
                        n.AppendChild(c.Clone());
                    // The copy is inserted before the old node is removed, so it keeps the same
                    // position among its siblings.
                    nodes[0].ParentNode.InsertAfter(n, nodes[0]);
                    nodes[0].ParentNode.RemoveChild(nodes[0]);
                    xmlDocument.Save(_path);
                }
            }
            catch { }
        }

        #endregion Public Methods
    }
}
