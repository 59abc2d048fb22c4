using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JallaBex.Support {
	/// <summary>
	/// Provides convenient methods for creating IEnumerable&lt;T&gt; sequences of numeric values.
	/// </summary>
	public static class Range {
		#region Byte

		/// <summary>
		/// Returns an enumerator that iterates through the full range of Byte.
		/// </summary>
		public static IEnumerable<byte> Byte() {
			// Passing true makes MaxValue part of the sequence, so this yields all 256 values from
			// 0 to 255.
			return new ByteRangeEnumerator(true).AsEnumerable();
		}

		/// <summary>
		/// Generates a sequence of Byte on the specified range.
		/// </summary>
		/// <param name="start">The value of the first Byte in the sequence.</param>
		/// <param name="count">The number of sequential Bytes to generate.</param>
		public static IEnumerable<byte> Byte(byte start, byte count) {
			// quick exit
			if (count == 0)
				yield break;

			// sanity check
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");

			// overflow guard
			if (start > byte.MaxValue - count + 1)
				throw new ArgumentException("The given start and count would exceed the maximum range of Byte.");

			// return the specified number of values (starting with zero to conserve on the variable type)
			for (byte i = 0; i < count; i++)
				yield return (byte)(start + i);
		}

		/// <summary>
		/// Walks every Byte from MinValue to MaxValue without the counter wrapping past the end.
		/// </summary>
		private class ByteRangeEnumerator : RangeEnumerator<byte> {
			public ByteRangeEnumerator(bool endInclusive = false) : base(byte.MinValue, byte.MaxValue, endInclusive) {}

			/// <summary>
			/// The first call reports the start value without moving it, so MinValue itself is
			/// produced. Later calls check for the end before incrementing, so value never goes
			/// past MaxValue. For example, once value is 255 the next call returns false instead of
			/// wrapping to 0.
			/// </summary>
			public override bool MoveNext() {
				// first-time flag
				if (beforeFirst) {
					beforeFirst = false;
					// With endInclusive the start (0) is always within range here, so the first
					// call succeeds.
					return endInclusive ? value <= end : value < end;
				}

				// stop if we've hit the maximum end value
				if (value >= end)
					return false;

				// return the next value, exit when it reaches the end
				return endInclusive ? ++value <= end : ++value < end;

			}
		}

		#endregion

		#region Int16

		/// <summary>
		/// Returns an enumerator that iterates through the full range of Int16.
		/// </summary>
		public static IEnumerable<Int16> Int16() {
			// Passing true makes the sequence run from -32768 through 32767 inclusive.
			return new Int16RangeEnumerator(true).AsEnumerable();
		}

		/// <summary>
		/// Generates a sequence of Int16 on the specified range.
		/// </summary>
		/// <param name="start">The value of the first Int16 in the sequence.</param>
		/// <param name="count">The number of sequential Int16s to generate.</param>
		public static IEnumerable<Int16> Int16(Int16 start, Int16 count) {
			// quick exit
			if (count == 0)
				yield break;

			// sanity check
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");

			// overflow guard
			if (start > short.MaxValue - count + 1)
				throw new ArgumentException("The given start and count would exceed the maximum range of Int16.");

			// return the specified number of values (starting with zero to conserve on the variable type)
			for (Int16 i = 0; i < count; i++)
				yield return (Int16)(start + i);
		}

		/// <summary>
		/// Uses the same rules as ByteRangeEnumerator: the first call yields MinValue, and the end
		/// check comes before ++ so 32767 never overflows to -32768.
		/// </summary>
		private class Int16RangeEnumerator : RangeEnumerator<Int16> {
			public Int16RangeEnumerator(bool endInclusive = false) : base(short.MinValue, short.MaxValue, endInclusive) {}

			/// <summary>
			/// The comparison against end must stay ahead of the increment. Otherwise the last step
			/// would wrap back to MinValue and enumeration would never stop.
			/// </summary>
			public override bool MoveNext() {
				// first-time flag
				if (beforeFirst) {
					beforeFirst = false;
					return endInclusive ? value <= end : value < end;
				}

				// stop if we've hit the maximum end value
				if (value >= end)
					return false;

				// return the next value, exit when it reaches the end
				return endInclusive ? ++value <= end : ++value < end;

			}
		}

		#endregion

		#region UInt16

		/// <summary>
		/// Returns an enumerator that iterates through the full range of UInt16.
		/// </summary>
		public static IEnumerable<UInt16> UInt16() {
			// Passing true makes the sequence run from 0 through 65535 inclusive.
			return new UInt16RangeEnumerator(true).AsEnumerable();
		}

		/// <summary>
		/// Generates a sequence of UInt16 on the specified range.
		/// </summary>
		/// <param name="start">The value of the first UInt16 in the sequence.</param>
		/// <param name="count">The number of sequential UInt16s to generate.</param>
		public static IEnumerable<UInt16> UInt16(UInt16 start, UInt16 count) {
			// quick exit
			if (count == 0)
				yield break;

			// sanity check
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");

			// overflow guard
			if (start > ushort.MaxValue - count + 1)
				throw new ArgumentException("The given start and count would exceed the maximum range of UInt16.");

			// return the specified number of values (starting with zero to conserve on the variable type)
			for (UInt16 i = 0; i < count; i++)
				yield return (UInt16)(start + i);
		}

		/// <summary>
		/// Uses the same rules as ByteRangeEnumerator. The first call yields 0, and the enumerator
		/// stops at 65535 without incrementing past it.
		/// </summary>
		private class UInt16RangeEnumerator : RangeEnumerator<UInt16> {
			public UInt16RangeEnumerator(bool endInclusive = false) : base(ushort.MinValue, ushort.MaxValue, endInclusive) {}

			public override bool MoveNext() {
				// first-time flag
				if (beforeFirst) {
					beforeFirst = false;
					return endInclusive ? value <= end : value < end;
				}

				// stop if we've hit the maximum end value
				if (value >= end)
					return false;

				// return the next value, exit when it reaches the end
				return endInclusive ? ++value <= end : ++value < end;

			}
		}

		#endregion

		#region Int32

		/// <summary>
		/// Returns an enumerator that iterates through the full range of Int32.
		/// </summary>
		public static IEnumerable<Int32> Int32() {
			// Passing true makes the sequence run from int.MinValue through int.MaxValue
			// inclusive, which is about 4.29 billion values.
			return new Int32RangeEnumerator(true).AsEnumerable();
		}

		/// <summary>
		/// Generates a sequence of Int32 on the specified range.
		/// </summary>
		/// <param name="start">The value of the first Int32 in the sequence.</param>
		/// <param name="count">The number of sequential Int32s to generate.</param>
		public static IEnumerable<Int32> Int32(Int32 start, Int32 count) {
			// quick exit
			if (count == 0)
				yield break;

			// sanity check
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");

			// overflow guard
			if (start > int.MaxValue - count + 1)
				throw new ArgumentException("The given start and count would exceed the maximum range of Int32.");

			// return the specified number of values (starting with zero to conserve on the variable type)
			for (Int32 i = 0; i < count; i++)
				yield return (Int32)(start + i);
		}

		/// <summary>
		/// Uses the same rules as ByteRangeEnumerator: the end check comes before the increment, so
		/// int.MaxValue is the last value and it is never incremented.
		/// </summary>
		private class Int32RangeEnumerator : RangeEnumerator<Int32> {
			public Int32RangeEnumerator(bool endInclusive = false) : base(int.MinValue, int.MaxValue, endInclusive) {}

			public override bool MoveNext() {
				// first-time flag
				if (beforeFirst) {
					beforeFirst = false;
					return endInclusive ? value <= end : value < end;
				}

				// stop if we've hit the maximum end value
				if (value >= end)
					return false;

				// return the next value, exit when it reaches the end
				return endInclusive ? ++value <= end : ++value < end;

			}
		}

		#endregion

		#region UInt32

		/// <summary>
		/// Returns an enumerator that iterates through the full range of UInt32.
		/// </summary>
		public static IEnumerable<UInt32> UInt32() {
			// Passing true makes the sequence run from 0 through uint.MaxValue inclusive.
			return new UInt32RangeEnumerator(true).AsEnumerable();
		}

		/// <summary>
		/// Generates a sequence of UInt32 on the specified range.
		/// </summary>
		/// <param name="start">The value of the first UInt32 in the sequence.</param>
		/// <param name="count">The number of sequential UInt32s to generate.</param>
		public static IEnumerable<UInt32> UInt32(UInt32 start, UInt32 count) {
			// quick exit
			if (count == 0)
				yield break;

			// sanity check
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");

			// overflow guard
			if (start > uint.MaxValue - count + 1)
				throw new ArgumentException("The given start and count would exceed the maximum range of UInt32.");

			// return the specified number of values (starting with zero to conserve on the variable type)
			for (UInt32 i = 0; i < count; i++)
				yield return (UInt32)(start + i);
		}

		/// <summary>
		/// Uses the same rules as ByteRangeEnumerator: the end check comes before the increment, so
		/// the sequence stops at uint.MaxValue without wrapping to 0.
		/// </summary>
		private class UInt32RangeEnumerator : RangeEnumerator<UInt32> {
			public UInt32RangeEnumerator(bool endInclusive = false) : base(uint.MinValue, uint.MaxValue, endInclusive) {}

			public override bool MoveNext() {
				// first-time flag
				if (beforeFirst) {
					beforeFirst = false;
					return endInclusive ? value <= end : value < end;
				}

				// stop if we've hit the maximum end value
				if (value >= end)
					return false;

				// return the next value, exit when it reaches the end
				return endInclusive ? ++value <= end : ++value < end;

			}
		}

		#endregion

		#region Int64

		/// <summary>
		/// Returns an enumerator that iterates through the full range of Int64.
		/// </summary>
		public static IEnumerable<Int64> Int64() {
			// Passing true makes the sequence run from long.MinValue through long.MaxValue
			// inclusive.
			return new Int64RangeEnumerator(true).AsEnumerable();
		}

		/// <summary>
		/// Generates a sequence of Int64 on the specified range.
		/// </summary>
		/// <param name="start">The value of the first Int64 in the sequence.</param>
		/// <param name="count">The number of sequential Int64s to generate.</param>
		public static IEnumerable<Int64> Int64(Int64 start, Int64 count) {
			// quick exit
			if (count == 0)
				yield break;

			// sanity check
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");

			// overflow guard
			if (start > long.MaxValue - count + 1)
				throw new ArgumentException("The given start and count would exceed the maximum range of Int64.");

			// return the specified number of values (starting with zero to conserve on the variable type)
			for (Int64 i = 0; i < count; i++)
				yield return (Int64)(start + i);
		}

		/// <summary>
		/// Uses the same rules as ByteRangeEnumerator: the end check comes before the increment, so
		/// the sequence stops at long.MaxValue without wrapping.
		/// </summary>
		private class Int64RangeEnumerator : RangeEnumerator<Int64> {
			public Int64RangeEnumerator(bool endInclusive = false) : base(long.MinValue, long.MaxValue, endInclusive) {}

			public override bool MoveNext() {
				// first-time flag
				if (beforeFirst) {
					beforeFirst = false;
					return endInclusive ? value <= end : value < end;
				}

				// stop if we've hit the maximum end value
				if (value >= end)
					return false;

				// return the next value, exit when it reaches the end
				return endInclusive ? ++value <= end : ++value < end;

			}
		}

		#endregion

		#region UInt64

		/// <summary>
		/// Returns an enumerator that iterates through the full range of UInt64.
		/// </summary>
		public static IEnumerable<UInt64> UInt64() {
			// Passing true makes the sequence run from 0 through ulong.MaxValue inclusive.
			return new UInt64RangeEnumerator(true).AsEnumerable();
		}

		/// <summary>
		/// Generates a sequence of UInt64 on the specified range.
		/// </summary>
		/// <param name="start">The value of the first UInt64 in the sequence.</param>
		/// <param name="count">The number of sequential UInt64s to generate.</param>
		public static IEnumerable<UInt64> UInt64(UInt64 start, UInt64 count) {
			// quick exit
			if (count == 0)
				yield break;

			// sanity check
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");

			// overflow guard
			if (start > ulong.MaxValue - count + 1)
				throw new ArgumentException("The given start and count would exceed the maximum range of UInt64.");

			// return the specified number of values (starting with zero to conserve on the variable type)
			for (UInt64 i = 0; i < count; i++)
				yield return (UInt64)(start + i);
		}

		/// <summary>
		/// Uses the same rules as ByteRangeEnumerator: the end check comes before the increment, so
		/// the sequence stops at ulong.MaxValue without wrapping to 0.
		/// </summary>
		private class UInt64RangeEnumerator : RangeEnumerator<UInt64> {
			public UInt64RangeEnumerator(bool endInclusive = false) : base(ulong.MinValue, ulong.MaxValue, endInclusive) {}

			public override bool MoveNext() {
				// first-time flag
				if (beforeFirst) {
					beforeFirst = false;
					return endInclusive ? value <= end : value < end;
				}

				// stop if we've hit the maximum end value
				if (value >= end)
					return false;

				// return the next value, exit when it reaches the end
				return endInclusive ? ++value <= end : ++value < end;

			}
		}

		#endregion

		#region Enumerators

		/* IEnumerator not IEnumerable, because IEnumerable creates a new IEnumerator for each foreach loop -
		 * this is inefficient, since we can reset/reuse a single IEnumerator instead */
		private abstract class RangeEnumerator<T> : IEnumerator<T> where T : struct {
			/// <summary>
			/// Indicates if end value is included in the sequence.
			/// </summary>
			protected readonly bool endInclusive;

			/// <summary>
			/// The value of the first element in the sequence.
			/// </summary>
			protected readonly T start;

			/// <summary>
			/// The value of the last element in the sequence.
			/// </summary>
			protected readonly T end;

			/// <summary>
			/// Flag to indicate that enumerating has not yet begun.
			/// </summary>
			protected bool beforeFirst;

			/// <summary>
			/// The current value.
			/// </summary>
			protected T value;

			/// <summary>
			/// The fields must be set before Reset runs, because Reset copies start into value.
			/// </summary>
			public RangeEnumerator(T start, T end, bool endInclusive = false) {
				// initialize
				this.endInclusive = endInclusive;
				this.start = start;
				this.end = end;
				// Leaves the enumerator positioned before the first element, which is the state
				// MoveNext expects.
				Reset();
			}

			/// <summary>
			/// Releases the resources used by this <see cref="IEnumerator"/> interface.
			/// </summary>
			public void Dispose() {
				/* anything to do? reference to the enumerated series is just that, a reference, don't want to clean that up,
				 * dispose of it, or invalidate it */
			}

			/// <summary>
			/// Gets the current element in the collection.
			/// </summary>
			object System.Collections.IEnumerator.Current {
				// Goes through the typed getter, so the before-first check also applies to
				// non-generic callers. The value is boxed here.
				get { return Current; }
			}

			/// <summary>
			/// Advances the enumerator to the next element of the collection.
			/// </summary>
			/// <returns>
			/// true if the enumerator was successfully advanced to the next element; false if the enumerator has passed the end of the collection.
			/// </returns>
			public abstract bool MoveNext();

			/// <summary>
			/// Gets the current element in the collection.
			/// </summary>
			public T Current {
				get {
					// Reading Current before the first MoveNext, or right after Reset, throws
					// instead of returning the start value.
					if (beforeFirst)
						throw new InvalidOperationException("Enumeration has not started. Call MoveNext.");
					return value;
				}
			}

			/// <summary>
			/// Returns an enumerator that iterates through a collection.
			/// </summary>
			/// <returns>This <see cref="IEnumerator"/> instance.</returns>
			public IEnumerator GetEnumerator() {
				// Returns the same instance, so all loops over it share one position and each new
				// pass needs Reset first.
				return this;
			}

			/// <summary>
			/// Resets the enumerator back to its initial state.
			/// </summary>
			public void Reset() {
				// Restores the state the constructor leaves: the next MoveNext yields start again.
				beforeFirst = true;
				value = start;
			}
		}

		#endregion
	}
}
