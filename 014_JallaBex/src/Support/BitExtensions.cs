namespace JallaBex.Support
{
	using System;
	using System.Runtime.CompilerServices;

	/// <summary>
	/// Bit access for integer types. Indexes count from the least significant bit, starting at 0.
	/// Each signed overload casts to its unsigned twin, so the index range and the bit pattern
	/// match that width. Each "this ref" overload writes the result back into the caller's
	/// variable, so it needs an assignable variable, not a value.
	/// </summary>
	public static class BitExtensions
	{
		#region Methods - byte

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		/// <returns>The resulting byte.</returns>
		[CLSCompliant(false)]
		public static byte ClearBit(byte input, int index)
		{
			// Valid range is 0..7. Anything else throws before the shift is made.
			BitExtensions.ValidateIndex(index, sizeof(byte));

			// The shift and the complement work in int, and the cast back to byte drops the upper
			// bits. Example: ClearBit(0xFF, 3) gives 0xF7.
			return (byte)(input & ~(1 << index));
		}

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="self">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		[CLSCompliant(false)]
		public static void ClearBit(this ref byte self, int index)
		{
			self = BitExtensions.ClearBit(self, index);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="input">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The resulting byte.</returns>
		[CLSCompliant(false)]
		public static byte ClearBits(byte input, byte mask)
		{
			// ~mask is computed as an int, and the cast keeps only the low 8 bits. Example: input
			// 0xAB with mask 0x0F gives 0xA0.
			return (byte)(input & ~mask);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="self">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		[CLSCompliant(false)]
		public static void ClearBits(this ref byte self, byte mask)
		{
			self = BitExtensions.ClearBits(self, mask);
		}

		/// <summary>
		/// Returns the bits at the given index.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="index">The bit index to use.</param>
		/// <returns>The requested bits.</returns>
		[CLSCompliant(false)]
		public static byte GetBit(this byte input, int index)
		{
			BitExtensions.ValidateIndex(index, sizeof(byte));

			// Returns the masked bit in place, not 0 or 1. Example: GetBit(0x80, 7) gives 0x80, so
			// compare the result with zero.
			return (byte)(input & (1 << index));
		}

		/// <summary>
		/// Returns the bits of the given mask.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The requested bits.</returns>
		[CLSCompliant(false)]
		public static byte GetBits(this byte input, byte mask)
		{
			// Bits outside the mask are always zero in the result.
			return (byte)(input & mask);
		}

		/// <summary>
		/// Reverses bits.
		/// </summary>
		/// <param name="input">Bits value.</param>
		/// <returns>Reversed bits value.</returns>
		[CLSCompliant(false)]
		public static byte GetBitsReversed(this byte input)
		{
			var result = input;

			// The order of the three swaps does not matter. First the nibbles are swapped, then
			// bit pairs, then adjacent bits. Example: 0x01 becomes 0x80, and 0xB1 (10110001)
			// becomes 0x8D (10001101).
			result = (byte)((result & 0xF0) >> 4 | (result & 0x0F) << 4);
			result = (byte)((result & 0xCC) >> 2 | (result & 0x33) << 2);
			result = (byte)((result & 0xAA) >> 1 | (result & 0x55) << 1);

			return (result);
		}

		/// <summary>
		/// Returns whether a bit at a given index is set.
		/// </summary>
		/// <param name="input">The value to check.</param>
		/// <param name="index">Index of the bit to test.</param>
		/// <returns>Whether bit is set.</returns>
		[CLSCompliant(false)]
		public static bool IsBitSet(this byte input, int index)
		{
			// Any non-zero masked value counts as set. That is why GetBit's positional result
			// works here.
			return (input.GetBit(index) != 0);
		}

		/// <summary>
		/// Sets a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <returns>The resulting byte.</returns>
		[CLSCompliant(false)]
		private static byte SetBit(byte input, int index)
		{
			// The index is checked before shifting, so an index of 8 or more throws instead of
			// silently being dropped.
			BitExtensions.ValidateIndex(index, sizeof(byte));

			return (byte)(input | (1 << index));
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		/// <returns>The resulting byte.</returns>
		[CLSCompliant(false)]
		public static byte SetBit(byte input, int index, bool value)
		{
			// True sets the bit and false clears it. Both paths validate the index.
			if (value) { return BitExtensions.SetBit(input, index); }
			return BitExtensions.ClearBit(input, index);
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="self">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		[CLSCompliant(false)]
		public static void SetBit(this ref byte self, int index, bool value)
		{
			self = BitExtensions.SetBit(self, index, value);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="input">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		/// <returns>The resulting byte.</returns>
		[CLSCompliant(false)]
		public static byte SetBits(byte input, byte mask, byte value)
		{
			// Bits of value outside the mask are ignored, and input bits outside the mask are
			// kept. Example: input 0xAB, mask 0x0F and value 0x35 give 0xA5.
			return (byte)(BitExtensions.ClearBits(input, mask) | value.GetBits(mask));
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="self">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		[CLSCompliant(false)]
		public static void SetBits(this ref byte self, byte mask, byte value)
		{
			self = BitExtensions.SetBits(self, mask, value);
		}

		#endregion

		#region Methods - short

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		/// <returns>The resulting short.</returns>
		[CLSCompliant(false)]
		public static short ClearBit(short input, int index)
		{
			// The cast to ushort reinterprets the bits, so index 15 is the sign bit. ClearBit(-1,
			// 15) gives 0x7FFF.
			return (short)BitExtensions.ClearBit((ushort)input, index);
		}

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="self">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		[CLSCompliant(false)]
		public static void ClearBit(this ref short self, int index)
		{
			self = BitExtensions.ClearBit(self, index);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="input">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The resulting short.</returns>
		[CLSCompliant(false)]
		public static short ClearBits(short input, short mask)
		{
			// Negative masks are used as their raw 16-bit pattern. Example: mask -1 (0xFFFF)
			// clears every bit.
			return (short)BitExtensions.ClearBits((ushort)input, (ushort)mask);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="self">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		[CLSCompliant(false)]
		public static void ClearBits(this ref short self, short mask)
		{
			self = BitExtensions.ClearBits(self, mask);
		}

		/// <summary>
		/// Returns the bits at the given index.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="index">The bit index to use.</param>
		/// <returns>The requested bits.</returns>
		[CLSCompliant(false)]
		public static short GetBit(this short input, int index)
		{
			// With index 15, the result converts back to short as short.MinValue (-32768). It is
			// still non-zero, so IsBitSet works.
			return (short)BitExtensions.GetBit((ushort)input,  index);
		}

		/// <summary>
		/// Returns the bits of the given mask.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The requested bits.</returns>
		[CLSCompliant(false)]
		public static short GetBits(this short input, short mask)
		{
			return (short)BitExtensions.GetBits((ushort)input, (ushort)mask);
		}

		/// <summary>
		/// Returns whether a bit at a given index is set.
		/// </summary>
		/// <param name="input">The value to check.</param>
		/// <param name="index">Index of the bit to test.</param>
		/// <returns>Whether bit is set.</returns>
		[CLSCompliant(false)]
		public static bool IsBitSet(this short input, int index)
		{
			return (input.GetBit(index) != 0);
		}

		/// <summary>
		/// Sets a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <returns>The resulting short.</returns>
		[CLSCompliant(false)]
		private static short SetBit(short input, int index)
		{
			// Setting index 15 on a non-negative short makes it negative.
			return (short)BitExtensions.SetBit((ushort)input, index);
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		/// <returns>The resulting short.</returns>
		[CLSCompliant(false)]
		public static short SetBit(short input, int index, bool value)
		{
			if (value) { return BitExtensions.SetBit(input, index); }
			return BitExtensions.ClearBit(input, index);
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="self">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		[CLSCompliant(false)]
		public static void SetBit(this ref short self, int index, bool value)
		{
			self = BitExtensions.SetBit(self, index, value);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="input">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		/// <returns>The resulting short.</returns>
		[CLSCompliant(false)]
		public static short SetBits(short input, short mask, short value)
		{
			// The operands are widened to int for the |. Both parts fit in 16 bits, so the cast
			// back keeps the value exact.
			return (short)(BitExtensions.ClearBits(input, mask) | value.GetBits(mask));
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="self">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		[CLSCompliant(false)]
		public static void SetBits(this ref short self, short mask, short value)
		{
			self = BitExtensions.SetBits(self, mask, value);
		}

		#endregion

		#region Methods - ushort

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		/// <returns>The resulting ushort.</returns>
		[CLSCompliant(false)]
		public static ushort ClearBit(ushort input, int index)
		{
			// Valid range is 0..15.
			BitExtensions.ValidateIndex(index, sizeof(ushort));

			// 1 << index is an int, and the cast keeps only the low 16 bits.
			return (ushort)(input & ~(1 << index));
		}

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="self">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		[CLSCompliant(false)]
		public static void ClearBit(this ref ushort self, int index)
		{
			self = BitExtensions.ClearBit(self, index);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="input">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The resulting ushort.</returns>
		[CLSCompliant(false)]
		public static ushort ClearBits(ushort input, ushort mask)
		{
			// ~mask is computed as an int, and the cast keeps the low 16 bits of the result.
			return (ushort)(input & ~mask);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="self">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		[CLSCompliant(false)]
		public static void ClearBits(this ref ushort self, ushort mask)
		{
			self = BitExtensions.ClearBits(self, mask);
		}

		/// <summary>
		/// Returns the bits at the given index.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="index">The bit index to use.</param>
		/// <returns>The requested bits.</returns>
		[CLSCompliant(false)]
		public static ushort GetBit(this ushort input, int index)
		{
			BitExtensions.ValidateIndex(index, sizeof(ushort));

			// Returns the bit in place, for example 0x8000 for index 15, not 0 or 1.
			return (ushort)(input & (1 << index));
		}

		/// <summary>
		/// Returns the bits of the given mask.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The requested bits.</returns>
		[CLSCompliant(false)]
		public static ushort GetBits(this ushort input, ushort mask)
		{
			return (ushort)(input & mask);
		}

		/// <summary>
		/// Returns whether a bit at a given index is set.
		/// </summary>
		/// <param name="input">The value to check.</param>
		/// <param name="index">Index of the bit to test.</param>
		/// <returns>Whether bit is set.</returns>
		[CLSCompliant(false)]
		public static bool IsBitSet(this ushort input, int index)
		{
			return (input.GetBit(index) != 0);
		}

		/// <summary>
		/// Sets a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <returns>The resulting ushort.</returns>
		[CLSCompliant(false)]
		private static ushort SetBit(ushort input, int index)
		{
			BitExtensions.ValidateIndex(index, sizeof(ushort));

			// The index is checked first. Without the check, an index of 16 to 31 would set a bit
			// the cast then drops, and the input would come back unchanged.
			return (ushort)(input | (1 << index));
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		/// <returns>The resulting ushort.</returns>
		[CLSCompliant(false)]
		public static ushort SetBit(ushort input, int index, bool value)
		{
			if (value) { return BitExtensions.SetBit(input, index); }
			return BitExtensions.ClearBit(input, index);
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="self">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		[CLSCompliant(false)]
		public static void SetBit(this ref ushort self, int index, bool value)
		{
			self = BitExtensions.SetBit(self, index, value);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="input">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		/// <returns>The resulting ushort.</returns>
		[CLSCompliant(false)]
		public static ushort SetBits(ushort input, ushort mask, ushort value)
		{
			// Only the bits inside the mask are taken from value. Everything else comes from
			// input.
			return (ushort)(BitExtensions.ClearBits(input, mask) | value.GetBits(mask));
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="self">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		[CLSCompliant(false)]
		public static void SetBits(this ref ushort self, ushort mask, ushort value)
		{
			self = BitExtensions.SetBits(self, mask, value);
		}

		#endregion

		#region Methods - int

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		/// <returns>The resulting int.</returns>
		public static int ClearBit(int input, int index)
		{
			// Goes through uint, so index 31 addresses the sign bit. ClearBit(-1, 31) gives
			// int.MaxValue.
			return (int)BitExtensions.ClearBit((uint)input, index);
		}

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="self">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		public static void ClearBit(this ref int self, int index)
		{
			self = BitExtensions.ClearBit(self, index);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="input">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The resulting int.</returns>
		public static int ClearBits(int input, int mask)
		{
			return (int)BitExtensions.ClearBits((uint)input, (uint)mask);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="self">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		public static void ClearBits(this ref int self, int mask)
		{
			self = BitExtensions.ClearBits(self, mask);
		}

		/// <summary>
		/// Returns the bits at the given index.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="index">The bit index to use.</param>
		/// <returns>The requested bits.</returns>
		public static int GetBit(this int input, int index)
		{
			// For index 31 the result is int.MinValue, which is negative but non-zero.
			return (int)BitExtensions.GetBit((uint)input, index);
		}

		/// <summary>
		/// Returns the bits of the given mask.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The requested bits.</returns>
		public static int GetBits(this int input, int mask)
		{
			return (int)BitExtensions.GetBits((uint)input, (uint)mask);
		}

		/// <summary>
		/// Returns whether a bit at a given index is set.
		/// </summary>
		/// <param name="input">The value to check.</param>
		/// <param name="index">Index of the bit to test.</param>
		/// <returns>Whether bit is set.</returns>
		public static bool IsBitSet(this int input, int index)
		{
			return (input.GetBit(index) != 0);
		}

		/// <summary>
		/// Sets a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <returns>The resulting int.</returns>
		private static int SetBit(int input, int index)
		{
			// Setting index 31 on a non-negative int makes it negative.
			return (int)BitExtensions.SetBit((uint)input, index);
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		/// <returns>The resulting int.</returns>
		public static int SetBit(int input, int index, bool value)
		{
			if (value) { return BitExtensions.SetBit(input, index); }
			return BitExtensions.ClearBit(input, index);
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="self">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		public static void SetBit(this ref int self, int index, bool value)
		{
			self = BitExtensions.SetBit(self, index, value);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="input">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		/// <returns>The resulting int.</returns>
		public static int SetBits(int input, int mask, int value)
		{
			// This needs no cast because every part here is already an int.
			return BitExtensions.ClearBits(input, mask) | value.GetBits(mask);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="self">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		public static void SetBits(this ref int self, int mask, int value)
		{
			self = BitExtensions.SetBits(self, mask, value);
		}

		#endregion

		#region Methods - uint

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		/// <returns>The resulting uint.</returns>
		[CLSCompliant(false)]
		public static uint ClearBit(uint input, int index)
		{
			// Valid range is 0..31.
			BitExtensions.ValidateIndex(index, sizeof(uint));

			// The 1u literal keeps the shift unsigned, so index 31 gives 0x80000000 without a
			// signed intermediate. C# masks int shift counts to 5 bits, which is why the range
			// check has to come first.
			return (uint)(input & ~(1u << index));
		}

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="self">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		[CLSCompliant(false)]
		public static void ClearBit(this ref uint self, int index)
		{
			self = BitExtensions.ClearBit(self, index);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="input">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The resulting uint.</returns>
		[CLSCompliant(false)]
		public static uint ClearBits(uint input, uint mask)
		{
			return (uint)(input & ~mask);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="self">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		[CLSCompliant(false)]
		public static void ClearBits(this ref uint self, uint mask)
		{
			self = BitExtensions.ClearBits(self, mask);
		}

		/// <summary>
		/// Returns the bits at the given index.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="index">The bit index to use.</param>
		/// <returns>The requested bits.</returns>
		[CLSCompliant(false)]
		public static uint GetBit(this uint input, int index)
		{
			BitExtensions.ValidateIndex(index, sizeof(uint));

			// Returns the bit in place, for example 0x80000000 for index 31.
			return (uint)(input & (1u << index));
		}

		/// <summary>
		/// Returns the bits of the given mask.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The requested bits.</returns>
		[CLSCompliant(false)]
		public static uint GetBits(this uint input, uint mask)
		{
			return (uint)(input & mask);
		}

		/// <summary>
		/// Returns whether a bit at a given index is set.
		/// </summary>
		/// <param name="input">The value to check.</param>
		/// <param name="index">Index of the bit to test.</param>
		/// <returns>Whether bit is set.</returns>
		[CLSCompliant(false)]
		public static bool IsBitSet(this uint input, int index)
		{
			return (input.GetBit(index) != 0);
		}

		/// <summary>
		/// Sets a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <returns>The resulting uint.</returns>
		[CLSCompliant(false)]
		private static uint SetBit(uint input, int index)
		{
			BitExtensions.ValidateIndex(index, sizeof(uint));

			// 1u << 31 is within range, so the top bit can be set.
			return (uint)(input | (1u << index));
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		/// <returns>The resulting uint.</returns>
		[CLSCompliant(false)]
		public static uint SetBit(uint input, int index, bool value)
		{
			if (value) { return BitExtensions.SetBit(input, index); }
			return BitExtensions.ClearBit(input, index);
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="self">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		[CLSCompliant(false)]
		public static void SetBit(this ref uint self, int index, bool value)
		{
			self = BitExtensions.SetBit(self, index, value);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="input">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		/// <returns>The resulting uint.</returns>
		[CLSCompliant(false)]
		public static uint SetBits(uint input, uint mask, uint value)
		{
			// Clears the masked field, then ORs in value restricted to the mask.
			return BitExtensions.ClearBits(input, mask) | value.GetBits(mask);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="self">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		[CLSCompliant(false)]
		public static void SetBits(this ref uint self, uint mask, uint value)
		{
			self = BitExtensions.SetBits(self, mask, value);
		}

		#endregion

		#region Methods - long

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		/// <returns>The resulting long.</returns>
		public static long ClearBit(long input, int index)
		{
			// Goes through ulong, so index 63 is the sign bit. ClearBit(-1L, 63) gives
			// long.MaxValue.
			return (long)BitExtensions.ClearBit((ulong)input, index);
		}

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="self">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		public static void ClearBit(this ref long self, int index)
		{
			self = BitExtensions.ClearBit(self, index);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="input">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The resulting long.</returns>
		public static long ClearBits(long input, long mask)
		{
			return (long)BitExtensions.ClearBits((ulong)input, (ulong)mask);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="self">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		public static void ClearBits(this ref long self, long mask)
		{
			self = BitExtensions.ClearBits(self, mask);
		}

		/// <summary>
		/// Returns the bits at the given index.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="index">The bit index to use.</param>
		/// <returns>The requested bits.</returns>
		public static long GetBit(this long input, int index)
		{
			// For index 63 the result is long.MinValue, which is non-zero.
			return (long)BitExtensions.GetBit((ulong)input, index);
		}

		/// <summary>
		/// Returns the bits of the given mask.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The requested bits.</returns>
		public static long GetBits(this long input, long mask)
		{
			return (long)BitExtensions.GetBits((ulong)input, (ulong)mask);
		}

		/// <summary>
		/// Returns whether a bit at a given index is set.
		/// </summary>
		/// <param name="input">The value to check.</param>
		/// <param name="index">Index of the bit to test.</param>
		/// <returns>Whether bit is set.</returns>
		public static bool IsBitSet(this long input, int index)
		{
			return (input.GetBit(index) != 0);
		}

		/// <summary>
		/// Sets a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <returns>The resulting long.</returns>
		private static long SetBit(long input, int index)
		{
			// Setting index 63 on a non-negative long makes it negative.
			return (long)BitExtensions.SetBit((ulong)input, index);
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		/// <returns>The resulting long.</returns>
		public static long SetBit(long input, int index, bool value)
		{
			if (value) { return BitExtensions.SetBit(input, index); }
			return BitExtensions.ClearBit(input, index);
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="self">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		public static void SetBit(this ref long self, int index, bool value)
		{
			self = BitExtensions.SetBit(self, index, value);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="input">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		/// <returns>The resulting long.</returns>
		public static long SetBits(long input, long mask, long value)
		{
			return BitExtensions.ClearBits(input, mask) | value.GetBits(mask);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="self">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		public static void SetBits(this ref long self, long mask, long value)
		{
			self = BitExtensions.SetBits(self, mask, value);
		}

		#endregion

		#region Methods - ulong

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		/// <returns>The resulting ulong.</returns>
		[CLSCompliant(false)]
		public static ulong ClearBit(ulong input, int index)
		{
			// Valid range is 0..63.
			BitExtensions.ValidateIndex(index, sizeof(ulong));

			// The 1ul literal is required. An int 1 shifted here would have its count masked to 5
			// bits and could never reach bits 32..63.
			return (ulong)(input & ~(1ul << index));
		}

		/// <summary>
		/// Clears a bit at the given index.
		/// </summary>
		/// <param name="self">The value in which to clear the bit.</param>
		/// <param name="index">Index of the bit to clear.</param>
		[CLSCompliant(false)]
		public static void ClearBit(this ref ulong self, int index)
		{
			self = BitExtensions.ClearBit(self, index);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="input">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The resulting ulong.</returns>
		[CLSCompliant(false)]
		public static ulong ClearBits(ulong input, ulong mask)
		{
			return (ulong)(input & ~mask);
		}

		/// <summary>
		/// Clears bits using the given mask.
		/// </summary>
		/// <param name="self">The value in which to clear the bits.</param>
		/// <param name="mask">The mask to use.</param>
		[CLSCompliant(false)]
		public static void ClearBits(this ref ulong self, ulong mask)
		{
			self = BitExtensions.ClearBits(self, mask);
		}

		/// <summary>
		/// Returns the bits at the given index.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="index">The bit index to use.</param>
		/// <returns>The requested bits.</returns>
		[CLSCompliant(false)]
		public static ulong GetBit(this ulong input, int index)
		{
			BitExtensions.ValidateIndex(index, sizeof(ulong));

			// Returns the bit in place, for example 0x8000000000000000 for index 63.
			return (ulong)(input & (1ul << index));
		}

		/// <summary>
		/// Returns the bits of the given mask.
		/// </summary>
		/// <param name="input">The value from which to extract the bits.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>The requested bits.</returns>
		[CLSCompliant(false)]
		public static ulong GetBits(this ulong input, ulong mask)
		{
			return (ulong)(input & mask);
		}

		/// <summary>
		/// Returns whether a bit at a given index is set.
		/// </summary>
		/// <param name="input">The value to check.</param>
		/// <param name="index">Index of the bit to test.</param>
		/// <returns>Whether bit is set.</returns>
		[CLSCompliant(false)]
		public static bool IsBitSet(this ulong input, int index)
		{
			return (input.GetBit(index) != 0);
		}

		/// <summary>
		/// Sets a bit at the given index.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <returns>The resulting ulong.</returns>
		[CLSCompliant(false)]
		private static ulong SetBit(ulong input, int index)
		{
			BitExtensions.ValidateIndex(index, sizeof(ulong));

			// Long shift counts are masked to 6 bits, so the range check above is what rejects 64
			// and above.
			return (ulong)(input | (1ul << index));
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="input">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		/// <returns>The resulting ulong.</returns>
		[CLSCompliant(false)]
		public static ulong SetBit(ulong input, int index, bool value)
		{
			if (value) { return BitExtensions.SetBit(input, index); }
			return BitExtensions.ClearBit(input, index);
		}

		/// <summary>
		/// Sets a bit at the given index to a value.
		/// </summary>
		/// <param name="self">The value in which to set the bit.</param>
		/// <param name="index">Index of the bit to set.</param>
		/// <param name="value">The value to set the bit to.</param>
		[CLSCompliant(false)]
		public static void SetBit(this ref ulong self, int index, bool value)
		{
			self = BitExtensions.SetBit(self, index, value);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="input">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		/// <returns>The resulting ulong.</returns>
		[CLSCompliant(false)]
		public static ulong SetBits(ulong input, ulong mask, ulong value)
		{
			// Bits of value outside the mask never reach the result.
			return BitExtensions.ClearBits(input, mask) | value.GetBits(mask);
		}

		/// <summary>
		/// Sets bits using a given mask and value.
		/// </summary>
		/// <param name="self">The input value.</param>
		/// <param name="mask">The mask to use.</param>
		/// <param name="value">Value to use.</param>
		[CLSCompliant(false)]
		public static void SetBits(this ref ulong self, ulong mask, ulong value)
		{
			self = BitExtensions.SetBits(self, mask, value);
		}

		#endregion

		#region Methods - Helper

		/// <summary>
		/// size is in bytes, as given by sizeof, and the valid indexes are 0..size*8-1. Example:
		/// for 4 bytes the valid range is 0..31.
		/// </summary>
		private static void ValidateIndex(int index, int size)
		{
			var maxIndex = size * 8;

			if (index < 0 || index >= maxIndex) { throw new ArgumentOutOfRangeException("index", String.Format("Index must be between 0 and {0}!", maxIndex - 1)); }
		}

		#endregion
	}
}
