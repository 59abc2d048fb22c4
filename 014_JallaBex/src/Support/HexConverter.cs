/*
 * Converts hex text to bytes, optionally stripping a prefix matched ignoring case.
 */
using System;
using System.Linq;

namespace JallaBex.Support
{
    public static class HexConverter
    {
        public static byte ToByte(string value)
        {
            return Convert.ToByte(value, 16);
        }

        public static byte[] ToByteArray(string value, string prefix)
        {
            var offset = value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? prefix.Length : 0;
            return ToByteArray(value.Substring(offset, value.Length - offset));
        }

        public static byte[] ToByteArray(string value)
        {
            // An odd-length string gets a leading zero, so "abc" becomes "0abc" and yields 0x0A,
            // 0xBC. Each even offset then parses two characters.
            var correctedHex = value.Length % 2 != 0 ? "0" + value : value;
            return Enumerable.Range(0, correctedHex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => ToByte(correctedHex.Substring(x, 2)))
                             .ToArray();
        }
    }
}
