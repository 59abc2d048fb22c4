using System.Collections.Generic;
using System.Linq;

namespace JallaBex.Support
{
    /// <summary>
    /// Extension forms of the converters, as the reader classes call them: hex text and bytes are
    /// read big-endian, ushort values are written little-endian.
    /// </summary>
    public static class ConverterExtensions
    {
        public static string ToDecimalString(this string value, bool leadingZeros = false)
        {
            return BigEndianConverter.ToDecimalString(value, leadingZeros);
        }

        public static string ToDecimalString(this byte[] value, bool leadingZeros = false)
        {
            return BigEndianConverter.ToDecimalString(value, leadingZeros);
        }

        public static byte[] ToByteArray(this string value)
        {
            return HexConverter.ToByteArray(value);
        }

        public static byte[] GetBytes(this ushort value)
        {
            return LittleEndianConverter.GetBytes(value);
        }

        public static string ToHexString(this IEnumerable<byte> source)
        {
            return source.ToArray().ToHexString();
        }

        /// <summary>
        /// Splits the text into parts of size characters; a shorter last part throws.
        /// </summary>
        public static IEnumerable<string> Chunk(this string value, int size)
        {
            for (var i = 0; i < value.Length; i += size)
            {
                yield return value.Substring(i, size);
            }
        }
    }
}
