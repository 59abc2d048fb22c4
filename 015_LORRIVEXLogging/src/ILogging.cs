using System;
using System.Text;

namespace LORRIVEX.Logging
{
    public interface ILogging : IDisposable
    {
        /// <summary>
        /// Initialize logging.
        /// </summary>
        /// <param name="asBackgroundThread">Determines is the logging should be on a background thread.</param>
        void InitializeLogging(Boolean asBackgroundThread);

        /// <summary>
        /// Terminate logging.
        /// </summary>
        void TerminateLogging();

        /// <summary>
        /// Writes the critical message in the log file.
        /// </summary>
        /// <param name="message">The critical message to log.</param>
        void LogCritical(String message);

        /// <summary>
        /// Writes the critical message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The critical message to log.</param>
        void LogCritical(String logger, String message);

        /// <summary>
        /// Writes the critical message in the log file.
        /// </summary>
        /// <param name="message">The critical message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogCritical(String message, Exception exception);

        /// <summary>
        /// Writes the critical message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The critical message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogCritical(String logger, String message, Exception exception);

        /// <summary>
        /// Writes the error message in the log file.
        /// </summary>
        /// <param name="message">The error message to log.</param>
        void LogError(String message);

        /// <summary>
        /// Writes the error message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The error message to log.</param>
        void LogError(String logger, String message);

        /// <summary>
        /// Writes the error message in the log file.
        /// </summary>
        /// <param name="message">The error message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogError(String message, Exception exception);

        /// <summary>
        /// Writes the error message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The error message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogError(String logger, String message, Exception exception);

        /// <summary>
        /// Writes the warning message in the log file.
        /// </summary>
        /// <param name="message">The warning message to log.</param>
        void LogWarning(String message);

        /// <summary>
        /// Writes the warning message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The warning message to log.</param>
        void LogWarning(String logger, String message);

        /// <summary>
        /// Writes the warning message in the log file.
        /// </summary>
        /// <param name="message">The warning message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogWarning(String message, Exception exception);

        /// <summary>
        /// Writes the warning message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The warning message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogWarning(String logger, String message, Exception exception);

        /// <summary>
        /// Writes the debug message in the log file.
        /// </summary>
        /// <param name="message">The debug message to log.</param>
        void LogDebug(String message);

        /// <summary>
        /// Writes the debug message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The debug message to log.</param>
        void LogDebug(String logger, String message);

        /// <summary>
        /// Writes the debug message in the log file.
        /// </summary>
        /// <param name="message">The debug message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogDebug(String message, Exception exception);

        /// <summary>
        /// Writes the debug message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The debug message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogDebug(String logger, String message, Exception exception);

        /// <summary>
        /// Writes the information message in the log file.
        /// </summary>
        /// <param name="message">The information message to log.</param>
        void LogInformation(String message);

        /// <summary>
        /// Writes the information message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The information message to log.</param>
        void LogInformation(String logger, String message);

        /// <summary>
        /// Writes the information message in the log file.
        /// </summary>
        /// <param name="message">The information message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogInformation(String message, Exception exception);

        /// <summary>
        /// Writes the information message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The information message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogInformation(String logger, String message, Exception exception);

        /// <summary>
        /// Writes the journal message in the log file.
        /// </summary>
        /// <param name="message">The information message to log.</param>
        void LogJournal(String message);

        /// <summary>
        /// Writes the journal message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The information message to log.</param>
        void LogJournal(String logger, String message);

        /// <summary>
        /// Writes the journal message in the log file.
        /// </summary>
        /// <param name="message">The information message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogJournal(String message, Exception exception);

        /// <summary>
        /// Writes the journal message in the log file.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="message">The information message to log.</param>
        /// <param name="exception">The exception to log.</param>
        void LogJournal(String logger, String message, Exception exception);

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        void LogCommunication(Boolean incomming, Byte[] command);

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="identifier">The communication identifier to tag this communication.</param>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        void LogCommunication(String identifier, Boolean incomming, Byte[] command);

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="identifier">The communication identifier to tag this communication.</param>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        void LogCommunication(String logger, String identifier, Boolean incomming, Byte[] command);

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        /// <param name="encoding">The encoding of the data.</param>
        void LogCommunication(Boolean incomming, Byte[] command, Encoding encoding);

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="identifier">The communication identifier to tag this communication.</param>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        /// <param name="encoding">The encoding of the data.</param>
        void LogCommunication(String identifier, Boolean incomming, Byte[] command, Encoding encoding);

        /// <summary>
        /// Writes the communication data to the communication log.
        /// </summary>
        /// <param name="logger">The name of the logger instance.</param>
        /// <param name="identifier">The communication identifier to tag this communication.</param>
        /// <param name="incomming">The communication incomming or outgoing.</param>
        /// <param name="command">The communication data to log.</param>
        /// <param name="encoding">The encoding of the data.</param>
        void LogCommunication(String logger, String identifier, Boolean incomming, Byte[] command, Encoding encoding);
    }
}
