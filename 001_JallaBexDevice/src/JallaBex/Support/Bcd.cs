/*
 * Wraps a byte array of packed binary-coded decimal, two digits per byte, and checks digits only
 * when read: the conversions into Bcd never validate, the indexer checks the one byte it returns,
 * and the conversion back to byte[] checks every byte. The array is kept by reference, and the
 * conversion back hands out that same array.
 */
using System;

namespace JallaBex.Support
{
    public struct Bcd
    {
        private readonly byte[] value;

        private Bcd(byte[] value)
        {
            this.value = value;
        }

        public int Length
        {
            get { return this.value.Length; }
        }

        public byte this[int index]
        {
            get
            {
                this.Validate(index);
                return this.value[index];
            }
        }

        public static explicit operator Bcd(byte value)
        {
            return new Bcd(new[] { value });
        }

        public static explicit operator Bcd(byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            return new Bcd(value);
        }

        public static implicit operator byte[](Bcd bcd)
        {
            bcd.Validate();
            return bcd.value;
        }

        private void Validate()
        {
            for (var i = 0; i < this.value.Length; i++)
            {
                this.Validate(i);
            }
        }

        private void Validate(int index)
        {
            // Each nibble must be a decimal digit; for example 0x4A has low nibble 10 and throws,
            // while 0x49 passes.
            if (this.value[index] >> 4 > 9 || (this.value[index] & 0x0F) > 9)
            {
                throw new InvalidOperationException(string.Format("The value 0x{0:X2} at index '{1}' is not a valid BCD value!", this.value[index], index));
            }
        }
    }
}
