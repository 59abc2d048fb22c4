/*
 * Sends log4net events at Warn and above to a RemoteLoggingService in batches. Configure installs
 * one such appender on the root logger, first removing and flushing any earlier one. log4net
 * buffers the events and calls SendBuffer, which maps each one through ConvertEvent and hands the
 * list to the service.
 */
namespace JallaBex.Logging
{
	using Device.Manager;
	using Events;
	using log4net;
	using log4net.Appender;
	using log4net.Core;
	using JallaBex.API;
	using System;
	using System.IO;
	using System.Linq;
	using System.Net.Sockets;
	using System.ServiceModel;
	using Version = System.Version;

	public class RemoteLoggingAppender : BufferingAppenderSkeleton
	{
		private readonly RemoteLoggingService service;

		#region Constructors

		private RemoteLoggingAppender(ISettingsService settingsService, EventBroker eventBroker)
		{
			this.service = new RemoteLoggingService(settingsService, eventBroker);
		}

		#endregion

		#region Configuration

		public static void Configure(ISettingsService settingsService, EventBroker eventBroker)
		{
			var root = LogManager.GetRepository().GetRoot();
			// SingleOrDefault throws if several are attached; Configure keeps it to one by
			// removing the old appender before adding the new one.
			var remote = root.Appenders.OfType<RemoteLoggingAppender>().SingleOrDefault();
			if (remote != null)
			{
				root.RemoveAppender(remote);
				// Flushing after removal sends the old appender's buffered events through its own
				// service instead of losing them.
				remote.Flush();
			}
			// The buffer of 100 is sent when it is full or when the evaluator marks an event as
			// triggering.
			remote = new RemoteLoggingAppender(settingsService, eventBroker) { Threshold = Level.Warn, Evaluator = new HourlyEvaluator(), BufferSize = 100 };
			remote.ActivateOptions();
			root.AddAppender(remote);
		}

		#endregion

		#region AppenderSkeleton override

		protected override void SendBuffer(LoggingEvent[] events)
		{
			var logEvents = events.Select(e => ConvertEvent(e)).ToList();

			try
			{
				service.SendAsync(logEvents);
			}
			catch (Exception ex)
			{
				// Errors go to log4net's error handler, not to the code that logged.
				ErrorHandler.Error("Error occurred while sending events.", ex);
			}
		}

		#endregion

		#region Helpers


        private LogEvent ConvertEvent(LoggingEvent e)
		{
			var level = ConvertLevel(e.Level);
			var msg = e.MessageObject.ToString();
			var location = e.LocationInformation;

			var ex = e.GetExceptionString();

			LogEvent result = null;
			if (!string.IsNullOrEmpty(ex))
			{
				result = new LogEventWithStacktrace(level, msg) { StackTrace = ex };
			}
			else
			{
				result = new LogEvent(level, msg);
			}
            
			result.Created = e.TimeStamp;
			result.FileName = Path.GetFileName(location.FileName);
			int lineNumber;
			// A non-numeric line number leaves 0.
			int.TryParse(location.LineNumber, out lineNumber);
			result.LineNumber = lineNumber;
			result.MethodName = location.MethodName;
			return result;
		}


		private string ConvertLevel(Level level)
		{
			return level.Name;
		}

		#endregion
	}
}
