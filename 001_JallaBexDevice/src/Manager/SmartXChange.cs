/*
 * Exchanges CSV files between local paths and a REST service for one device. Download fetches a
 * zip and writes its two known entries to the granted and denied paths. Upload posts the persons
 * and permissions files whole, plus only the access-log lines newer than a given time. Both build
 * a request through the base class, run it with ExecuteAsync and block on Wait, so the caller is
 * held until the call and its callbacks finish.
 */
namespace JallaBex.Device.Manager
{
	public static class SimonsVoss
	{
		public class SmartXChange : Device
		{
			/// <summary>
			/// Used both to read the access log and to write the filtered copy, so Encoding.ASCII
			/// replaces any non-ASCII character with '?' on the way through.
			/// </summary>
			private static readonly System.Text.Encoding encoding = System.Text.Encoding.ASCII;

			private readonly string pathAccessLog;

			private readonly string pathPermissionDenied;

			private readonly string pathPermissionGranted;

			private readonly string pathPermissions;

			private readonly string pathPersons;

			public SmartXChange(global::JallaBex.Device.API.IDeviceManagerService deviceManagerService, global::JallaBex.Device.Manager.ISettingsService settingsService, global::JallaBex.Events.EventBroker eventBroker, long id, string name, int requestTimeout, string pathPersons, string pathPermissions, string pathAccessLog, string pathPermissionGranted, string pathPermissionDenied) : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
			{
				this.pathAccessLog = pathAccessLog;
				this.pathPermissionDenied = pathPermissionDenied;
				this.pathPermissionGranted = pathPermissionGranted;
				this.pathPermissions = pathPermissions;
				this.pathPersons = pathPersons;
			}

			public void Download()
			{
				global::RestSharp.RestRequest restRequest = base.CreateRequest("/rest-api/device/simonsvoss/smartxchange/download", global::RestSharp.Method.GET);
				restRequest.AddParameter("deviceId", this.Id);
				base.ExecuteAsync(restRequest, delegate(global::RestSharp.IRestResponse response)
				{
					byte[] rawBytes = response.RawBytes;
					// A body and the zip content type are both required; any other answer, even
					// one with content, is rejected before unzipping.
					if (rawBytes == null || response.ContentType != "application/zip")
					{
						throw new global::System.Exception("Invalid response!");
					}
					using (global::System.IO.Stream stream = new global::System.IO.MemoryStream(rawBytes))
					{
						using (global::System.IO.Compression.ZipArchive zipArchive = new global::System.IO.Compression.ZipArchive(stream))
						{
							// Each known entry overwrites its target file; an entry with any other
							// name throws, but entries extracted before it stay written.
							foreach (global::System.IO.Compression.ZipArchiveEntry item in zipArchive.Entries)
							{
								if (item.Name == "access_denied.csv")
								{
									global::System.IO.Compression.ZipFileExtensions.ExtractToFile(item, this.pathPermissionDenied, true);
								}
								else if (item.Name == "access_granted.csv")
								{
									global::System.IO.Compression.ZipFileExtensions.ExtractToFile(item, this.pathPermissionGranted, true);
								}
								else
								{
									throw new global::System.Exception("Unsupported file! (name='" + item.Name + "')");
								}
							}
						}
					}
				}, delegate(global::System.Collections.Generic.List<global::JallaBex.API.ErrorResponse> errors)
				{
					errors.ForEach(delegate(global::JallaBex.API.ErrorResponse e)
					{
						base.logger.Error(e.Message);
					});
					throw new global::System.Exception("Error downloading .csv files!");
				}).Wait();
			}

			/// <summary>
			/// lastSync is the cutoff: persons and permissions go up in full, while the access log
			/// is cut down to newer rows by FilterAccessLog.
			/// </summary>
			public void Upload(global::System.DateTime lastSync)
			{
				global::RestSharp.RestRequest restRequest = base.CreateRequest("/rest-api/device/simonsvoss/smartxchange/upload", global::RestSharp.Method.POST);
				restRequest.AddHeader("Content-Type", "multipart/form-data");
				restRequest.AddParameter("deviceId", this.Id);
				restRequest.AddFile("individualPermissions", this.pathPermissions);
				restRequest.AddFile("persons", this.pathPersons);
				byte[] data = JallaBex.Device.Manager.SimonsVoss.SmartXChange.FilterAccessLog(this.pathAccessLog, lastSync);
				// The filtered bytes are sent from memory under the access log's own file name.
				restRequest.AddFile("accessLists", data, global::System.IO.Path.GetFileName(this.pathAccessLog), "text/csv");
				base.ExecuteAsync(restRequest, delegate(global::System.Collections.Generic.List<global::JallaBex.API.ErrorResponse> errors)
				{
					errors.ForEach(delegate(global::JallaBex.API.ErrorResponse e)
					{
						base.logger.Error(e.Message);
					});
					throw new global::System.Exception("Error uploading .csv files!");
				}).Wait();
			}

			private static byte[] FilterAccessLog(string path, global::System.DateTime lastUpload)
			{
				using (global::System.IO.StreamReader reader = new global::System.IO.StreamReader(path, JallaBex.Device.Manager.SimonsVoss.SmartXChange.encoding))
				{
					return JallaBex.Device.Manager.SimonsVoss.SmartXChange.FilterAccessLog(reader, lastUpload);
				}
			}

			/// <summary>
			/// Copies the first line as a header, then keeps only rows whose ninth
			/// semicolon-separated column is a timestamp strictly later than lastUpload; rows that
			/// fail to parse are dropped. An empty input yields an empty array, with no header
			/// line.
			/// </summary>
			private static byte[] FilterAccessLog(global::System.IO.TextReader reader, global::System.DateTime lastUpload)
			{
				using (global::System.IO.MemoryStream memoryStream = new global::System.IO.MemoryStream())
				{
					using (global::System.IO.StreamWriter streamWriter = new global::System.IO.StreamWriter(memoryStream, JallaBex.Device.Manager.SimonsVoss.SmartXChange.encoding))
					{
						string line = reader.ReadLine();
						if (line == null)
						{
							return new byte[0];
						}
						streamWriter.WriteLine(line);
						while ((line = reader.ReadLine()) != null)
						{
							string[] columns = line.Split(';');
							global::System.DateTime timestamp;
							// The Z is matched as a literal, so AssumeUniversal reads the text as
							// UTC and the result comes back converted to local time before the
							// comparison. A row whose time equals lastUpload is dropped, because
							// the test is strictly greater.
							if (global::System.DateTime.TryParseExact(columns[8], "yyyy-MM-dd HH:mm:ss'Z'", global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AssumeUniversal, out timestamp) && timestamp > lastUpload)
							{
								streamWriter.WriteLine(line);
							}
						}
						streamWriter.Flush();
					}
					// Disposing the writer has closed the stream, but ToArray still returns the
					// written bytes of a closed MemoryStream.
					return memoryStream.ToArray();
				}
			}
		}
	}
}
