using System;

namespace LORRIVEX.Framework.Communication
{
    /// <summary>
    /// A connection that sends and receives raw bytes. Written from TcpComClient, its
    /// implementation, with the members it offers to the communication interface.
    /// </summary>
    public interface ICommunication
    {
        /// <summary>
        /// Raised after data has been received; the data is read with GetReceivedData.
        /// </summary>
        event EventHandler DataReceived;

        /// <summary>
        /// Raised when the connection opens or closes.
        /// </summary>
        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Gets the formatted address of the communication to send over
        /// </summary>
        string DisplayAddress { get; }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        void Open();

        /// <summary>
        /// Closes the connection.
        /// </summary>
        void Close();

        /// <summary>
        /// Sends the bytes.
        /// </summary>
        void Write(byte[] bytesToSend);

        /// <summary>
        /// Gets the data received since the last call, or null.
        /// </summary>
        byte[] GetReceivedData();

        /// <summary>
        /// Starts receiving on a connection that is already open.
        /// </summary>
        void BeginReceive();
    }
}
