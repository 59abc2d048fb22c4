using log4net;
using System;
using System.Diagnostics;

namespace JallaBex.Logging {
	/// <summary>
	/// A trace listener that forwards all Trace calls to log4net as trace messages.
	/// Add this listener to <see cref="Trace.Listeners"/> to route all Trace output to log4net.
	/// </summary>
	public class LoggingTraceListener : TraceListener {

		private readonly ILog logger;

		public LoggingTraceListener(string name) : this(LogManager.GetLogger(name)) {
		}

		public LoggingTraceListener(Type type) : this(LogManager.GetLogger(type)) {
		}

		public LoggingTraceListener(ILog logger) {
			this.logger = logger;
		}

		/// <summary>
		/// Write and WriteLine both log a separate trace entry.
		/// </summary>
		public override void Write(string message) {
			// Fragments from several Write calls are not joined into one line.
			logger.Trace(message);
		}

		public override void WriteLine(string message) {
			logger.Trace(message);
		}
	}
}
