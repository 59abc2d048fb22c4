using System;

namespace LORRIVEX.Framework.Communication
{
    /// <summary>
    /// Arguments of ICommunication.ConnectionStateChanged.
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The new state of the connection.
        /// </summary>
        public ConnectionStateEnum ConnectionState { get; set; }
    }
}
