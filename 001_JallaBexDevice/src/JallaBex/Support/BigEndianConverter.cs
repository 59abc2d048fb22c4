/*
 * Converts between .NET integers, packed BCD and big-endian byte arrays, whatever the host byte
 * order is. Writers take BitConverter's host-order bytes and reverse them on little-endian hosts.
 * Readers first right-align a slice of the input in a zero-filled buffer of the target width
 * through ToPaddedArray, then reverse and decode. BCD encoding splits a number into base-100
 * chunks, each packed by the byte overload, and ToBigInteger reverses that. The decimal and hex
 * string helpers go through BigInteger, and on little-endian hosts the decimal path is handed to
 * LittleEndianConverter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace JallaBex.Support
{
    public static class BigEndianConverter
    {
        /// <summary>
        /// Puts the tens digit in the high nibble and the units digit in the low one, so 42 becomes
        /// 0x42; above 99 two digits no longer fit.
        /// </summary>
        public static byte GetBcd(byte value)
        {
            if (value > 99)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            var high = (byte)(value / 10);
            var low = (byte)(value % 10);

            return (byte)((high << 4) | low);
        }

        public static Bcd GetBcd(ushort value)
        {
            // The limit is the number made of four '9' characters, 9999, because the fixed width
            // of two BCD bytes holds four digits.
            var max = ushort.Parse(StringUtils.Repeat('9', 4));

            if (value > max)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            // The width of 2 pads small values with leading zero bytes, so 7 gives 0x00 0x07 and 0
            // gives 0x00 0x00.
            return GetBcd((BigInteger)value, 2);
        }

        public static Bcd GetBcd(uint value)
        {
            // Eight nines, 99999999, is the most that four BCD bytes hold, and it fits in a uint.
            var max = uint.Parse(StringUtils.Repeat('9', 8));

            if (value > max)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            return GetBcd((BigInteger)value, 4);
        }

        public static Bcd GetBcd(ulong value)
        {
            // Sixteen nines fit in eight BCD bytes and stay below ulong.MaxValue, so every value
            // that passes this check can be encoded.
            var max = ulong.Parse(StringUtils.Repeat('9', 16));

            if (value > max)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            return GetBcd((BigInteger)value, 8);
        }

        /// <summary>
        /// There is no upper limit and the width of -1 turns off padding, so the result is only as
        /// long as the digits need; zero gives an empty Bcd because the loop below never runs.
        /// </summary>
        public static Bcd GetBcd(BigInteger value)
        {
            if (value.Sign < 0)
            {
                throw new ArgumentException("Only unsigned values supported for BCD", "value");
            }

            return GetBcd(value, -1);
        }

        private static Bcd GetBcd(BigInteger value, int length)
        {
            var list = new List<byte>();

            // Takes two decimal digits at a time from the right and inserts each packed pair at
            // the front: 12345 gives 45, then 23, then 1, so the result is 0x01 0x23 0x45, with a
            // zero high nibble when the digit count is odd.
            for (; value > 0L; value /= 100L)
            {
                list.Insert(0, GetBcd((byte)(value % 100L)));
            }

            while (list.Count < length)
            {
                list.Insert(0, 0x00);
            }

            // The bytes are valid BCD by construction, and the explicit conversion does no check
            // of its own.
            return (Bcd)list.ToArray();
        }

        /// <summary>
        /// BitConverter returns bytes in host order, so reversing them on a little-endian host puts
        /// the most significant byte first: 0x0102 gives 0x01 0x02.
        /// </summary>
        public static byte[] GetBytes(short value)
        {
            var bytes = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                bytes = bytes.Reverse().ToArray();
            }

            return bytes;
        }

        /// <summary>
        /// Signed values keep their two's complement form, so -1 gives four 0xFF bytes.
        /// </summary>
        public static byte[] GetBytes(int value)
        {
            var bytes = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                bytes = bytes.Reverse().ToArray();
            }

            return bytes;
        }

        public static byte[] GetBytes(long value)
        {
            var bytes = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                bytes = bytes.Reverse().ToArray();
            }

            return bytes;
        }

        public static byte[] GetBytes(ushort value)
        {
            var bytes = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                bytes = bytes.Reverse().ToArray();
            }

            return bytes;
        }

        public static byte[] GetBytes(uint value)
        {
            var bytes = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                bytes = bytes.Reverse().ToArray();
            }

            return bytes;
        }

        public static byte[] GetBytes(ulong value)
        {
            var bytes = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                bytes = bytes.Reverse().ToArray();
            }

            return bytes;
        }

        /// <summary>
        /// The input is read as big-endian. On a little-endian host its order is reversed before it
        /// goes to BaseConverter; otherwise an existing byte array is passed without a copy.
        /// </summary>
        public static string ToBase36String(IEnumerable<byte> value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BaseConverter.ToBase36String(value.Reverse().ToArray());
            }

            return BaseConverter.ToBase36String(value as byte[] ?? value.ToArray());
        }

        /// <summary>
        /// Reads one BCD byte as two decimal digits, so 0x42 gives 42; the indexer used by
        /// ToBigInteger throws InvalidOperationException for a nibble above 9.
        /// </summary>
        public static byte ToByte(Bcd value, int startIndex)
        {
            return (byte)ToBigInteger(value, startIndex, 1);
        }

        public static short ToInt16(IEnumerable<byte> value, int startIndex)
        {
            return ToInt16(value, startIndex, 2);
        }

        /// <summary>
        /// Count lets a shorter field be read. The bytes are right-aligned and zero-filled rather
        /// than sign-extended, so a single 0xFF gives 255, not -1.
        /// </summary>
        public static short ToInt16(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToInt16(ToPaddedArray(value, startIndex, count, 2));
        }

        /// <summary>
        /// Expects exactly the width of the type in big-endian order; reversing on a little-endian
        /// host lets BitConverter read the most significant byte first.
        /// </summary>
        private static short ToInt16(byte[] value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToInt16(value.Reverse().ToArray(), 0);
            }

            return BitConverter.ToInt16(value, 0);
        }

        public static int ToInt32(IEnumerable<byte> value, int startIndex)
        {
            return ToInt32(value, startIndex, 4);
        }

        public static int ToInt32(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToInt32(ToPaddedArray(value, startIndex, count, 4));
        }

        private static int ToInt32(byte[] value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToInt32(value.Reverse().ToArray(), 0);
            }

            return BitConverter.ToInt32(value, 0);
        }

        public static long ToInt64(IEnumerable<byte> value, int startIndex)
        {
            return ToInt64(value, startIndex, 8);
        }

        public static long ToInt64(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToInt64(ToPaddedArray(value, startIndex, count, 8));
        }

        private static long ToInt64(byte[] value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToInt64(value.Reverse().ToArray(), 0);
            }

            return BitConverter.ToInt64(value, 0);
        }

        /// <summary>
        /// Two BCD bytes give at most 9999, so the cast from BigInteger cannot overflow; the same
        /// holds for four bytes into uint and eight into ulong.
        /// </summary>
        public static ushort ToUInt16(Bcd value, int startIndex)
        {
            return (ushort)ToBigInteger(value, startIndex, 2);
        }

        public static ushort ToUInt16(IEnumerable<byte> value, int startIndex)
        {
            return ToUInt16(value, startIndex, 2);
        }

        public static ushort ToUInt16(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToUInt16(ToPaddedArray(value, startIndex, count, 2));
        }

        private static ushort ToUInt16(byte[] value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToUInt16(value.Reverse().ToArray(), 0);
            }

            return BitConverter.ToUInt16(value, 0);
        }

        public static uint ToUInt32(Bcd value, int startIndex)
        {
            return (uint)ToBigInteger(value, startIndex, 4);
        }

        public static uint ToUInt32(IEnumerable<byte> value, int startIndex)
        {
            return ToUInt32(value, startIndex, 4);
        }

        public static uint ToUInt32(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToUInt32(ToPaddedArray(value, startIndex, count, 4));
        }

        private static uint ToUInt32(byte[] value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToUInt32(value.Reverse().ToArray(), 0);
            }

            return BitConverter.ToUInt32(value, 0);
        }

        public static ulong ToUInt64(Bcd value, int startIndex)
        {
            return (ulong)ToBigInteger(value, startIndex, 8);
        }

        public static ulong ToUInt64(IEnumerable<byte> value, int startIndex)
        {
            return ToUInt64(value, startIndex, 8);
        }

        public static ulong ToUInt64(IEnumerable<byte> value, int startIndex, int count)
        {
            return ToUInt64(ToPaddedArray(value, startIndex, count, 8));
        }

        private static ulong ToUInt64(byte[] value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToUInt64(value.Reverse().ToArray(), 0);
            }

            return BitConverter.ToUInt64(value, 0);
        }

        /// <summary>
        /// The field width defaults to the marshalled size of T, so one whole struct is read from
        /// startIndex.
        /// </summary>
        public static T ToStruct<T>(IEnumerable<byte> value, int startIndex)
          where T : struct
        {
            return ToStruct<T>(value, startIndex, Marshal.SizeOf(typeof(T)));
        }

        public static T ToStruct<T>(IEnumerable<byte> value, int startIndex, int count)
          where T : struct
        {
            return ToStruct<T>(ToPaddedArray(value, startIndex, count, Marshal.SizeOf(typeof(T))));
        }

        /// <summary>
        /// On a little-endian host the buffer goes through ByteExtensions.ReverseFields before
        /// ByteExtensions.ToStruct; on a big-endian host it is handed over unchanged.
        /// </summary>
        private static T ToStruct<T>(byte[] value)
          where T : struct
        {
            if (BitConverter.IsLittleEndian)
            {
                return ByteExtensions.ToStruct<T>(ByteExtensions.ReverseFields<T>(value));
            }

            return ByteExtensions.ToStruct<T>(value);
        }

        /// <summary>
        /// Each byte adds two decimal digits to the running result, result times 100 plus high
        /// times 10 plus low: 0x01 0x23 0x45 gives 1, then 123, then 12345.
        /// </summary>
        public static BigInteger ToBigInteger(Bcd value, int startIndex, int length)
        {
            // The upper bound is checked here so that a short value fails with
            // ArgumentOutOfRangeException before any digit is read.
            if (value.Length < startIndex + length)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            BigInteger result = 0;

            for (var i = startIndex; i < startIndex + length; i++)
            {
                var high = (byte)(value[i] >> 4);
                var low = (byte)(value[i] & 0x0F);

                result = (BigInteger)100 * result + (BigInteger)10 * high + low;
            }

            return result;
        }

        /// <summary>
        /// BigInteger.ToByteArray gives little-endian two's complement, so on a little-endian host
        /// it is reversed to put the most significant byte first.
        /// </summary>
        public static byte[] ToByteArray(BigInteger value)
        {
            var bytes = value.ToByteArray();

            if (BitConverter.IsLittleEndian)
            {
                bytes = bytes.Reverse().ToArray();
            }

            // Removes the zero sign byte that BigInteger adds when a positive value's top bit is
            // set: 200 becomes 0xC8 0x00, which is reversed to 0x00 0xC8 and returned as 0xC8.
            // Zero stays a single 0x00.
            if (bytes.Length >= 2 && bytes[0] == 0 && bytes[1] >= 128)
            {
                bytes = bytes.Skip(1).ToArray();
            }

            return bytes;
        }

        public static byte[] ToByteArray(string value)
        {
            // NumberStyles.None allows digits only, so a sign, whitespace or hex letters throw
            // FormatException.
            return ToByteArray(BigInteger.Parse(value, NumberStyles.None));
        }

        public static string ToDecimalString(byte[] value, bool leadingZeros = false)
        {
            if (BitConverter.IsLittleEndian)
            {
                return LittleEndianConverter.ToDecimalString(value.Reverse().ToArray(), leadingZeros);
            }

            var zeros = CountLeadingZeros(value);
            var result = new BigInteger(ByteExtensions.Prepend(value, new byte[1])).ToString();
            var builder = new System.Text.StringBuilder(result);

            // One '0' character is added for each leading 0x00 byte counted before conversion, not
            // one for each missing digit.
            if (leadingZeros && zeros > 0)
            {
                builder.Insert(0, "0", zeros);
            }

            return builder.ToString();
        }

        public static string ToDecimalString(string value, bool leadingZeros = false)
        {
            return ToDecimalString(value, string.Empty, leadingZeros);
        }

        public static string ToDecimalString(string value, string prefix, bool leadingZeros = false)
        {
            // The hex text is parsed by HexConverter.ToByteArray, which is given the prefix, and
            // the bytes are then formatted as a decimal string.
            return ToDecimalString(HexConverter.ToByteArray(value, prefix), leadingZeros);
        }

        public static string ToHexString(string value, bool leadingZeros = false)
        {
            return ToHexString(value, string.Empty, leadingZeros);
        }

        /// <summary>
        /// The value is a decimal string, and each leading '0' character widens the output by a
        /// whole byte: "0255" gives the byte 0xFF, a width of 2, and the bytes 0x00 0xFF.
        /// </summary>
        public static string ToHexString(string value, string prefix, bool leadingZeros = false)
        {
            var zeros = value.TakeWhile(c => c == '0').Count();

            var bytes = ToByteArray(BigInteger.Parse(value, NumberStyles.None));
            var length = bytes.Length;

            if (leadingZeros && zeros > 0)
            {
                length += zeros;
            }

            return ToHexString(bytes, prefix, length);
        }

        public static string ToHexString(byte[] source, int destinationLength)
        {
            return ToHexString(source, string.Empty, destinationLength);
        }

        /// <summary>
        /// A source that is already as long as the width, or longer, is printed whole and never
        /// cut. A shorter one gets leading zero bytes, but an empty source with a positive width
        /// throws from ToPaddedArray.
        /// </summary>
        public static string ToHexString(byte[] source, string prefix, int destinationLength)
        {
            if (source.Length >= destinationLength)
            {
                return prefix + ByteExtensions.ToHexString(source, string.Empty);
            }

            var bytes = ToPaddedArray(source, 0, source.Length, destinationLength);

            return prefix + ByteExtensions.ToHexString(bytes, string.Empty);
        }

        /// <summary>
        /// Stops at the first nonzero byte, so an all-zero array returns its own length.
        /// </summary>
        private static int CountLeadingZeros(byte[] value)
        {
            var count = 0;
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] != 0x00)
                {
                    break;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// The slice is copied to the right end of a zero-filled buffer, at index destinationLength
        /// minus sourceLength: three bytes into a width of four start at index 1. Both copy paths
        /// throw if fewer than sourceLength bytes exist from sourceIndex on.
        /// </summary>
        private static byte[] ToPaddedArray(IEnumerable<byte> source, int sourceIndex, int sourceLength, int destinationLength)
        {
            if (sourceLength <= 0 || sourceLength > destinationLength)
            {
                throw new ArgumentOutOfRangeException("sourceLength", string.Format("'{0}' must be > 0 and <= {1}", "sourceLength", destinationLength));
            }

            var bytes = new byte[destinationLength];
            var index = destinationLength - sourceLength;

            if (source is byte[] array)
            {
                Array.Copy(array, sourceIndex, bytes, index, sourceLength);
            }
            else
            {
                Array.Copy(source.Skip(sourceIndex).Take(sourceLength).ToArray(), 0, bytes, index, sourceLength);
            }

            return bytes;
        }
    }
}
