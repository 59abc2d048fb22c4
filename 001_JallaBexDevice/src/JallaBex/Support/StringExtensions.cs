using System;

namespace JallaBex.Support
{
    /// <summary>
    /// Text helpers in the extension form the device classes call them.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Two hex digits as one byte: "3F" gives 0x3F.
        /// </summary>
        public static byte ToByte(this string value)
        {
            return HexConverter.ToByte(value);
        }

        /// <summary>
        /// The last length characters, or the whole text when it is shorter: "0001234".Right(4)
        /// gives "1234".
        /// </summary>
        public static string Right(this string value, int length)
        {
            return value.Substring(Math.Max(0, value.Length - length));
        }

        public static string[] Split(this string value, string separator, StringSplitOptions options)
        {
            return value.Split(new[] { separator }, options);
        }
    }
}
