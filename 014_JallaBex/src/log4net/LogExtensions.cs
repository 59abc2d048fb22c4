namespace log4net
{
	using log4net.Core;
	using log4net.Repository;
	using log4net.Repository.Hierarchy;
	using log4net.Util;
	using System;
	using System.Globalization;
	using System.Reflection;

	/// <summary>
	/// Extra levels and helpers for log4net loggers. Every method casts ILog to ILoggerWrapper and
	/// throws InvalidCastException for implementations that are not wrappers.
	/// </summary>
	public static class LogExtensions
	{
		#region Methods - ILoggerRepository

		public static Logger GetRoot(this ILoggerRepository repository)
		{
			// The cast to Hierarchy throws for repositories of any other type.
			return ((Hierarchy)repository).Root;
		}

		#endregion

		#region Methods - LoggingEvent

		public static bool TryGetProperty(this LoggingEvent loggingEvent, string key, out object result)
		{
			// A key that is present with a null value still returns true, with a null result.
			if (loggingEvent.GetProperties().Contains(key))
			{
				result = loggingEvent.LookupProperty(key);
				return true;
			}

			result = null;
			return false;
		}

		#endregion

		#region Methods - ILog

		public static void Log(this ILog log, Level level, string message)
		{
			log.Log(level, message, null);
		}

		/// <summary>
		/// The declaring type is passed as the caller boundary. log4net then skips this class's
		/// stack frames when it records the call site, so locations point at the caller.
		/// </summary>
		public static void Log(this ILog log, Level level, string message, Exception exception)
		{
			((ILoggerWrapper)log).Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, level, message, exception);
		}

		public static void LogFormat(this ILog log, Level level, string format, params object[] args)
		{
			// The level is checked before building the message, so disabled levels cost no
			// formatting object. SystemStringFormat also delays formatting until the event is
			// rendered, and it always uses the invariant culture.
			if (((ILoggerWrapper)log).Logger.IsEnabledFor(level))
			{
				((ILoggerWrapper)log).Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, level, new SystemStringFormat(CultureInfo.InvariantCulture, format, args), null);
			}
		}

		/// <summary>
		/// Log a message at the Trace level.
		/// </summary>
		public static void Trace(this ILog log, string message)
		{
			// A null exception means the message is logged alone.
			log.Trace(message, null);
		}

		/// <summary>
		/// Log a message at the Trace level.
		/// </summary>
		public static void Trace(this ILog log, string message, Exception exception)
		{
			((ILoggerWrapper)log).Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, Level.Trace, message, exception);
		}

		/// <summary>
		/// Log a formatted message string with the Trace level.
		/// </summary>
		public static void TraceFormat(this ILog log, string format, params object[] args)
		{
			// Format arguments are formatted only when Trace is enabled.
			if (log.IsTraceEnabled())
			{
				((ILoggerWrapper)log).Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, Level.Trace, new SystemStringFormat(CultureInfo.InvariantCulture, format, args), null);
			}
		}

		/// <summary>
		/// Checks if this logger is enabled for the Trace level.
		/// </summary>
		public static bool IsTraceEnabled(this ILog log)
		{
			return ((ILoggerWrapper)log).Logger.IsEnabledFor(Level.Trace);
		}

		/// <summary>
		/// Log a message at the Verbose level.
		/// </summary>
		public static void Verbose(this ILog log, string message)
		{
			// A null exception means the message is logged alone.
			log.Verbose(message, null);
		}

		/// <summary>
		/// Log a message at the Verbose level.
		/// </summary>
		public static void Verbose(this ILog log, string message, Exception exception)
		{
			((ILoggerWrapper)log).Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, Level.Verbose, message, exception);
		}

		/// <summary>
		/// Log a formatted message string with the Verbose level.
		/// </summary>
		public static void VerboseFormat(this ILog log, string format, params object[] args)
		{
			// Format arguments are formatted only when Verbose is enabled.
			if (log.IsVerboseEnabled())
			{
				((ILoggerWrapper)log).Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, Level.Verbose, new SystemStringFormat(CultureInfo.InvariantCulture, format, args), null);
			}
		}

		/// <summary>
		/// Checks if this logger is enabled for the Verbose level.
		/// </summary>
		public static bool IsVerboseEnabled(this ILog log)
		{
			return ((ILoggerWrapper)log).Logger.IsEnabledFor(Level.Verbose);
		}

		#endregion
	}
}
