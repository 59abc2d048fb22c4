/*
 * Exception carrying the unsupported protocol command byte, exposed through Command, with a
 * message showing it as hex with a 0x prefix.
 */
using JallaBex.Support;

using System;

namespace JallaBex.Device.IO
{
    public class ProtocolCommandNotSupportedException : Exception
    {
        public ProtocolCommandNotSupportedException(byte command) : base(string.Format("Unsupported command: {0}", command.ToHexString("0x")))
        {
            this.command = command;
        }

        private readonly byte command;

        public byte Command
        {
            get { return command; }
        }
    }
}
