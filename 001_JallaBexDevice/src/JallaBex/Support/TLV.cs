/*
 * Builds and parses BER-style tag-length-value data. An Object holds either raw bytes under a
 * primitive Tag or child Objects under a constructed Tag. Encode writes the tag bytes, then the
 * length, then the value; for a constructed object the value is the concatenated encodings of its
 * children. Decode reads objects in sequence, handling short, long and indefinite lengths and
 * recursing into constructed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using JallaBex.Support;

namespace JallaBex.Support
{
    // https://en.wikipedia.org/wiki/Type-length-value
    // https://en.wikipedia.org/wiki/X.690#BER_encoding
    // https://msdn.microsoft.com/de-de/library/windows/desktop/ff393277.aspx

    public static class TLV
    {
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes, the largest long-form length Decode accepts.
        /// </summary>
        private const Int32 MAX_LENGTH = 10 * 1024 * 1024;

        /// <summary>
        /// Each value sits in the top two bits of the first tag byte.
        /// </summary>
        public enum Class : byte
        {
            Universal = 0,
            Application = 0x40,
            ContextSpecific = 0x80,
            Private = 0xC0
        }

        public class Object
        {
            private readonly byte[] data;
            private readonly Object[] children;

            public Object(Class @class, Int32 value, byte[] data) : this(new Tag(@class, value, false), data) { }
            public Object(Class @class, Int32 value, params Object[] children) : this(new Tag(@class, value, true), children) { }

            /// <summary>
            /// Rejecting null and constructed tags ensures that a primitive object always has
            /// non-null data and no children.
            /// </summary>
            public Object(Tag tag, byte[] data)
            {
                if (data == null)
                {
                    throw new ArgumentException("The parameter 'data' must not be null.", nameof(data));
                }

                if (tag.IsConstructed)
                {
                    throw new ArgumentException("Tag must be primitive.", nameof(tag));
                }

                this.Type = tag;
                this.data = data;
                this.children = null;
            }

            public Object(Tag tag, params Object[] children)
            {
                // A constructed object needs a children array, though an empty array is allowed and
                // encodes with length 0.
                if (children == null)
                {
                    throw new ArgumentException("The parameter 'children' must not be null.", nameof(children));
                }

                if (!tag.IsConstructed)
                {
                    throw new ArgumentException("Tag must be constructed.", nameof(tag));
                }

                this.Type = tag;
                this.data = null;
                this.children = children;
            }

            public Boolean IsConstructed => Type.IsConstructed;

            public Boolean IsPrimitiv => !Type.IsConstructed;

            public Object[] Children
            {
                get
                {
                    if (!IsConstructed)
                    {
                        throw new InvalidOperationException("Not a constructed object!");
                    }

                    return this.children;
                }
            }

            public byte[] Data
            {
                get
                {
                    if (!IsPrimitiv)
                    {
                        throw new InvalidOperationException("Not a primitiv object!");
                    }

                    return this.data;
                }
            }

            public Tag Type { get; }

            /// <summary>
            /// Value is recomputed here, so for a constructed object every child is re-encoded on
            /// each call.
            /// </summary>
            public Int32 Length => Value?.Length ?? 0;

            public Byte[] Value => IsPrimitiv ? data : children.SelectMany(child => child.Encode()).ToArray();

            public byte[] Encode()
            {
                byte[] value = Value;

                List<byte> retVal = new List<byte>();
                retVal.AddRange(this.Type.ToByteArray());
                retVal.AddRange(this.EncodeLength(value.Length));
                retVal.AddRange(value);
                return retVal.ToArray();
            }

            /// <summary>
            /// Lengths up to 127 take one byte, so 100 gives 0x64. Larger lengths give a first byte
            /// of 0x80 | n, followed by the n length bytes.
            /// </summary>
            private byte[] EncodeLength(int length)
            {
                if (length <= 127)
                    return new byte[] { (byte)length };

                List<byte> lb = new List<byte>(BigEndianConverter.ToByteArray((BigInteger)length));
                // The count must fit in the seven low bits of the first byte.
                if (lb.Count > 127)
                    throw new InvalidOperationException("Length too big.");
                // Set highest bit and count of bytes used for encoding
                byte bHighLen = (byte)(0x80 | ((byte)(lb.Count) & 0x7F));
                lb.Insert(0, bHighLen);
                return lb.ToArray();
            }
        }

        public class Tag
        {
            public Tag(Class @class, Int32 value, Boolean isConstructed)
            {
                this.Class = @class;
                this.Value = value;
                this.IsConstructed = isConstructed;
            }

            public Class Class { get; }

            public Int32 Value { get; }

            public Boolean IsConstructed { get; }

            /// <summary>
            /// For tag numbers below 31 the result is one byte of class | constructed &lt;&lt; 5 |
            /// number: Application, constructed, number 1 gives 0x40 | 0x20 | 0x01 = 0x61.
            /// </summary>
            public byte[] ToByteArray()
            {
                var bytes = new List<byte>();
                int val = this.Value;
                if (val < 31)
                    bytes.Add((byte)((byte)this.Class | ((this.IsConstructed ? 1 : 0) << 5) | (byte)val));
                else
                {
                    // Numbers of 31 and above set the five low bits to 0x1F and follow with
                    // base-128 digits.
                    bytes.Add((byte)((byte)this.Class | ((this.IsConstructed ? 1 : 0) << 5) | 0x1F));
                    var startAt = bytes.Count;
                    while (val > 0)
                    {
                        byte encodedByte = (byte)(val % 128);
                        // Each digit is inserted ahead of the earlier ones, so the most
                        // significant comes first, and only the last carries no 0x80. For 200: 200
                        // % 128 = 72 goes in as 0x48, then 1 goes in front as 0x81, giving 0x81
                        // 0x48.
                        bytes.Insert(startAt, (byte)((bytes.Count > startAt ? 0x80 : 0) | encodedByte));
                        val = val / 128;
                    }
                }

                return bytes.ToArray();
            }
        }


        public static Object[] Decode(byte[] input)
        {
            using (var ms = new MemoryStream(input))
            using (var reader = new BinaryReader(ms))
            {
                return Decode(reader, false);
            }
        }

        private static Object[] Decode(BinaryReader reader, Boolean isParentIndefinite)
        {
            List<Object> objects = new List<Object>();

            // The loop stops when at most one byte remains, so a lone trailing byte is ignored.
            while (reader.BaseStream.Position < reader.BaseStream.Length - 1)
            {
                // Inside an indefinite-length parent, the two bytes 0x00 0x00 end the child list
                // and are consumed. Any other pair is put back by rewinding two bytes.
                if (isParentIndefinite)
                {
                    // peek end of data marker
                    byte m1 = reader.ReadByte();
                    byte m2 = reader.ReadByte();
                    if (m1 == 0x00 && m2 == 0x00)
                    {
                        break;
                    }

                    reader.BaseStream.Position -= 2;
                }

                var tag = ReadTag(reader);
                byte b = reader.ReadByte();

                // if parent definite, but current child is indefinite then
                if (tag.IsConstructed && b == 0x80)
                {
                    objects.Add(new Object(tag, Decode(reader, true)));
                }
                else
                {
                    byte[] value;

                    if (b.IsBitSet(7))
                    {
                        // When IsBitSet(7) holds, the low seven bits give the count of big-endian
                        // length bytes that follow. A count of 0 (a primitive with 0x80) yields an
                        // empty value.
                        var lengthLength = b & 0x7F;
                        if (lengthLength > 4)
                        {
                            throw new NotSupportedException($"Only {4} length bytes supported.");
                        }

                        // Length bytes are big endian and unsigned
                        BigInteger length = new BigInteger(reader.ReadBytes(lengthLength).Reverse().Concat(new byte[] { 0 }).ToArray());
                        // The bytes are reversed and a zero is appended so that BigInteger reads
                        // them as unsigned: 0x01 0x2C becomes 2C 01 00, which is 300.
                        if (length > MAX_LENGTH)
                        {
                            throw new NotSupportedException("Object is larger than the maximum supported size.");
                        }

                        // BinaryReader.ReadBytes returns fewer bytes at end of stream, so
                        // truncated input gives a shorter value.
                        value = reader.ReadBytes((int)length);
                    }
                    else
                    {
                        byte length = (byte)(b & 0x7F); // Removed HighBit to determine the length
                        value = reader.ReadBytes(length);
                    }

                    if (!tag.IsConstructed)
                    {
                        objects.Add(new Object(tag, value));
                    }
                    else
                    {
                        // Children of a definite-length object are decoded from its own byte
                        // array, so they cannot read past the parent's length.
                        Object[] children = Decode(value);
                        objects.Add(new Object(tag, children));
                    }
                }
            }

            return objects.ToArray();
        }

        /// <summary>
        /// In the high-number form each following byte adds seven bits, and a set high bit means
        /// more bytes follow, up to four. 0x81 0x48 gives 1 * 128 + 72 = 200, which matches
        /// Tag.ToByteArray.
        /// </summary>
        private static Tag ReadTag(this BinaryReader reader)
        {
            byte b = reader.ReadByte();
            var tagClass = (Class)(byte)(b & 0xC0);
            bool isConstructed = b.IsBitSet(5);

            var valueLength = 0;
            var tagValue = 0;
            if ((b & 0x1F) == 0x1F)
            {
                do
                {
                    b = reader.ReadByte();
                    valueLength++;

                    if (valueLength > 4)
                    {
                        throw new NotSupportedException($"Only {4} value bytes supported.");
                    }

                    tagValue = tagValue * 128 + (b & 0x7F);
                } while (b.IsBitSet(7));
            }
            else
            {
                tagValue = b & 0x1F;
            }

            return new Tag(tagClass, tagValue, isConstructed);
        }
    }
}
