using System;

namespace JallaBex.Support
{
    /// <summary>
    /// String searches in the forms the device classes call them; .NET Framework 4.8 has neither.
    /// </summary>
    public static class TextSearchExtensions
    {
        public static bool Contains(this string value, string text, StringComparison comparisonType)
        {
            return value.IndexOf(text, comparisonType) >= 0;
        }

        /// <summary>
        /// Removes the prefix once when the text starts with it: "#GET;FW=1" gives "FW=1".
        /// </summary>
        public static string TrimStart(this string value, string prefix)
        {
            return value.StartsWith(prefix, StringComparison.Ordinal) ? value.Substring(prefix.Length) : value;
        }

        /// <summary>
        /// A null value matches anything; otherwise the two must be equal.
        /// </summary>
        public static bool IsNullOrEquals(this string value, string other, StringComparison comparisonType)
        {
            return value == null || string.Equals(value, other, comparisonType);
        }
    }
}
