using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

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

        /// <summary>
        /// The value protected for the current user (DPAPI), as Base64; null gives null.
        /// </summary>
        public static string Encrypt(this SecureString value)
        {
            if (value == null)
                return null;

            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value.Unwrap()), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Reverses Encrypt; throws when the text was not protected for the current user.
        /// </summary>
        public static SecureString Decrypt(this string value)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)).ToSecureString();
        }
    }
}
