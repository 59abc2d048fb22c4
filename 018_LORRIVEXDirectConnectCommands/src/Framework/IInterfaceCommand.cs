using System;

namespace LORRIVEX.Framework.CommunicationInterfaces
{
    /// <summary>
    /// A command sent over a communication interface. Written from its callers (InterfaceCommandBase
    /// and the communication interface in 020), with the members they use.
    /// </summary>
    public interface IInterfaceCommand
    {
        /// <summary>
        /// Contains a caption for the command
        /// </summary>
        string Caption { get; }

        /// <summary>
        /// A unique identifier of the command
        /// </summary>
        Guid Id { get; set; }

        /// <summary>
        /// Tells whether the command is a notification or not
        /// </summary>
        bool IsNotification { get; }

        /// <summary>
        /// Tells whether the command is a response or not
        /// </summary>
        bool IsResponse { get; }

        /// <summary>
        /// Reference to the id of the request command that the response is for
        /// </summary>
        Guid RequestId { get; set; }

        /// <summary>
        /// Tells whether the content of the message should be compressed or not
        /// </summary>
        bool CompressContent { get; set; }

        /// <summary>
        /// Custom timeout for the request, applied as <see cref="CustomTimeoutStrategy"/> says
        /// </summary>
        int CustomTimeout { get; }

        /// <summary>
        /// Determines how the CustomTimeout will be applied
        /// </summary>
        CustomTimeoutStrategy CustomTimeoutStrategy { get; }

        /// <summary>
        /// Tells whether the command requires the "login" flag to be true
        /// </summary>
        bool IsLoginCommand { get; }

        /// <summary>
        /// Reference to the source address of the command
        /// </summary>
        string SourceAddress { get; set; }

        /// <summary>
        /// Tells whether the command will be saved to the audit log or not.
        /// </summary>
        bool IsAuditCommand { get; }
    }
}
