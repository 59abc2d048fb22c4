/*
 * Extends the base client contract with serial port settings: port name, baud rate, data bits,
 * parity, stop bits and handshake.
 */
using System.IO.Ports;

namespace JallaBex.Device.IO
{
    public interface ISerialClient : IBaseClient
    {
        int BaudRate { get; set; }
        int DataBits { get; set; }

        Handshake Handshake { get; set; }
        Parity Parity { get; set; }
        StopBits StopBits { get; set; }
        
        string PortName { get; set; }
    }
}
