/*
 * Turns an exception into an error-level log event with its stack trace, and writes or reads that
 * report as JSON on a stream with DataContractJsonSerializer; Location is a Crashes folder under
 * the common application data directory.
 */
using JallaBex.Logging;
using JallaBex.Support;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace JallaBex.Exceptions {

	[DataContract]
	public class CrashReport : LogEventWithStacktrace {

		public static readonly string Location = PathUtils.Combine(StorageManager.CommonApplicationData, "Crashes");

		/// <summary>
		/// The exception must not be null, because its Message is read before any other step.
		/// </summary>
		public CrashReport(Exception exception) : base("error", exception.Message, exception) {
		}

		public void Serialize(Stream outputStream) {
			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CrashReport));
			serializer.WriteObject(outputStream, this);
		}

		public static CrashReport Deserialize(Stream inputStream) {
			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CrashReport));
			return serializer.ReadObject(inputStream) as CrashReport;
		}
	}
}
