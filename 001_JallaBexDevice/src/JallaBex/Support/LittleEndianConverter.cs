using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace JallaBex.Support
{
    /// <summary>
    /// This class converts a given type into the little endian byte representation 
    /// </summary>
    /// <remarks>
    /// All methods in this class assume that the value parameter contains the most significant byte first and that 
    /// the output starts with the least significant byte first.
    /// 
    /// This class provides an implementation that ensures maximum conversion regardless of the machines native endianness.
    /// Therefore all returned arrays will have the least significant byte first.
    /// 
    /// Conversion to from BCD will keep the internal byte order but reverse the internal bit order.
    /// 
    /// For more information about data representation see the <see href="http://en.wikipedia.org/wiki/Endianness">Wikipedia</see>
    /// </remarks>
    public static class LittleEndianConverter
    {
        #region Bcd conversion

        /// <summary>
        /// Converts a value (first byte of BCD representation is most significant) to BCD
        /// </summary>
        /// <param name="value">The value to convert into BCD notation</param>
        /// <returns>The byte representation of value in BCD notation with lowest significant byte first</returns>
        /// <exception cref="ArgumentOutOfRangeException">value is bigger than 99</exception>
        public static byte GetBcd(byte value)
        {
            // Only two decimal digits fit in one packed byte, so anything above 99 is rejected
            // rather than truncated.
            if (value > 99)
                throw new ArgumentOutOfRangeException("value");
            byte tens = (byte)(value / 10);
            // The ones digit goes into the high nibble and the tens digit into the low nibble, so
            // 42 becomes 0x24; ToBigInteger reads the nibbles back in the same swapped order.
            return (byte)(((value % 10) << 4) | tens);
        }

        /// <summary>
        /// Converts a value (first byte of BCD representation is most significant) to BCD
        /// </summary>
        /// <param name="value">The value to convert into BCD notation</param>
        /// <returns>The byte representation of value in BCD notation with lowest significant byte first and at least length bytes</returns>
        /// <exception cref="ArgumentOutOfRangeException">value is bigger than 9999</exception>
        public static Bcd GetBcd(ushort value)
        {
            // The limit is the largest four-digit decimal, 9999, which is what two packed bytes
            // can hold; ushort values 10000 to 65535 are rejected here.
            var maxUshort = ushort.Parse(StringUtils.Repeat('9', 4));
            if (value > maxUshort)
                throw new ArgumentOutOfRangeException("value");

            // Padding to two bytes keeps the result a fixed width even for small values, so 7
            // becomes 0x70 0x00.
            return GetBcd(value, 2);
        }

        /// <summary>
        /// Converts a value (first byte of BCD representation is most significant) to BCD
        /// </summary>
        /// <param name="value">The value to convert into BCD notation</param>
        /// <returns>The byte representation of value in BCD notation with lowest significant byte first and at least length bytes</returns>
        /// <exception cref="ArgumentOutOfRangeException">value is bigger than 99999999</exception>
        public static Bcd GetBcd(uint value)
        {
            // Eight nines, 99999999, is the most four packed bytes can hold, so larger uint values
            // are rejected.
            var maxUint = uint.Parse(StringUtils.Repeat('9', 8));
            if (value > maxUint)
                throw new ArgumentOutOfRangeException("value");

            return GetBcd(value, 4);
        }

        /// <summary>
        /// Converts a value (first byte of BCD representation is most significant) to BCD
        /// </summary>
        /// <param name="value">The value to convert into BCD notation</param>
        /// <returns>The byte representation of value in BCD notation with lowest significant byte first and at least length bytes</returns>
        /// <exception cref="ArgumentOutOfRangeException">value is bigger than 9999999999999999</exception>
        public static Bcd GetBcd(ulong value)
        {
            // Sixteen nines is the most eight packed bytes can hold; ulong values above it up to
            // ulong.MaxValue are rejected.
            var maxUlong = ulong.Parse(StringUtils.Repeat('9', 16));
            if (value > maxUlong)
                throw new ArgumentOutOfRangeException("value");

            return GetBcd(value, 8);
        }

        /// <summary>
        /// Converts a value (first byte of BCD representation is most significant) to BCD
        /// </summary>
        /// <param name="value">The value to convert into BCD notation</param>
        /// <returns>The byte representation of value in BCD notation with lowest significant byte first and at least length bytes</returns>
        /// <exception cref="ArgumentException">value is smaller than 0</exception>
        public static Bcd GetBcd(BigInteger value)
        {
            // Packed decimal here has no sign nibble, so a negative value cannot be represented.
            if (value.Sign < 0)
                throw new ArgumentException("Only unsigned values supported for BCD", "value");
            // A length of -1 means no minimum padding, so the result is only as long as the value
            // needs, and zero gives an empty result.
            return GetBcd(value, -1);
        }

        /// <summary>
        /// Converts a value (first byte of BCD representation is most significant) to BCD
        /// </summary>
        /// <param name="value">The value to convert into BCD notation</param>
        /// <param name="length">The minimum length of the result. It will be padded left with zeros if the value is too small</param>
        /// <returns>The byte representation of value in BCD notation with lowest significant byte first and at least length bytes</returns>
        private static Bcd GetBcd(BigInteger value, int length)
        {
            // Each pass peels off the lowest two decimal digits, so bytes come out least
            // significant first; 1234 gives 0x43 then 0x21.
            var result = new List<byte>();
            // A value of zero never enters the loop and produces no digit bytes unless the padding
            // loop below adds them.
            while (value > 0)
            {
                result.Add(GetBcd((byte)(value % 100)));
                value /= 100;
            }

            // Padding appends zero bytes at the high end, which keeps the numeric value unchanged
            // in this little-endian layout.
            while (result.Count < length)
                result.Add(0);

            return (Bcd)result.ToArray();
        }
        #endregion Bcd conversion

        #region GetBytes
        /// <summary>
        /// Gets the little endian bytes of value
        /// </summary>
        /// <param name="value">The value to convert into little endian notation</param>
        /// <returns>The byte representation of value in little endian notation</returns>
        public static byte[] GetBytes(short value)
        {
            // BitConverter uses the machine's byte order, so the result is reversed only on
            // big-endian hosts to keep least significant byte first.
            byte[] result = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                result = result.Reverse().ToArray();
            return result;
        }

        /// <summary>
        /// Gets the little endian bytes of value
        /// </summary>
        /// <param name="value">The value to convert into little endian notation</param>
        /// <returns>The byte representation of value in little endian notation</returns>
        public static byte[] GetBytes(int value)
        {
            byte[] result = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                result = result.Reverse().ToArray();
            return result;
        }

        /// <summary>
        /// Gets the little endian bytes of value
        /// </summary>
        /// <param name="value">The value to convert into little endian notation</param>
        /// <returns>The byte representation of value in little endian notation</returns>
        public static byte[] GetBytes(long value)
        {
            byte[] result = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                result = result.Reverse().ToArray();
            return result;
        }

        /// <summary>
        /// Gets the little endian bytes of value
        /// </summary>
        /// <param name="value">The value to convert into little endian notation</param>
        /// <returns>The byte representation of value in little endian notation</returns>
        public static byte[] GetBytes(ushort value)
        {
            byte[] result = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                result = result.Reverse().ToArray();
            return result;
        }

        /// <summary>
        /// Gets the little endian bytes of value
        /// </summary>
        /// <param name="value">The value to convert into little endian notation</param>
        /// <returns>The byte representation of value in little endian notation</returns>
        public static byte[] GetBytes(uint value)
        {
            byte[] result = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                result = result.Reverse().ToArray();
            return result;
        }

        /// <summary>
        /// Gets the little endian bytes of value
        /// </summary>
        /// <param name="value">The value to convert into little endian notation</param>
        /// <returns>The byte representation of value in little endian notation</returns>
        public static byte[] GetBytes(ulong value)
        {
            byte[] result = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                result = result.Reverse().ToArray();
            return result;
        }
        #endregion GetBytes

        #region ToBase36String
        /// <summary>
        /// Encodes a given byte array into a Base36 string
        /// </summary>
        /// <param name="value">The byte array to encode</param>
        /// <returns>Base36 string from given byte array</returns>
        public static string ToBase36String(IEnumerable<byte> value)
        {
            // On a big-endian host the input is reversed before encoding so both host orders yield
            // the same string.
            if (!BitConverter.IsLittleEndian)
                return BaseConverter.ToBase36String(value.Reverse().ToArray());
            // An existing byte array is passed through without copying; any other sequence is
            // materialised first.
            return BaseConverter.ToBase36String(value as byte[] ?? value.ToArray());
        }
        #endregion

        #region ToByte
        /// <summary>
        /// Converts a BCD array to a byte
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static byte ToByte(Bcd value, int startIndex)
        {
            // Decodes exactly one packed byte, so the result is 0 to 99.
            return (byte)ToBigInteger(value, startIndex, 1);
        }
        #endregion ToByte

        #region ToInt

        #region ToInt16

        /// <summary>
        /// Converts an array of bytes to a short
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static short ToInt16(IEnumerable<byte> value, int startIndex)
        {
            return ToInt16(value, startIndex, 2);
        }

        /// <summary>
        /// Converts an array of bytes to a short
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <param name="count">Maximum bytes to read</param>
        /// <returns>The little endian value of the array</returns>
        public static short ToInt16(IEnumerable<byte> value, int startIndex, int count)
        {
            // Reading fewer than two bytes zero-fills the high byte, so a single byte 0xFF reads
            // as 255, not -1.
            return ToInt16(ToPaddedArray(value, startIndex, count, 2));
        }

        private static short ToInt16(byte[] value)
        {
            if (!BitConverter.IsLittleEndian)
                return BitConverter.ToInt16(value.Reverse().ToArray(), 0);
            return BitConverter.ToInt16(value, 0);
        }
        #endregion ToInt16

        #region ToInt32
        /// <summary>
        /// Converts an array of bytes to a int
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static int ToInt32(IEnumerable<byte> value, int startIndex)
        {
            return ToInt32(value, startIndex, 4);
        }

        /// <summary>
        /// Converts an array of bytes to a int
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <param name="count">Maximum bytes to read</param>
        /// <returns>The little endian value of the array</returns>
        public static int ToInt32(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToInt32(ToPaddedArray(value, startIndex, count, 4));
        }

        private static int ToInt32(byte[] value)
        {
            if (!BitConverter.IsLittleEndian)
                return BitConverter.ToInt32(value.Reverse().ToArray(), 0);
            return BitConverter.ToInt32(value, 0);
        }
        #endregion ToInt32

        #region ToInt64
        /// <summary>
        /// Converts an array of bytes to a long
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static long ToInt64(IEnumerable<byte> value, int startIndex)
        {
            return ToInt64(value, startIndex, 8);
        }

        /// <summary>
        /// Converts an array of bytes to a long
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <param name="count">Maximum bytes to read</param>
        /// <returns>The little endian value of the array</returns>
        public static long ToInt64(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToInt64(ToPaddedArray(value, startIndex, count, 8));
        }

        private static long ToInt64(byte[] value)
        {
            if (!BitConverter.IsLittleEndian)
                return BitConverter.ToInt64(value.Reverse().ToArray(), 0);
            return BitConverter.ToInt64(value, 0);
        }
        #endregion ToInt64

        #endregion ToInt

        #region ToUInt

        #region ToUInt16
        /// <summary>
        /// Converts an array of bytes to a ushort
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static ushort ToUInt16(Bcd value, int startIndex)
        {
            // Four decimal digits fit a ushort, so the cast cannot overflow for valid packed
            // input.
            return (ushort)ToBigInteger(value, startIndex, 2);
        }

        /// <summary>
        /// Converts an array of bytes to a ushort
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static ushort ToUInt16(IEnumerable<byte> value, int startIndex)
        {
            return ToUInt16(value, startIndex, 2);
        }

        /// <summary>
        /// Converts an array of bytes to a ushort
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <param name="count">Maximum bytes to read</param>
        /// <returns>The little endian value of the array</returns>
        public static ushort ToUInt16(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToUInt16(ToPaddedArray(value, startIndex, count, 2));
        }

        private static ushort ToUInt16(byte[] value)
        {
            if (!BitConverter.IsLittleEndian)
                return BitConverter.ToUInt16(value.Reverse().ToArray(), 0);
            return BitConverter.ToUInt16(value, 0);
        }
        #endregion ToUInt16

        #region ToUInt32
        /// <summary>
        /// Converts an array of bytes to a uint
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static uint ToUInt32(Bcd value, int startIndex)
        {
            // Eight decimal digits, at most 99999999, always fit a uint.
            return (uint)ToBigInteger(value, startIndex, 4);
        }

        /// <summary>
        /// Converts an array of bytes to a uint
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static uint ToUInt32(IEnumerable<byte> value, int startIndex)
        {
            return ToUInt32(value, startIndex, 4);
        }

        /// <summary>
        /// Converts an array of bytes to a uint
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <param name="count">Maximum bytes to read</param>
        /// <returns>The little endian value of the array</returns>
        public static uint ToUInt32(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToUInt32(ToPaddedArray(value, startIndex, count, 4));
        }

        private static uint ToUInt32(byte[] value)
        {
            if (!BitConverter.IsLittleEndian)
                return BitConverter.ToUInt32(value.Reverse().ToArray(), 0);
            return BitConverter.ToUInt32(value, 0);
        }
        #endregion ToUInt32

        #region ToUInt64
        /// <summary>
        /// Converts an array of bytes to a ulong
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static ulong ToUInt64(Bcd value, int startIndex)
        {
            // Sixteen decimal digits, at most 9999999999999999, always fit a ulong.
            return (ulong)ToBigInteger(value, startIndex, 8);
        }

        /// <summary>
        /// Converts an array of bytes to a ulong
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static ulong ToUInt64(IEnumerable<byte> value, int startIndex)
        {
            return ToUInt64(value, startIndex, 8);
        }

        /// <summary>
        /// Converts an array of bytes to a ulong
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <param name="count">Maximum bytes to read</param>
        /// <returns>The little endian value of the array</returns>
        public static ulong ToUInt64(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToUInt64(ToPaddedArray(value, startIndex, count, 8));
        }

        private static ulong ToUInt64(byte[] value)
        {
            if (!BitConverter.IsLittleEndian)
                return BitConverter.ToUInt64(value.Reverse().ToArray(), 0);
            return BitConverter.ToUInt64(value, 0);
        }
        #endregion ToUInt64

        #endregion ToUInt

        #region ToStruct
        /// <summary>
        /// Converts an array of bytes to a struct
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static T ToStruct<T>(IEnumerable<byte> value, int startIndex) where T : struct
        {
            // Reads as many bytes as the marshalled size of T, which can differ from the managed
            // size.
            return ToStruct<T>(value, startIndex, Marshal.SizeOf(typeof(T)));
        }

        /// <summary>
        /// Converts an array of bytes to a struct
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="startIndex">First index to use</param>
        /// <param name="count">Maximum bytes to read</param>
        /// <returns>The little endian value of the array</returns>
        public static T ToStruct<T>(IEnumerable<byte> value, int startIndex, int count) where T : struct
        {
            return ToStruct<T>(ToPaddedArray(value, startIndex, count, Marshal.SizeOf(typeof(T))));
        }

        private static T ToStruct<T>(byte[] value) where T : struct
        {
            // On big-endian hosts each field is byte-swapped separately; reversing the whole
            // buffer would also reverse the field order.
            if (!BitConverter.IsLittleEndian)
                return value.ReverseFields<T>().ToStruct<T>();
            return value.ToStruct<T>();
        }
        #endregion ToStruct

        #region BigInteger

        #region ToBigInteger
        /// <summary>
        /// Converts a BCD array to a big integer
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="length">Maximum bytes to decode</param>
        /// <param name="startIndex">First index to use</param>
        /// <returns>The little endian value of the array</returns>
        public static BigInteger ToBigInteger(Bcd value, int startIndex, int length)
        {
            // The whole requested range must lie inside the array, otherwise the method throws
            // before reading.
            if (value.Length < startIndex + length)
                throw new ArgumentOutOfRangeException("value");

            BigInteger result = 0;

            // Walks from the most significant byte down, so each step shifts the running total by
            // two decimal digits.
            for (int source = startIndex + length - 1; source >= startIndex; source--)
            {
                byte lowNibble = (byte)(value[source] & 0x0F);
                byte highNibble = (byte)(value[source] >> 4);
                // The low nibble holds the tens digit and the high nibble the ones digit, matching
                // GetBcd; byte 0x24 contributes 42.
                result = 100 * result + 10 * lowNibble + highNibble;
            }

            return result;
        }
        #endregion ToBigInteger

        #region ToByteArray
        /// <summary>
        /// Returns an array of bytes representing a BigInteger
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <returns>The value as an array of bytes</returns>
        public static byte[] ToByteArray(BigInteger value)
        {
            // BigInteger.ToByteArray is little-endian two's complement and may end in an extra
            // sign byte.
            byte[] source = value.ToByteArray();
            if (!BitConverter.IsLittleEndian)
                source = source.Reverse().ToArray();

            // ReSharper disable once UseIndexFromEndExpression
            if (source.Length >= 2 && source[source.Length - 1] == 0 && source[source.Length - 2] >= 128)
                Array.Resize(ref source, source.Length - 1);
            return source;
        }

        /// <summary>
        /// Returns an array of bytes representing a decimal string
        /// </summary>
        /// <param name="value">Decimal string to convert</param>
        /// <returns>The value as an array of bytes</returns>
        public static byte[] ToByteArray(string value)
        {
            // NumberStyles.None accepts digits only, so signs, spaces and separators make Parse
            // throw.
            return ToByteArray(BigInteger.Parse(value, System.Globalization.NumberStyles.None));
        }
        #endregion ToByteArray

        #region ToDecimalString
        /// <summary>
        /// Returns an decimal string from byte array with little endian notation
        /// </summary>
        /// <param name="value">Array to convert</param>
        /// <param name="leadingZeros">true for leading zeros; false for no leading zeros</param>
        /// <returns>The decimal string</returns>
        public static string ToDecimalString(byte[] value, bool leadingZeros = false)
        {
            // On big-endian hosts the work is handed to BigEndianConverter with the bytes
            // reversed.
            if (!BitConverter.IsLittleEndian)
                return BigEndianConverter.ToDecimalString(value.Reverse().ToArray(), leadingZeros);

            // Zero bytes at the high end are counted before conversion because the number itself
            // drops them.
            int zeros = CountLeadingZeros(value);
            // Appending a zero byte forces BigInteger to read the value as unsigned, so 0xFF gives
            // 255 instead of -1.
            StringBuilder retVal = new StringBuilder(new BigInteger(value.Append(new byte[] { 0 })).ToString());
            if (leadingZeros && zeros > 0)
                retVal.Insert(0, "0", zeros);
            return retVal.ToString();
        }
        #endregion ToDecimalString

        #region ToHexString
        #region ToDecimalString
        /// <summary>
        /// Converts a string containing a hexadecimal value into a decimal string.
        /// </summary>
        /// <param name="value">Hexadecimal string to convert</param>
        /// <param name="leadingZeros">true for leading zeros; false for no leading zeros</param>
        /// <returns>The decimal string</returns>
        public static string ToDecimalString(string value, bool leadingZeros = false)
        {
            return ToDecimalString(value, string.Empty, leadingZeros);
        }

        /// <summary>
        /// Converts a string containing a hexadecimal value into a decimal string.
        /// </summary>
        /// <param name="value">Hexadecimal string to convert</param>
        /// <param name="prefix">Prefix before performing the conversion. A value of 'AB' with a prefix of 'FF' will result in 'FFAB'</param>
        /// <param name="leadingZeros">true for leading zeros; false for no leading zeros</param>
        /// <returns>The decimal string</returns>
        public static string ToDecimalString(string value, string prefix, bool leadingZeros = false)
        {
            return ToDecimalString(HexConverter.ToByteArray(value, prefix), leadingZeros);
        }
        #endregion ToDecimalString

        #region ToHexDectString
        /// <summary>
        /// Converts a string containing a decimal value into a hexadecimal string.
        /// </summary>
        /// <param name="value">Decimal string to convert</param>
        /// <param name="leadingZeros">true for leading zeros; false for no leading zeros</param>
        /// <returns>The hex string</returns>
        public static string ToHexString(string value, bool leadingZeros = false)
        {
            return ToHexString(value, string.Empty, leadingZeros);
        }

        /// <summary>
        /// Converts a string containing a decimal value into a hexadecimal string.
        /// </summary>
        /// <param name="value">Decimal string to convert</param>
        /// <param name="prefix">Prefix prepended to the resulting hex string</param>
        /// <param name="leadingZeros">true for leading zeros; false for no leading zeros</param>
        /// <returns>The hex string</returns>
        public static string ToHexString(string value, string prefix, bool leadingZeros = false)
        {
            // Leading zero characters are counted here because parsing loses them.
            int zeros = value.TakeWhile(c => c == '0').Count();
            byte[] ba = ToByteArray(BigInteger.Parse(value, System.Globalization.NumberStyles.None));
            int destinationLength = ba.Length;
            if (leadingZeros && zeros > 0)
                destinationLength += zeros;
            return ToHexString(ba, prefix, destinationLength);
        }

        /// <summary>
        /// Converts an array of bytes to a hexadecimal string.
        /// </summary>
        /// <param name="source">Byte array to convert</param>
        /// <param name="destinationLength">Output length in bytes, padded with zeros</param>
        /// <returns>The hex string</returns>
        public static string ToHexString(byte[] source, int destinationLength)
        {
            return ToHexString(source, string.Empty, destinationLength);
        }

        /// <summary>
        /// Converts an array of bytes to a hexadecimal string.
        /// </summary>
        /// <param name="source">Byte array to convert</param>
        /// <param name="prefix">Prefix prepended to the resulting hex string</param>
        /// <param name="destinationLength">Output length in bytes, padded with zeros</param>
        /// <returns>The hex string</returns>
        public static string ToHexString(byte[] source, string prefix, int destinationLength)
        {
            // Source arrays already as long as requested are never truncated, so the output can
            // exceed destinationLength.
            if (source.Length >= destinationLength)
                return prefix + source.ToHexString(string.Empty);

            // Padding adds zero bytes after the source, at the high end of a little-endian value.
            byte[] buffer = ToPaddedArray(source, 0, source.Length, destinationLength);
            return prefix + buffer.ToHexString(string.Empty);
        }
        #endregion ToHexDectString
        #endregion ToHexString

        #endregion BigInteger

        #region internal helper methods
        private static int CountLeadingZeros(byte[] value)
        {
            int length = 0;
            // Scans from the last index because in little-endian order the high bytes are at the
            // end.
            for (int index = value.Length - 1; index >= 0; index--)
            {
                if (value[index] != 0)
                    break;
                length++;
            }
            return length;
        }

        private static byte[] ToPaddedArray(IEnumerable<byte> source, int sourceIndex, int sourceLength, int destinationLength)
        {
            // A sourceLength of zero, negative or larger than the target throws, so a value wider
            // than the target type is rejected rather than truncated.
            if (sourceLength <= 0 || sourceLength > destinationLength)
                throw new ArgumentOutOfRangeException("sourceLength", string.Format("'{0}' must be > 0 and <= {1}", "sourceLength", destinationLength));

            byte[] result = new byte[destinationLength];

            //Performance does count => when byte[] use work directly instead of slower Linq
            byte[] b = source as byte[];
            // Arrays are copied directly; other sequences go through Skip and Take, which is
            // slower.
            if (b != null)
                Array.Copy(b, sourceIndex, result, 0, sourceLength);
            else
                Array.Copy(source.Skip(sourceIndex).Take(sourceLength).ToArray(), 0, result, 0, sourceLength);
            return result;
        }
        #endregion internal helper methods
    }
}
