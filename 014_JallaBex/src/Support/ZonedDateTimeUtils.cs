using System;
using NodaTime;
using NodaTime.Text;

namespace JallaBex.Support
{
	/// <summary>
	/// Reads and writes the back end's zoned date times, e.g. "2020-01-31T10:15:30.5+01:00[Europe/Vienna]".
	/// The zone in brackets is optional when read; the offset decides the instant.
	/// </summary>
	public static class ZonedDateTimeUtils
	{
		private static readonly ZonedDateTimePattern Pattern = ZonedDateTimePattern.CreateWithInvariantCulture("uuuu'-'MM'-'dd'T'HH':'mm':'ss;FFFFFFFFFo<G>'['z']'", DateTimeZoneProviders.Tzdb);

		/// <summary>
		/// Returns the local time of the parsed instant.
		/// </summary>
		public static DateTime Parse(string value)
		{
			var bracket = value.IndexOf('[');
			var offsetDateTime = OffsetDateTimePattern.ExtendedIso.Parse(bracket < 0 ? value : value.Substring(0, bracket)).Value;

			return offsetDateTime.ToInstant().ToDateTimeUtc().ToLocalTime();
		}

		public static string Format(DateTime value)
		{
			return Format(value, DateTimeZoneProviders.Tzdb.GetSystemDefault());
		}

		public static string Format(DateTime value, DateTimeZone zone)
		{
			return Pattern.Format(Instant.FromDateTimeUtc(value.ToUniversalTime()).InZone(zone));
		}
	}
}
