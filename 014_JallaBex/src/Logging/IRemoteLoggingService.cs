/*
 * Offers four levels: Debug, Warn, Error and Fatal. Each level has three overloads: a plain
 * message, a message with an exception, and a composite format string with its arguments.
 */
using System;

namespace JallaBex.Logging
{
	/// <summary>
	/// Sends log events to a remote server.
	/// </summary>
	public interface IRemoteLoggingService
	{
		void Debug(String message);
		void Debug(String message, Exception exception);
		void DebugFormat(String format, params Object[] args);

		void Warn(String message);
		void Warn(String message, Exception exception);
		void WarnFormat(String format, params Object[] args);

		void Error(String message);
		void Error(String message, Exception exception);
		void ErrorFormat(String format, params Object[] args);

		void Fatal(String message);
		void Fatal(String message, Exception exception);
		void FatalFormat(String format, params Object[] args);
	}
}
