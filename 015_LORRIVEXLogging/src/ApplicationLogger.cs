using System;
using System.Text;

namespace LORRIVEX.Logging
{
    /// <summary>
    /// Static front end that forwards every call to a single ILogging chosen at startup. Calls made
    /// before InitializeLogging succeeds, or after TerminateLogging, are dropped without any error.
    /// </summary>
    public static class ApplicationLogger
    {
        /// <summary>
        /// Guards initialization and termination against each other. The Log methods do not take
        /// this lock.
        /// </summary>
        private static Object _threadSemaphore = new Object();
        /// <summary>
        /// Becomes true only after the implementation's InitializeLogging returns. If that call
        /// throws, the flag stays false and all Log calls are skipped.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Stays null until the first InitializeLogging call. It is not cleared by
        /// TerminateLogging, so it still refers to the terminated and disposed instance afterwards.
        /// </summary>
        private static ILogging _logging;

        /// <summary>
        /// Gets the instance logging.
        /// </summary>
        public static ILogging Logging => _logging;

        /// <summary>
        /// Initialize logging.
        /// </summary>
        public static void InitializeLogging(ILogging logging, bool asBackgroundThread = true)
        {
            // This check sits outside the try block, so this is the only failure the caller of
            // InitializeLogging ever sees.
            if (logging == null)
            {
                throw new ArgumentNullException(nameof(logging));
            }
            // Any exception thrown by the implementation's initialization is swallowed here. The
            // caller cannot tell that call apart from a successful one.
            try
            {
                lock (_threadSemaphore)
                {
                    // Only the first successful call takes effect. Later calls that pass a
                    // different logger are ignored without error, until TerminateLogging clears
                    // the flag.
                    if (!_isInitialized)
                    {
                        // The field is assigned before initialization runs. If InitializeLogging
                        // throws, Logging still exposes this instance while the flag stays false.
                        _logging = logging;
                        // The background-thread choice is passed through unchanged, and its
                        // meaning is left to the implementation.
                        _logging.InitializeLogging(asBackgroundThread);
                        // This is set last so that Log calls start forwarding only after the
                        // implementation has finished initializing.
                        _isInitialized = true;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Terminate logging.
        /// </summary>
        public static void TerminateLogging()
        {
            // Exceptions thrown by the implementation's termination or by Dispose are swallowed.
            try
            {
                lock (_threadSemaphore)
                {
                    // The flag is cleared before shutdown begins, so Log calls checked after this
                    // point skip the logger while it is being terminated.
                    _isInitialized = false;

                    // The field is null only if InitializeLogging was never called with a logger.
                    // In that case this method just clears the flag.
                    if (_logging != null)
                    {
                        // Terminate runs before Dispose. The facade disposes the instance it was
                        // given, so callers must not keep using that instance themselves. Calling
                        // TerminateLogging twice runs both steps again on the same instance.
                        _logging.TerminateLogging();
                        _logging.Dispose();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the critical message in the log file.
        /// </summary>
        /// <param name="message">The critical message to log.</param>
        public static void LogCritical(String message)
        {
            // Unlike initialization and termination, exceptions thrown by the implementation's Log
            // methods are not caught here. They propagate to the caller.
            if (_isInitialized)
            {
                _logging.LogCritical(message);
            }
        }

        /// <summary>
        /// Writes the critical message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The critical message to log.</param>
        public static void LogCritical(String logger, String message)
        {
            if (_isInitialized)
            {
                _logging.LogCritical(logger, message);
            }
        }

        /// <summary>
        /// Writes the critical message in the log file.
        /// </summary>
        /// <param name="message">The critical message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogCritical(String message, Exception exception)
        {
            // Calling LogCritical(text, null) does not compile, because null matches both the
            // (String, String) and the (String, Exception) overloads. Cast the null to pick one.
            // The same applies to every level below.
            if (_isInitialized)
            {
                _logging.LogCritical(message, exception);
            }
        }

        /// <summary>
        /// Writes the critical message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The critical message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogCritical(String logger, String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogCritical(logger, message, exception);
            }
        }

        /// <summary>
        /// Writes the error message in the log file.
        /// </summary>
        /// <param name="message">The error message to log.</param>
        public static void LogError(String message)
        {
            if (_isInitialized)
            {
                _logging.LogError(message);
            }
        }

        /// <summary>
        /// Writes the error message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The error message to log.</param>
        public static void LogError(String logger, String message)
        {
            if (_isInitialized)
            {
                _logging.LogError(logger, message);
            }
        }

        /// <summary>
        /// Writes the error message in the log file.
        /// </summary>
        /// <param name="message">The error message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogError(String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogError(message, exception);
            }
        }

        /// <summary>
        /// Writes the error message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The error message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogError(String logger, String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogError(logger, message, exception);
            }
        }

        /// <summary>
        /// Writes the warning message in the log file.
        /// </summary>
        /// <param name="message">The warning message to log.</param>
        public static void LogWarning(String message)
        {
            if (_isInitialized)
            {
                _logging.LogWarning(message);
            }
        }

        /// <summary>
        /// Writes the warning message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The warning message to log.</param>
        public static void LogWarning(String logger, String message)
        {
            if (_isInitialized)
            {
                _logging.LogWarning(logger, message);
            }
        }

        /// <summary>
        /// Writes the warning message in the log file.
        /// </summary>
        /// <param name="message">The warning message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogWarning(String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogWarning(message, exception);
            }
        }

        /// <summary>
        /// Writes the warning message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The warning message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogWarning(String logger, String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogWarning(logger, message, exception);
            }
        }

        /// <summary>
        /// Writes the debug message in the log file.
        /// </summary>
        /// <param name="message">The debug message to log.</param>
        public static void LogDebug(String message)
        {
            if (_isInitialized)
            {
                _logging.LogDebug(message);
            }
        }

        /// <summary>
        /// Writes the debug message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The debug message to log.</param>
        public static void LogDebug(String logger, String message)
        {
            if (_isInitialized)
            {
                _logging.LogDebug(logger, message);
            }
        }

        /// <summary>
        /// Writes the debug message in the log file.
        /// </summary>
        /// <param name="message">The debug message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogDebug(String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogDebug(message, exception);
            }
        }

        /// <summary>
        /// Writes the debug message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The debug message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogDebug(String logger, String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogDebug(logger, message, exception);
            }
        }

        /// <summary>
        /// Writes the information message in the log file.
        /// </summary>
        /// <param name="message">The information message to log.</param>
        public static void LogInformation(String message)
        {
            if (_isInitialized)
            {
                _logging.LogInformation(message);
            }
        }

        /// <summary>
        /// Writes the information message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The information message to log.</param>
        public static void LogInformation(String logger, String message)
        {
            if (_isInitialized)
            {
                _logging.LogInformation(logger, message);
            }
        }

        /// <summary>
        /// Writes the information message in the log file.
        /// </summary>
        /// <param name="message">The information message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogInformation(String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogInformation(message, exception);
            }
        }

        /// <summary>
        /// Writes the information message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The information message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogInformation(String logger, String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogInformation(logger, message, exception);
            }
        }

        /// <summary>
        /// Writes the journal message in the log file.
        /// </summary>
        /// <param name="message">The information message to log.</param>
        public static void LogJournal(String message)
        {
            if (_isInitialized)
            {
                _logging.LogJournal(message);
            }
        }

        /// <summary>
        /// Writes the journal message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The information message to log.</param>
        public static void LogJournal(String logger, String message)
        {
            if (_isInitialized)
            {
                _logging.LogJournal(logger, message);
            }
        }

        /// <summary>
        /// Writes the journal message in the log file.
        /// </summary>
        /// <param name="message">The information message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogJournal(String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogJournal(message, exception);
            }
        }

        /// <summary>
        /// Writes the journal message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The information message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void LogJournal(String logger, String message, Exception exception)
        {
            if (_isInitialized)
            {
                _logging.LogJournal(logger, message, exception);
            }
        }

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        public static void LogCommunication(Boolean incomming, Byte[] command)
        {
            // The byte array is forwarded as is, without copying or null checks. How null or empty
            // data is treated is up to the implementation.
            if (_isInitialized)
            {
                _logging.LogCommunication(incomming, command);
            }
        }

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="identifier">The communication identifier to tag this communication.</param>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        public static void LogCommunication(String identifier, Boolean incomming, Byte[] command)
        {
            if (_isInitialized)
            {
                _logging.LogCommunication(identifier, incomming, command);
            }
        }

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="identifier">The communication identifier to tag this communication.</param>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        public static void LogCommunication(String logger, String identifier, Boolean incomming, Byte[] command)
        {
            if (_isInitialized)
            {
                _logging.LogCommunication(logger, identifier, incomming, command);
            }
        }

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        /// <param name="encoding">The encoding of the data.</param>
        public static void LogCommunication(Boolean incomming, Byte[] command, Encoding encoding)
        {
            // The encoding is only handed to the implementation to use when rendering the data.
            // This facade never decodes the bytes itself.
            if (_isInitialized)
            {
                _logging.LogCommunication(incomming, command, encoding);
            }
        }

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="identifier">The communication identifier to tag this communication.</param>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        /// <param name="encoding">The encoding of the data.</param>
        public static void LogCommunication(String identifier, Boolean incomming, Byte[] command, Encoding encoding)
        {
            if (_isInitialized)
            {
                _logging.LogCommunication(identifier, incomming, command, encoding);
            }
        }

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="identifier">The communication identifier to tag this communication.</param>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        /// <param name="encoding">The encoding of the data.</param>
        public static void LogCommunication(String logger, String identifier, Boolean incomming, Byte[] command, Encoding encoding)
        {
            if (_isInitialized)
            {
                _logging.LogCommunication(logger, identifier, incomming, command, encoding);
            }
        }
    }
}
