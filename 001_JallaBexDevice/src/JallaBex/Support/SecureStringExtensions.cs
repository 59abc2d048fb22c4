using System;
using System.Runtime.InteropServices;
using System.Security;

namespace JallaBex.Support
{
    public static class SecureStringExtensions
    {
        /// <summary>
        /// A null string gives null.
        /// </summary>
        public static SecureString ToSecureString(this string value)
        {
            if (value == null)
                return null;

            var secure = new SecureString();
            foreach (var c in value)
                secure.AppendChar(c);
            secure.MakeReadOnly();

            return secure;
        }

        /// <summary>
        /// The plain text of the secure string; null gives null.
        /// </summary>
        public static string Unwrap(this SecureString value)
        {
            if (value == null)
                return null;

            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
