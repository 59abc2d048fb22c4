/*
 * Plain exception type with message and optional inner-exception constructors, adding no members
 * beyond Exception.
 */
using System;

namespace JallaBex.Device.IO
{
    public class UnrecoverableDeviceException : Exception
    {
        public UnrecoverableDeviceException(string message) : base(message)
        {
        }

        public UnrecoverableDeviceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
