/*
 * Holds one process-wide IPerformanceLogging and forwards counter values to it. InitializeLogging
 * installs and starts the first instance passed, under a lock, and TerminateLogging stops it so
 * another can be installed. Failures while starting or stopping are swallowed; failures while
 * logging go to ApplicationLogger.
 */
using System;

namespace LORRIVEX.Logging
{
    public static class PerformanceLogger
    {
        private static Object _threadSemaphore = new Object();
        private static bool _isInitialized = false;
        private static IPerformanceLogging _logging;

        /// <summary>
        /// Gets the instance logging.
        /// </summary>
        public static IPerformanceLogging Logging => _logging;

        /// <summary>
        /// Initialize logging.
        /// </summary>
        public static void InitializeLogging(IPerformanceLogging logging)
        {
            if (logging == null)
            {
                throw new ArgumentNullException(nameof(logging));
            }
            try
            {
                lock (_threadSemaphore)
                {
                    // Later calls are ignored until TerminateLogging clears the flag; because it
                    // is set only after starting succeeds, a start that throws lets a later call
                    // retry.
                    if (!_isInitialized)
                    {
                        _logging = logging;
                        _logging.InitializeLogging();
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
            try
            {
                lock (_threadSemaphore)
                {
                    // Cleared before stopping, so the flag is reset even if TerminateLogging
                    // throws; the instance stays referenced.
                    _isInitialized = false;

                    if (_logging != null)
                    {
                        _logging.TerminateLogging();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Log performance data.
        /// </summary>
        /// <param name="counterName">The name of the perforamnce counter.</param>
        /// <param name="valueToLog">The value to be logged.</param>
        public static void LogLong(String counterName, Int64 valueToLog)
        {
            // Tests the instance, not the flag, so any instance set earlier receives values.
            if (_logging != null)
            {
                try
                {
                    _logging.LogLong(counterName, valueToLog);
                }
                catch(Exception exception)
                {
                    // Written only if ApplicationLogger has been initialized.
                    ApplicationLogger.LogError("", exception);
                }
            }
        }
    }
}
