/*
 * Writes only the file name of the logging event's source location, without its directory, into a
 * log4net pattern layout.
 */
using log4net.Core;
using log4net.Layout.Pattern;
using System.IO;

namespace JallaBex.Logging {
	public class FileNamePatternConverter : PatternLayoutConverter {
		protected override void Convert(TextWriter writer, LoggingEvent loggingEvent) {
			writer.Write(Path.GetFileName(loggingEvent.LocationInformation.FileName));
		}
	}
}
