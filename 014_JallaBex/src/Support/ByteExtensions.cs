/*
 * Extension helpers for raw byte buffers: they build new arrays by appending, prepending or
 * padding, test prefixes and suffixes, search a buffer as decoded text, split on a separator,
 * format bytes as hex and reinterpret bytes as structures. Append, Prepend, GetRange and
 * ReverseFields return a newly allocated array. PadLeft and PadRight return the source instance
 * itself when no padding is needed. The text searches decode the whole buffer on every call, so
 * their indexes are character positions in the decoded string, not byte offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace JallaBex.Support
{
	public static class ByteExtensions
	{
		public static byte[] Append (this byte input, params byte[] values)
		{
			return Append (new[] { input }, values);
		}

		/// <summary>
		/// The source is copied first and the values after it, so {1,2}.Append(3) gives {1,2,3}.
		/// </summary>
		public static byte[] Append (this byte[] source, params byte[] values)
		{
			var target = new byte[source.Length + values.Length];

			Array.Copy (source, 0, target, 0, source.Length);
			Array.Copy (values, 0, target, source.Length, values.Length);

			return target;
		}

		public static byte[] Prepend (this byte input, params byte[] values)
		{
			return Prepend (new[] { input }, values);
		}

		public static byte[] Prepend (this byte[] source, params byte[] values)
		{
			var target = new byte[source.Length + values.Length];

			// The source is shifted right by values.Length and the values fill the front, so
			// {1,2}.Prepend(9) gives {9,1,2}.
			Array.Copy (source, 0, target, values.Length, source.Length);
			Array.Copy (values, 0, target, 0, values.Length);

			return target;
		}

		public static byte[] PadLeft (this byte[] source, int totalWidth)
		{
			return PadLeft (source, totalWidth, 0);
		}

		public static byte[] PadLeft (this byte[] source, int totalWidth, byte paddingValue)
		{
			// When the array is already wide enough, the same instance is returned rather than a
			// copy, so writing to the result also changes the source.
			if (totalWidth <= source.Length)
				return source;

			// This is the number of padding bytes. For example, {5} padded to width 3 gives length
			// 2 and the result {0,0,5}.
			var length = totalWidth - source.Length;
			var target = new byte[totalWidth];

			for (var index = 0; index < length; index++)
				target [index] = paddingValue;

			Array.Copy (source, 0, target, length, source.Length);

			return target;
		}

		public static byte[] PadRight (this byte[] source, int totalWidth)
		{
			return PadRight (source, totalWidth, 0);
		}

		public static byte[] PadRight (this byte[] source, int totalWidth, byte paddingValue)
		{
			if (totalWidth <= source.Length)
				return source;

			var target = new byte[totalWidth];

			Array.Copy (source, target, source.Length);

			for (var index = source.Length; index < totalWidth; index++)
				target [index] = paddingValue;

			return target;
		}

		public static bool EndsWith (this IList<byte> source, params byte[] bytes)
		{
			if (bytes.Length > source.Count)
				return false;

			// Only the last bytes.Length elements are compared. An empty bytes argument matches
			// any source.
			var startIndex = source.Count - bytes.Length;

			for (var index = startIndex; index < source.Count; index++) {
				if (source [index] != bytes [index - startIndex])
					return false;
			}

			return true;
		}

		public static byte[] GetRange (this byte[] source, int index, int count)
		{
			var buffer = new byte[count];

			Array.Copy (source, index, buffer, 0, count);

			return buffer;
		}

		public static int IndexOf (this IEnumerable<byte> source, string value, Encoding encoding)
		{
			// The result is an index into the decoded text. With a multibyte encoding it can
			// differ from the byte position.
			return encoding.GetString (source.ToArray ()).IndexOf (value);
		}

		public static int IndexOf (this IEnumerable<byte> source, string value, Encoding encoding, out string output, bool outputIncludeValue = false)
		{
			return IndexOf (source, value, encoding, out output, 0, outputIncludeValue);
		}

		public static int IndexOf (this IEnumerable<byte> source, string value, Encoding encoding, out string output, int outputStartIndex, bool outputIncludeValue = false)
		{
			var s = encoding.GetString (source.ToArray ());
			var i = s.IndexOf (value);
			// The output runs from outputStartIndex up to the match, plus the match itself when
			// requested. For "HEAD\r\nBODY", "\r\n" and start 0, i is 4 and the output is "HEAD",
			// or "HEAD\r\n" with the value included.
			var l = i - outputStartIndex;

			if (outputIncludeValue)
				l += value.Length;

			// The output is null when there is no match or the computed length is negative. The
			// index is returned either way.
			output = (i == -1 || l < 0) ? null : s.Substring (outputStartIndex, l);

			return i;
		}

		public static int IndexOf (this IEnumerable<byte> source, Regex regex, Encoding encoding, out string value, out string output, bool outputIncludeValue = false)
		{
			return IndexOf (source, regex, encoding, out value, out output, 0, outputIncludeValue);
		}

		public static int IndexOf (this IEnumerable<byte> source, Regex regex, Encoding encoding, out string value, out string output, int outputStartIndex, bool outputIncludeValue = false)
		{
			var s = encoding.GetString (source.ToArray ());
			var m = regex.Match (s);

			if (m.Success) {
				var i = m.Index;
				var l = i - outputStartIndex;

				// The sign is checked before the match length is added. A match that starts before
				// outputStartIndex therefore gives a null output, while the index and matched
				// value are still returned.
				if (l >= 0) {
					if (outputIncludeValue)
						l += m.Length;

					output = s.Substring (outputStartIndex, l);
				}
				else {
					output = null;
				}

				value = m.Value;

				return i;
			}

			output = null;
			value = null;

			return -1;
		}

		/// <summary>
		/// Reverses all fields in the specified byte array that match those of the specified structure.
		/// </summary>
		/// <remarks>
		/// Reverses all fields in the specified byte array that match those of the specified structure.
		/// If the structure contains overlapping fields, or a field that is not primitive or is a bool or char, an exception will be thrown.
		/// </remarks>
		public static byte[] ReverseFields<T> (this byte[] source) where T : struct
		{
			if (source == null)
				throw new ArgumentNullException ("source");
			if (source.Length < Marshal.SizeOf (typeof (T)))
				throw new ArgumentOutOfRangeException ("source", "'source' is too small to contain a '" + typeof (T).Name + "' structure.");

			var fields = typeof (T).GetFields (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

			// Only primitive fields other than bool and char are accepted, so each field is a
			// plain numeric block of Marshal.SizeOf bytes whose order can be reversed.
			if (fields.Any (@field => !@field.FieldType.IsPrimitive || @field.FieldType == typeof (bool) || @field.FieldType == typeof (char))) {
				throw new ArgumentException ("'" + typeof (T).Name + "' structure contains unsupported fields.");
			}

			// Offsets come from the marshaled layout and are sorted so that each field only needs
			// to be checked against its predecessor.
			var values = fields.Select (@field => new {
				Offset = (int)Marshal.OffsetOf (typeof (T), @field.Name),
				Size = Marshal.SizeOf (@field.FieldType)
			}).OrderBy (@field => @field.Offset).ToList ();

			for (var i = 1; i < values.Count; i++) {
				var p = values [i - 1];
				var previous = p.Offset + p.Size;

				// For example, an int at offset 0 (size 4) followed by a short at offset 2 fails,
				// because 2 is less than 4.
				if (values [i].Offset < previous)
					throw new ArgumentException ("'" + typeof (T).Name + "' structure contains overlapping fields.");
			}

			var output = new byte[source.Length];

			// The work is done on a copy, so the source stays unchanged. Bytes that belong to no
			// field, such as padding or data past the structure, are copied as they are. For a
			// structure with an int A and then a short B, 01 02 03 04 05 06 becomes 04 03 02 01 06
			// 05.
			Array.Copy (source, output, output.Length);

			foreach (var value in values) {
				Array.Reverse (output, value.Offset, value.Size);
			}

			return output;
		}

		public static bool StartsWith (this IList<byte> source, params byte[] bytes)
		{
			if (bytes.Length > source.Count)
				return false;

			for (var index = 0; index < bytes.Length; index++) {
				if (source [index] != bytes [index])
					return false;
			}

			return true;
		}
		
		/// <summary>
		/// Splits the specified source by the specified byte separator.
		/// </summary>
		public static IEnumerable<byte[]> Split(this byte[] source, byte separator) {
			// The split is lazy. Adjacent separators yield empty arrays, and a trailing separator
			// adds no final piece, so {1,0,0,2,0} split on 0 gives {1}, {} and {2}.
			var index = 0;

			for (var currentIndex = 0; currentIndex < source.Length; currentIndex++) {
				if (source [currentIndex] != separator)
					continue;

				yield return source.GetRange (index, currentIndex - index);

				index = currentIndex + 1;
			}
			
			if (index < source.Length)
				yield return source.GetRange (index, source.Length - index);
		}
		
		/// <summary>
		/// Splits the specified source by the specified character separator.
		/// </summary>
        public static IEnumerable<string> Split(this byte[] source, char separator, Encoding encoding)
        {
			var index = 0;

			for (var currentIndex = 0; currentIndex < source.Length; currentIndex++) {
				// The separator char is compared with raw bytes before any decoding. Unlike the
				// byte overload, empty pieces are skipped.
				if (source [currentIndex] != separator)
					continue;

				var value = encoding.GetString (source, index, currentIndex - index);

				if (value.Length > 0)
					yield return value;

				index = currentIndex + 1;
			}

			if (index < source.Length) {
				var value = encoding.GetString (source, index, source.Length - index);

				if (value.Length > 0)
					yield return value;
			}
		}

		public static string ToHexString (this byte source)
		{
			return source.ToString ("X2");
		}

		public static string ToHexString (this byte source, string prefix)
		{
			var result = ToHexString (source);

			if (string.IsNullOrEmpty (prefix))
				return result;

			return prefix + result;
		}

		public static string ToHexString (this byte[] source)
		{
			return ToHexString (source, string.Empty, string.Empty);
		}

		public static string ToHexString (this byte[] source, string prefix)
		{
			return ToHexString (source, prefix, string.Empty);
		}

		public static string ToHexString (this IEnumerable<byte> source, string prefix)
		{
			return ToHexString (source.ToArray (), prefix);
		}

		public static string ToHexString (this byte[] source, string prefix, string separator)
		{
			// Null or empty input gives null, not an empty string.
			if (source == null || source.Length == 0)
				return null;

			// BitConverter produces text such as "AB-01". Adding the prefix to the separator puts
			// the prefix before every byte, so "0x" with ", " gives "0xAB, 0x01". With an empty
			// separator the prefix appears only once, giving "0xAB01".
			if (!string.IsNullOrEmpty (prefix) && !string.IsNullOrEmpty (separator))
				separator += prefix;

			var result = BitConverter.ToString (source).Replace ("-", separator);

			if (string.IsNullOrEmpty (prefix))
				return result;

			return prefix + result;
		}

		public static string ToHexString (this IEnumerable<byte> source, string prefix, string separator)
		{
			return ToHexString (source.ToArray (), prefix, separator);
		}

		public static T ToStruct<T> (this byte[] source) where T : struct
		{
			// The array is pinned so the collector cannot move it while PtrToStructure reads from
			// its address. The handle is released in the finally block even if marshaling throws.
			var handle = GCHandle.Alloc (source, GCHandleType.Pinned);

			try {
				return (T)Marshal.PtrToStructure (handle.AddrOfPinnedObject (), typeof (T));
			}
			finally {
				handle.Free ();
			}
		}

		public static IList<byte> TrimLeadingZeros (this IList<byte> source)
		{
			return source.TrimStart<byte> (0);
		}
	}
}
