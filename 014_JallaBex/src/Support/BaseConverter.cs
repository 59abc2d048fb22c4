/*
 * Renders a byte sequence as a lowercase base-36 string by reading it as a BigInteger and
 * repeatedly dividing by 36.
 */
namespace JallaBex.Support
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Numerics;
	using System.Text;

	public static class BaseConverter
	{
		#region Constants

		private const string BASE36_CHARS = "0123456789abcdefghijklmnopqrstuvwxyz";

		#endregion

		#region Methods

		public static string ToBase36String(IEnumerable<byte> input)
		{
			var value = new BigInteger(input.ToArray());

			var builder = new StringBuilder();

			// Empty or zero input yields an empty string. Input {0x24}, which is 36, gives "10".
			while (value != 0)
			{
				BigInteger remainder;
				value = BigInteger.DivRem(value, 36, out remainder);
				// Math.Abs maps negative remainders to a digit, and no sign is emitted.
				builder.Insert(0, BASE36_CHARS[Math.Abs((int)remainder)]);
			}

			return builder.ToString();
		}

		#endregion
	}
}
