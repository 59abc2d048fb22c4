/*
 * Exception type for USB failures. It can wrap a Win32 error code as an inner Win32Exception, with
 * the message taken from a caller-supplied table when an entry exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JallaBex.Device.IO.USB
{
    public class UsbException : Exception
    {
        public UsbException(string message) : base(message)
        {
        }

        public UsbException(string message, int errorCode, Dictionary<uint, string> customMessages) : this(message, CreateInnerException(errorCode, customMessages))
        {
        }

        public UsbException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Returns null for code 0, so no inner exception is attached. Otherwise the code is looked
        /// up as a uint: for example, -1 becomes 0xFFFFFFFF. If no table entry matches, the
        /// Win32Exception supplies the system message.
        /// </summary>
        internal static Exception CreateInnerException(int errorCode, Dictionary<uint, string> customMessages)
        {
            if (errorCode == 0)
            {
                return null;
            }

            string customMessage;

            if (customMessages.TryGetValue((uint)errorCode, out customMessage))
            {
                return new Win32Exception(errorCode, customMessage);
            }

            return new Win32Exception(errorCode);
        }
    }
}
