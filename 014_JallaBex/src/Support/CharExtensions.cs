using System;

namespace JallaBex.Support
{
	/// <summary>
	/// Parses one decimal or hexadecimal digit. For example, '7' gives 7, and 'b' or 'B' gives 11.
	/// </summary>
	public static class CharExtensions
	{
		/// <summary>
		/// Returns the numeric value for the specified character
		/// </summary>
		/// <returns>The numeric value.</returns>
		/// <param name="c">The decimal or hexadecimal digit character.</param>
		public static int GetNumericValue(this char c) {
			if (c >= '0' && c <= '9')
				return c - '0';

			if (c >= 'a' && c <= 'f')
				return 10 + (c - 'a');

			if (c >= 'A' && c <= 'F')
				return 10 + (c - 'A');

			// Any other character throws, so callers must check untrusted input before calling.
			throw new ArgumentException("Character is not a valid numeric value.", "c");
		}
	}
}
