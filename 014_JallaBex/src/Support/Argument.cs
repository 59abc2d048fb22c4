/*
 * Range-checks value-type arguments: the value is returned unchanged when it lies within min and
 * max, and otherwise ArgumentOutOfRangeException is thrown.
 */
namespace JallaBex.Support
{
	using System;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;

	public static class Argument
	{
		#region Methods

		[DebuggerHidden]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T VerifyRange<T>(string paramName, T value, T min, T max) where T : struct, IComparable<T>
		{
			return VerifyRange(paramName, value, min, max, "Parameter '{0}' out of range! (actual={1}, min={2}, max={3})");
		}

		[DebuggerHidden]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T VerifyRange<T>(string paramName, T value, T min, T max, string message) where T : struct, IComparable<T>
		{
			// Both bounds are inclusive, so with min 0 and max 5 the value 5 passes and 6 throws.
			// The message placeholders {0} to {3} receive paramName, value, min and max.
			if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0)
			{
				throw new ArgumentOutOfRangeException(
					paramName,
					String.Format(
						message,
						paramName,
						value,
						min,
						max
					)
				);
			}

			return value;
		}

		#endregion
	}
}
