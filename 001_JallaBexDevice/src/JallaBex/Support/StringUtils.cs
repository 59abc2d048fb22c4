using System;
using System.Security.Cryptography;
using System.Text;

namespace JallaBex.Support
{
    public static class StringUtils
    {
        public static string Repeat(char c, int count)
        {
            return new string(c, count);
        }

        /// <summary>
        /// The same text always gives the same Guid (the MD5 hash of its UTF-8 bytes).
        /// </summary>
        public static Guid ToGuid(this string value)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        public static string ToBase64String(this string value, Encoding encoding)
        {
            return Convert.ToBase64String(encoding.GetBytes(value));
        }
    }
}
