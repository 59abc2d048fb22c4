/*
 * Passes log4net events between application domains. CrossDomainConfigurator sets up basic
 * configuration in its own domain, using the given appender wrapped in
 * FixVolatileDataAppenderWrapper, which fixes all volatile event data before forwarding it. A
 * CrossDomainAppender passed across a domain boundary is a MarshalByRefObject, so it stays in the
 * domain that created it and logs each event into that domain's repository.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using System;

namespace JallaBex.Logging
{
	public class CrossDomainAppender : MarshalByRefObject, IAppender
	{
		private bool isClosed;

		public string Name { get; set; }

		public void DoAppend(LoggingEvent loggingEvent)
		{
			lock (this)
			{
				// Once Close has run, incoming events are dropped.
				if (isClosed)
					return;

				LogManager.GetRepository().Log(loggingEvent);
			}
		}

		public void Close()
		{
			lock (this)
			{
				isClosed = true;
			}
		}
	}

	public class CrossDomainConfigurator : MarshalByRefObject
	{
		public void Configure(IAppender appender)
		{
			Configure(appender, null);
		}

		public void Configure(IAppender appender, Level rootLevel)
		{
			BasicConfigurator.Configure(new FixVolatileDataAppenderWrapper(appender));

			if (rootLevel != null)
			{
				LogManager.GetRepository().GetRoot().Level = rootLevel;
			}
		}
	}

	public class FixVolatileDataAppenderWrapper : AppenderSkeleton
	{
		private readonly IAppender appender;

		public FixVolatileDataAppenderWrapper(IAppender appender)
		{
			this.appender = appender;
		}

		protected override void Append(LoggingEvent loggingEvent)
		{
			// All properties are self contained
			loggingEvent.Fix = FixFlags.All;
			appender.DoAppend(loggingEvent);
		}
	}
}
