/*
 * Drives a card reader over a byte client: it frames text commands, gathers incoming bytes into
 * frames ended by CR LF, and tells track data apart from command replies. Process takes frames off
 * the shared buffer. A frame with field separators goes through ProcessTrack and ProcessData,
 * which check the read status, the sentinels and an XOR checksum before reporting the card number
 * and answering ok or err. Other frames complete the single pending Request that Send stored,
 * which InitializeDeviceInformation waits on to read the firmware version.
 */
namespace JallaBex.Device.Manager
{
	public static class Teratronik
	{
		public class UCardEasy : CardNumberDevice, IRelayDevice, IDevice, global::System.IEquatable<IDevice>
		{
			/// <summary>
			/// Ties a sent command to the wait handle that Process fills with the device's next
			/// reply frame that has no field separator.
			/// </summary>
			private sealed class Request
			{
				public readonly string Command;

				public readonly global::JallaBex.Support.ResultWaitHandle<Teratronik.UCardEasy.Response> Handle = new JallaBex.Support.ResultWaitHandle<Teratronik.UCardEasy.Response>();

				public Request(string command)
				{
					this.Command = command;
				}

				public Teratronik.UCardEasy.Response WaitForResult()
				{
					return this.Handle.WaitForResult();
				}

				public Teratronik.UCardEasy.Response WaitForResult(int timeout)
				{
					return this.Handle.WaitForResult(timeout);
				}

				/// <summary>
				/// Blocks until Process supplies a reply, then turns status 1 into a failure for
				/// this command and any status other than 0 into an unhandled-state error.
				/// </summary>
				public Teratronik.UCardEasy.Response WaitForSuccess()
				{
					Teratronik.UCardEasy.Response response = this.WaitForResult();
					if (response.Status == RESPONSE_ERROR)
					{
						throw new global::System.Exception("Command '" + this.Command + "' failed!");
					}
					if (response.Status != RESPONSE_SUCCESS)
					{
						throw new global::System.Exception("Unhandled state: " + response.Status);
					}
					return response;
				}

				public Teratronik.UCardEasy.Response WaitForSuccess(int timeout)
				{
					Teratronik.UCardEasy.Response response = this.WaitForResult(timeout);
					if (response.Status == RESPONSE_ERROR)
					{
						throw new global::System.Exception("Command '" + this.Command + "' failed!");
					}
					if (response.Status != RESPONSE_SUCCESS)
					{
						throw new global::System.Exception("Unhandled state: " + response.Status);
					}
					return response;
				}
			}

			private sealed class Response
			{
				public readonly string Content;

				public readonly byte Status;

				/// <summary>
				/// Reply text is a status, then an optional payload after the first comma; only the
				/// second part is kept. Example: "0,a,b" gives Status 0 and Content "a", while "1"
				/// gives Status 1 and a null Content.
				/// </summary>
				public Response(string data)
				{
					string[] parts = data.Split(',');
					this.Status = byte.Parse(parts[0]);
					this.Content = ((parts.Length <= 1) ? null : parts[1]);
				}
			}

			private const byte FIELD_SEPARATOR = 28;

			private const byte FRAME_START = 2;

			private const string FRAME_END = "\r\n";

			private const byte COMMAND_START = 22;

			private const string COMMAND_END = "\r\n";

			private const string COMMAND_OK = "ok";

			private const string COMMAND_ERROR = "err";

			private const string COMMAND_GET_VERSION = "ver";

			private const int STATUS_MISSING_START = 20;

			private const int STATUS_MISSING_STOP = 21;

			private const int STATUS_CHECKSUM_ERROR = 23;

			private const int STATUS_PARITY_ERROR = 24;

			private const int STATUS_SUCCESS = 99;

			private const int RESPONSE_SUCCESS = 0;

			private const int RESPONSE_ERROR = 1;

			private static readonly System.Text.Encoding encoding = System.Text.Encoding.ASCII;

			/// <summary>
			/// Indexed by trackNumber minus one: track 1 starts at '%', tracks 2 and 3 at ';'.
			/// </summary>
			private readonly char[] START_SENTINELS = new char[3]
			{
				'%',
				';',
				';'
			};

			private readonly char END_SENTINEL = '?';

			/// <summary>
			/// Captures a name, a version of one to three dot-separated numbers, and an optional
			/// build number after '#'.
			/// </summary>
			private static readonly global::System.Text.RegularExpressions.Regex PATTERN_GET_VERSION = new global::System.Text.RegularExpressions.Regex("(.+) [vV](\\d+(?:\\.\\d+){0,2})(?:#(\\d+))?", global::System.Text.RegularExpressions.RegexOptions.Compiled);

			private readonly byte trackNumber;

			private readonly bool verifyChecksum;

			/// <summary>
			/// Only one request is tracked at a time; each Send replaces it, and the next reply
			/// frame without a field separator completes and clears it.
			/// </summary>
			private volatile Teratronik.UCardEasy.Request lastRequest;

			public UCardEasy(global::JallaBex.Device.API.IDeviceManagerService deviceManagerService, global::JallaBex.Device.Manager.ISettingsService settingsService, global::JallaBex.Events.EventBroker eventBroker, global::JallaBex.Device.IO.BaseClient client, long id, string name, int requestTimeout, byte trackNumber, bool verifyChecksum) : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
			{
				this.trackNumber = trackNumber;
				this.verifyChecksum = verifyChecksum;
			}

			public void ActivateRelay(global::JallaBex.Device.Manager.ActivateRelayCommand command)
			{
				this.Send("ok");
			}

			public void ReadRelayInfo(global::JallaBex.Device.Manager.ReadRelayInfoCommand command)
			{
				throw new global::System.NotSupportedException();
			}

			protected override void InitializeDeviceInformation()
			{
				// Example: reply content "Reader v01.02#34" yields "Reader (Firmware 1.2 Build
				// 34)", because Version.Parse drops the leading zeros; a version without a dot,
				// such as "3", is kept as written.
				Teratronik.UCardEasy.Response response = this.Send("ver").WaitForSuccess(base.client.ReadTimeout);
				global::System.Text.RegularExpressions.Match match = JallaBex.Device.Manager.Teratronik.UCardEasy.PATTERN_GET_VERSION.Match(response.Content);
				if (match.Success)
				{
					string deviceName = match.Groups[1].Value;
					string version = match.Groups[2].Value;
					if (global::System.Linq.Enumerable.Contains(version, '.'))
					{
						version = global::System.Version.Parse(version).ToString();
					}
					if (!string.IsNullOrEmpty(match.Groups[3].Value))
					{
						version = version + " Build " + match.Groups[3].Value;
					}
					base.UpdateDeviceInformation(deviceName + " (Firmware " + version + ")");
					return;
				}
				// When the pattern does not match, the raw reply content is stored instead, and
				// the warning is logged only when verbose logging is on.
				if (global::log4net.LogExtensions.IsVerboseEnabled(base.logger))
				{
					base.logger.Warn("Error parsing response!");
				}
				base.UpdateDeviceInformation(response.Content);
			}

			protected override void Process()
			{
				try
				{
					int frameEndIndex;
					// Each pass handles one frame ending in CR LF; a partial frame stays in the
					// buffer until more bytes arrive.
					while ((frameEndIndex = global::JallaBex.Support.ByteExtensions.IndexOf(this.buffer, "\r\n", JallaBex.Device.Manager.Teratronik.UCardEasy.encoding)) != -1)
					{
						// The first byte of every frame is skipped. Example: buffer 02 41 42 0D 0A
						// gives frameEndIndex 3, content 41 42 and frameLength 5.
						int contentStart = 1;
						int contentLength = frameEndIndex - contentStart;
						int frameLength = frameEndIndex + "\r\n".Length;
						if (global::log4net.LogExtensions.IsVerboseEnabled(base.logger))
						{
							global::log4net.LogExtensions.Verbose(base.logger, "<< " + global::JallaBex.Support.ByteExtensions.ToHexString(this.buffer.GetRange(0, frameLength), string.Empty, " "));
						}
						byte[] content;
						try
						{
							if (contentLength <= 0)
							{
								continue;
							}
							content = this.buffer.GetRange(contentStart, contentLength).ToArray();
						}
						finally
						{
							// Runs even on the empty-frame continue, so every matched frame is
							// removed and the loop cannot find the same one again.
							this.buffer.RemoveRange(0, frameLength);
						}
						// Frames holding the field separator carry track data; only the field at
						// trackNumber minus one is handed on.
						if (global::System.Linq.Enumerable.Contains(content, FIELD_SEPARATOR))
						{
							byte[][] fields = global::System.Linq.Enumerable.ToArray(global::JallaBex.Support.ByteExtensions.Split(content, FIELD_SEPARATOR));
							this.ProcessTrack(fields[this.trackNumber - 1]);
						}
						else if (this.lastRequest != null)
						{
							// Any other frame is taken as the reply to the last request; clearing
							// it afterwards means further frames are ignored until the next Send.
							try
							{
								byte[] responseBytes = new byte[content.Length];
								global::System.Array.Copy(content, responseBytes, responseBytes.Length);
								Teratronik.UCardEasy.Response response = new Teratronik.UCardEasy.Response(JallaBex.Device.Manager.Teratronik.UCardEasy.encoding.GetString(responseBytes));
								this.lastRequest.Handle.Set(response);
							}
							finally
							{
								this.lastRequest = null;
							}
						}
					}
				}
				catch (global::System.Exception exception)
				{
					// The exception ends the loop; frames after the failing one stay buffered for
					// the next call.
					this.HandleException("Error while processing response!", exception);
				}
			}

			/// <summary>
			/// The first two ASCII digits are the read status; 99 passes the rest on, and any other
			/// status is logged and answered with err.
			/// </summary>
			private void ProcessTrack(byte[] data)
			{
				int status = int.Parse(JallaBex.Device.Manager.Teratronik.UCardEasy.encoding.GetString(data, 0, 2));
				if (status == STATUS_SUCCESS)
				{
					this.ProcessData(global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Skip(data, 2)));
				}
				else
				{
					base.logger.WarnFormat("Error reading track (status={0})!", status);
					this.Send("err");
				}
			}

			private void ProcessData(byte[] data)
			{
				string trackText = JallaBex.Device.Manager.Teratronik.UCardEasy.encoding.GetString(data);
				// Byte and character positions match because ASCII maps each byte to one
				// character, so indexes found in trackText are also used on data.
				int startIndex = trackText.IndexOf(this.START_SENTINELS[this.trackNumber - 1]);
				int endIndex = (startIndex == -1) ? -1 : trackText.IndexOf(this.END_SENTINEL, startIndex);
				if (startIndex == -1 || endIndex == -1)
				{
					return;
				}
				// The checksum byte follows the end sentinel and covers the start sentinel up to
				// and including '?'. Example: bytes 25 31 3F XOR to 2B.
				int checksumIndex = endIndex + 1;
				byte calculatedChecksum = JallaBex.Device.Manager.Teratronik.UCardEasy.CalculateChecksum(data, startIndex, checksumIndex - startIndex);
				byte receivedChecksum = data[checksumIndex];
				if (calculatedChecksum != receivedChecksum)
				{
					string message = "Checksum verification failed!";
					// A mismatch rejects the read only when verifyChecksum is set; otherwise it is
					// logged and the card number is still reported.
					if (this.verifyChecksum)
					{
						throw new global::System.Exception(message);
					}
					base.logger.Warn(message);
				}
				// Steps past the start sentinel so the card number excludes both sentinels:
				// "%1234?" yields "1234".
				startIndex++;
				string cardNumber = trackText.Substring(startIndex, endIndex - startIndex);
				// The device is answered ok or err depending on whether the base class accepted
				// the number.
				if (base.OnCardNumberDetected(cardNumber))
				{
					this.Send("ok");
				}
				else
				{
					this.Send("err");
				}
			}

			private Teratronik.UCardEasy.Request Send(string command)
			{
				Teratronik.UCardEasy.Request request = new Teratronik.UCardEasy.Request(command);
				// A frame is the command start byte, the ASCII command and CR LF; "ver" becomes 16
				// 76 65 72 0D 0A.
				byte[] bytes = JallaBex.Device.Manager.Teratronik.UCardEasy.encoding.GetBytes(command + "\r\n");
				byte[] frame = new byte[bytes.Length + 1];
				frame[0] = COMMAND_START;
				if (bytes != null && bytes.Length != 0)
				{
					global::System.Array.Copy(bytes, 0, frame, 1, bytes.Length);
				}
				try
				{
					// lastRequest is set before writing so that a fast reply is still matched; on
					// a write failure it is cleared again and the exception passes on.
					this.lastRequest = request;
					if (global::log4net.LogExtensions.IsVerboseEnabled(base.logger))
					{
						global::log4net.LogExtensions.Verbose(base.logger, ">> " + global::JallaBex.Support.ByteExtensions.ToHexString(frame, string.Empty, " "));
					}
					base.client.Write(frame);
					return request;
				}
				catch
				{
					this.lastRequest = null;
					throw;
				}
			}

			/// <summary>
			/// XOR of every byte in the range; a zero length gives 0.
			/// </summary>
			private static byte CalculateChecksum(byte[] buffer, int startIndex, int length)
			{
				byte checksum = 0;
				for (int i = 0; i < length; i++)
				{
					checksum ^= buffer[startIndex + i];
				}
				return checksum;
			}
		}
	}
}
