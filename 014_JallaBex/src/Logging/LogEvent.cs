using JallaBex.Support;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;

namespace JallaBex.Logging {
	/// <summary>
	/// This class serializes a log message (log entry) so that it can be sent to the remote logging endpoints.
	/// Every property of this class represents a column that can be searched for in the logging database.
	/// </summary>
	[DataContract]
	[KnownType(typeof(LogEventWithStacktrace))]
	public class LogEvent {

		/// <summary>
		/// These strings are the values written to the "level" field.
		/// </summary>
		public const string LevelDebug = "debug";
		public const string LevelWarn  = "warn";
		public const string LevelError = "error";
		public const string LevelFatal = "fatal";

		/// <summary>
		/// Gets the time when the log entry was created, in UTC.
		/// </summary>
		[DataMember(Name = "time")]
		public DateTime Created { get; set; }

		/// <summary>
		/// Gets the log message.
		/// </summary>
		[DataMember(Name = "message")]
		public string Message {  get; set; }

		/// <summary>
		/// Gets the type of log level: Debug, Warning, Error etc.
		/// </summary>
		[DataMember(Name = "level")]
		public string Level { get; set; }

		/// <summary>
		/// EmitDefaultValue false drops a null file or method and a zero line, so entries without
		/// an exception carry no location keys.
		/// </summary>
		[DataMember(Name = "file", EmitDefaultValue = false)]
		public string FileName { get; set; }

		[DataMember(Name = "method", EmitDefaultValue = false)]
		public string MethodName { get; set; }

		[DataMember(Name = "line", EmitDefaultValue = false)]
		public int LineNumber { get; set; }

		[DataMember(Name = "userAgent")]
		public string UserAgent { get; set; }

		public LogEvent(string level, string message) {
			this.Created = DateTime.UtcNow;
			// Gives "assembly name/version (OS version)", built once per event.
			this.UserAgent = string.Format("{0}/{1} ({2})", ApplicationInfo.AssemblyName, ApplicationInfo.Version, Environment.OSVersion);
			this.Message = message;
			this.Level = level;
		}
	}

	/// <summary>
	/// This class serializes a log message (log entry) so that it can be sent to the remote logging endpoints.
	/// Every property of this class represents a column that can be searched for in the logging database.
	/// </summary>
	[DataContract]
	public class LogEventWithStacktrace : LogEvent {

		/// <summary>
		/// Gets a stacktrace, if there is an exception.
		/// </summary>
		[DataMember(Name = "stack")]
		public string StackTrace { get; set; }

		/// <summary>
		/// StackTrace stays null here and is still written, since "stack" lacks EmitDefaultValue
		/// false.
		/// </summary>
		public LogEventWithStacktrace(string level, string message) : this(level, message, null) {
		}

		public LogEventWithStacktrace(string level, string message, Exception exception) : base(level, message) {
			// If an exception was logged, evaluate and log stacktrace now
			if (exception != null) {
				this.StackTrace = exception.GetStackTraceAsString();
				// Frame 0 is the method that threw. The frame is null when the exception has no
				// frames. Without debug symbols, the file comes out null and the line comes out 0.
				StackFrame frame = new StackTrace(exception, true).GetFrame(0);
				if (frame != null) {
					this.FileName = Path.GetFileName(frame.GetFileName());
					this.LineNumber = frame.GetFileLineNumber();
					this.MethodName = frame.GetMethod().Name;
				}
			}
		}
	}
}
