using System;

namespace LORRIVEX.Logging
{
    /// <summary>
    /// Contract implemented by the logger passed to PerformanceLogger.InitializeLogging. Unlike
    /// ILogging it is not disposable, and the facade never releases it. LogLong may be called
    /// before InitializeLogging has completed successfully and after TerminateLogging, because the
    /// facade only checks that an instance was supplied. The counter name is passed through
    /// unchecked. Exceptions thrown by LogLong are caught by the facade and written to
    /// ApplicationLogger as errors.
    /// </summary>
    public interface IPerformanceLogging
    {
        /// <summary>
        /// Initialize logging.
        /// </summary>
        void InitializeLogging();

        /// <summary>
        /// Terminate logging.
        /// </summary>
        void TerminateLogging();

        /// <summary>
        /// Log performance data.
        /// </summary>
        /// <param name="counterName">The name of the perforamnce counter.</param>
        /// <param name="valueToLog">The value to be logged.</param>
        void LogLong(String counterName, Int64 valueToLog);
    }
}
