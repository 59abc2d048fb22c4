using System;
using System.Net.Sockets;

namespace JallaBex.Support
{
    public static class SocketExtensions
    {
        /// <summary>
        /// Turns TCP keep-alive on: the first probe after time ms of silence, then every interval ms.
        /// </summary>
        public static void EnableKeepAlive(this Socket socket, int time, int interval)
        {
            var values = new byte[12];
            BitConverter.GetBytes(1).CopyTo(values, 0);
            BitConverter.GetBytes(time).CopyTo(values, 4);
            BitConverter.GetBytes(interval).CopyTo(values, 8);

            socket.IOControl(IOControlCode.KeepAliveValues, values, null);
        }
    }
}
