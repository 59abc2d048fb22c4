using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JallaBex.Support {
	public static class RegexExtensions {
		/// <summary>
		/// The whole byte sequence is materialized and decoded before matching, so match indexes
		/// refer to characters and not bytes.
		/// </summary>
		public static Match Match(this Regex regex, IEnumerable<byte> source, Encoding encoding) {
			return regex.Match(encoding.GetString(source.ToArray()));
		}

		/// <summary>
		/// Returns the group value (and throws when not exists).
		/// </summary>
		public static string Value(this Group group) {
			// A group that did not take part in the match throws instead of returning an empty
			// string.
			if (!group.Success)
				throw new InvalidOperationException("Group must have a value");

			return group.Value;
		}

		/// <summary>
		/// Returns the group value or default (when not exists).
		/// </summary>
		public static string ValueOrDefault(this Group group) {
			// A group that did not take part returns null, so callers can tell it apart from a
			// group that matched an empty string.
			if (!group.Success)
				return default(string);

			return group.Value;
		}
	}
}
