using System;
using NodaTime;
using NodaTime.Text;

namespace JallaBex.Support
{
	/// <summary>
	/// Reads and writes dates without time as "yyyy-MM-dd".
	/// </summary>
	public static class LocalDateUtils
	{
		public static DateTime Parse(string value)
		{
			return LocalDatePattern.Iso.Parse(value).Value.ToDateTimeUnspecified();
		}

		public static string Format(DateTime value)
		{
			return LocalDatePattern.Iso.Format(LocalDate.FromDateTime(value));
		}
	}
}
