using log4net.Core;
using System;

namespace JallaBex.Logging {

	/// <summary> Triggers a log event whenever the hour changed, i.e. 09:59:55 -> 10:00:02. </summary>
	public class HourlyEvaluator : ITriggeringEventEvaluator {

		private DateTime lastTriggered;

		/// <summary>
		/// Starts from the construction time, so the first event triggers only once the hour
		/// differs from then.
		/// </summary>
		public HourlyEvaluator() {
			this.lastTriggered = DateTime.Now;
		}

		public bool IsTriggeringEvent(log4net.Core.LoggingEvent loggingEvent) {
			// Only the hour field is compared, so an event exactly 24 hours later does not
			// trigger.
			if (lastTriggered.Hour == loggingEvent.TimeStamp.Hour) {
				return false;
			}
			lastTriggered = loggingEvent.TimeStamp;
			return true;
		}
	}
}
