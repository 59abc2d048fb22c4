#region usings

using System;
using LORRIVEX.Framework.CommunicationInterfaces;
using Newtonsoft.Json;

#endregion

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Base class for all commands
    /// </summary>
    public abstract class InterfaceCommandBase : IInterfaceCommand
    {
        // ReSharper disable InconsistentNaming
        private bool _compressContent;
        private int _customTimeout;
        private CustomTimeoutStrategy _customTimeoutStrategy;
        // ReSharper restore InconsistentNaming
        private string _sourceAddress;

        /// <summary>
        /// Default constructor
        /// </summary>
        public InterfaceCommandBase()
        {
            // Every instance gets a fresh Id on construction. Json.NET calls this constructor
            // first, so a serialized Id then overwrites it, and responses are matched through
            // RequestId, not Id.
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Contains a caption for the command
        /// </summary>
        public string Caption
        {
            // Taken from the runtime type name, so renaming a command class changes its caption.
            // It is read-only, so an incoming value is never applied.
            get { return GetType().Name; }
        }

        /// <summary>
        /// A unique identifier of the command
        /// </summary>
        public virtual Guid Id { get; set; }

        /// <summary>
        /// Tells whether the command is a notification or not
        /// </summary>
        public bool IsNotification { get; set; }

        /// <summary>
        /// Tells whether the command is a response or not
        /// </summary>
        public bool IsResponse { get; set; }

        /// <summary>
        /// Reference to the id of the request command that the response is for
        /// </summary>
        public virtual Guid RequestId { get; set; }

        /// <summary>
        /// Tells whether the command has been sent before and login has occurred.
        /// </summary>
        public virtual bool? LoggedIn { get; set; }

        /// <summary>
        /// Tells whether the content of the message should be compressed or not
        /// </summary>
        [JsonIgnore]
        public bool CompressContent
        {
            // Marked JsonIgnore, so this flag lives only on the sending side and never reaches the
            // other end.
            get { return _compressContent; }
            set { _compressContent = value; }
        }

        /// <summary>
        /// Provides a custom timeout multiplier that will be added to the timeout entered into 
        /// <see cref="ICommunicationInterface.SendCommand(IInterfaceCommand, int)"/>
        /// </summary>
        [JsonIgnore]
        public int CustomTimeout
        {
            // Also kept out of JSON, so the receiver never sees the sender's timeout settings.
            get { return _customTimeout; }
            set { _customTimeout = value; }
        }

        /// <summary>
        /// Determines how the CustomTimeout will be applied to the timeout passed into 
        ///     <see cref="ICommunicationInterface.SendCommand(IInterfaceCommand, int)"/>
        /// </summary>
        [JsonIgnore]
        public CustomTimeoutStrategy CustomTimeoutStrategy
        {
            // Only read locally by the send call, so both ends may use different strategies.
            get { return _customTimeoutStrategy; }
            set { _customTimeoutStrategy = value; }
        }

        /// <summary>
        /// Tells whether the command requires the "login" flag to be true
        /// </summary>
        [JsonIgnore]
        public bool IsLoginCommand
        {
            // Always false, so no command in this hierarchy asks for the login flag.
            get { return false; }
        }

        /// <summary>
        /// Reference to the source address of the command (i.e. which driver or mobile system)
        /// </summary>
        [JsonIgnore]
        public string SourceAddress
        {
            // Not serialized, so each side must fill this in itself on receipt.
            get { return _sourceAddress; }
            set { _sourceAddress = value; }
        }

        /// <summary>
        /// Tells whether the command will be saved to the audit log or not.
        /// </summary>
        [JsonIgnore]
        public bool IsAuditCommand // Setter intentionally ignores the value - always will return false.
        {
            get { return false; }
            // A value assigned here is discarded, and the getter stays false.
            set { }
        }

        /// <summary>
        /// Perform actions after the object has been deserialized
        /// </summary>
        public virtual void PerformPostDeserializationOperations() {}
    }
}
