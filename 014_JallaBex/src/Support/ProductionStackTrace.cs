using System;

namespace JallaBex.Support
{
	public static class ProductionStackTrace
	{
		/// <summary>
		/// The exception's type, message and stack trace, inner exceptions included.
		/// </summary>
		public static string GetExceptionReport(Exception exception)
		{
			return exception.ToString();
		}
	}
}
