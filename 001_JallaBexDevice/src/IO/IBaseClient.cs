/*
 * Common contract for byte-stream clients: connect and disconnect, write raw bytes, timeouts for
 * open, read and write, and events for received data, lost connections and attached or removed
 * devices.
 */
using System;

namespace JallaBex.Device.IO
{
    public interface IBaseClient
    {
        bool IsConnected { get; }

        int OpenTimeout { get; set; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }

        event EventHandler ConnectionLost;
        event EventHandler DeviceAttached;
        event EventHandler DeviceRemoved;
        event DataReceivedEventHandler DataReceived;

        void Connect();
        void Disconnect();

        void Write(byte[] buffer);
    }
}
