using System;
using System.Xml;

namespace JallaBex.Support
{
	/// <summary>
	/// Provides extension methods for the <see cref="DateTime"/> type.
	/// </summary>
	public static class DateTimeExtensions
	{
		/// <summary>
		/// Gets a <see cref="DateTime"/> instance with an end time of day.
		/// </summary>
		/// <example>
		/// DateTime.Now.EndOfDay();
		/// </example>
		public static DateTime EndOfDay (this DateTime source)
		{
			// Returns the last tick of the day, 23:59:59.9999999. Adding 1 day then subtracting 1
			// tick avoids rounding at the millisecond level. The Kind of the input is kept.
			return source.Date.AddDays (1).AddTicks (-1);
		}

		/// <summary>
		/// Gets a <see cref="DateTime"/> instance with the start time of day.
		/// </summary>
		/// <example>
		/// DateTime.Now.StartOfDay();
		/// </example>
		public static DateTime StartOfDay (this DateTime source)
		{
			// Midnight at the start of the same day, with Kind unchanged.
			return source.Date;
		}

		/// <summary>
		/// Returns the number of milliseconds elapsed since 1970-01-01 for the specified <see cref="DateTime"/> instance.
		/// </summary>
		/// <example>
		/// DateTime.Now.ToEpochMilliseconds();
		/// </example>
		public static double ToEpochMilliseconds (this DateTime source)
		{
			// The epoch has Kind Unspecified, and DateTime subtraction ignores Kind. A local time
			// therefore counts from local midnight, not UTC. For example, 1970-01-02 00:00 gives
			// 86400000 whatever its Kind.
			return source.Subtract (new DateTime (1970, 1, 1)).TotalMilliseconds;
		}

		/// <summary>
		/// Converts the specified <see cref="TimeSpan"/> instance to the ISO-8601 duration format as a string.
		/// </summary>
		/// <example>
		/// TimeSpan.FromHours(1).ToIso8601();
		/// </example>
		public static string ToIso8601 (this TimeSpan source)
		{
			// Produces an XML-schema duration, such as "PT1H" for one hour.
			return XmlConvert.ToString (source);
		}

		/// <summary>
		/// Converts the specified <see cref="DateTime"/> instance to the ISO-8601 date format as a string.
		/// </summary>
		/// <example>
		/// DateTime.Now.ToIso8601();
		/// </example>
		public static string ToIso8601 (this DateTime source)
		{
			// The "s" format gives yyyy-MM-ddTHH:mm:ss with no fractional seconds and no offset or
			// Z.
			return source.ToString ("s");
		}
	}
}
