/*
 * Exception for a rejected value, whose message shows the value and, by default through
 * CallerMemberName, the name of the calling member.
 */
using System;
using System.Runtime.CompilerServices;

namespace JallaBex.Device.IO
{
    public class InvalidValueException : Exception
    {
        public InvalidValueException(object value, [CallerMemberName] string propertyName = null)
            : base(String.Format("Invalid value '{0}' for {1}", value, propertyName))
        {
        }
    }
}
