/*
 * Drives Newland barcode scanners over a byte stream. Received bytes are split into messages, and
 * each barcode read has its AIM identifier stripped before it is reported as a QR code or a card
 * number. CM60 only reads carriage-return-terminated barcode lines. FR40 and HR52 share
 * CommandDevice, which also sends framed query requests and matches the STX…ETX replies back to
 * them. Send registers a Request in a shared list before writing it; Process later takes the first
 * request a reply matches and completes its handle with the parsed Response.
 */
using Newtonsoft.Json.Serialization;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Barcodes;
using JallaBex.Device.IO.HHP;
using JallaBex.Events;
using JallaBex.Support;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace JallaBex.Device.Manager
{
	public static class Newland
	{
		private const byte SOH = 0x01;
		private const byte STX = 0x02;
		private const byte ETX = 0x03;

		/// <summary>
		/// Maps a storage type to the last header byte. Packet uses it both to build a request and
		/// to check that a reply carries the same byte. Any other value throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		private static byte ToByte(this StorageType value)
		{
			switch (value)
			{
				case StorageType.Permanent: return 0x40;
				case StorageType.Temporary: return 0x23;
				default: throw new ArgumentOutOfRangeException(nameof(value));
			}
		}

		/// <summary>
		/// Receive-only scanner: it sends no commands and treats every carriage-return-terminated
		/// chunk as a barcode read.
		/// </summary>
		public class CM60 : CardNumberDevice
		{
			private const string FRAME_END = "\r";
			private static Encoding encoding = Encoding.ASCII;

			public CM60(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros) :
				base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
			{
			}

			protected override void Process()
			{
				try
				{
					string content = null;
					int index;
					// Loops so that one read holding several terminated barcodes handles them all.
					// A trailing incomplete chunk stays in buffer until more bytes arrive.
					while ((index = buffer.IndexOf(FRAME_END, encoding, out content)) != -1)
					{
						// end includes the terminator: five data bytes plus CR give index 5 and
						// end 6, so all six bytes are taken and removed.
						int end = index + FRAME_END.Length;
						byte[] buf = buffer.GetRange(0, end).ToArray();
						if (logger.IsVerboseEnabled())
						{
							logger.Verbose("<< " + buf.ToHexString());
						}

						// Bytes are removed before ProcessDecoded runs, so a chunk that throws is
						// not handled again.
						buffer.RemoveRange(0, end);

						ProcessDecoded(content, buf);
					}
				}
				catch (Exception e)
				{
					// An exception ends the loop for this call, and any further chunks remain in
					// buffer.
					HandleException("Error processing message!", e);
				}
			}

			/// <summary>
			/// Classifies one barcode. An unparseable AIM prefix throws, which Process reports
			/// through HandleException. A 2D code matching QrcodeFormat is a QR code; otherwise,
			/// text that parses as an integer is a card number; anything else is still raised as a
			/// QR code after warnings.
			/// </summary>
			private void ProcessDecoded(string decoded, byte[] content)
			{
				if (!Aim.TryParse(decoded, out Aim.CodeIdentifier aim))
				{
					// Invalid label structure!
					throw new Exception("Invalid label type!");
				}

				decoded = decoded.Remove(0, aim.Length);

				// Check if valid QR format!
				if (aim.Type == Aim.CodeType.Code2D && CardTypeExtensions.IsQrcode(decoded, QrcodeFormat))
				{
					OnQrcodeDetected(decoded);
					return;
				}

				// Determine if Card Number.
				if (BigInteger.TryParse(decoded, out BigInteger cardNumber))
				{
					// With leadingZeros off, "000123" becomes "123"; with it on, it passes
					// unchanged. The default integer style also accepts a leading sign or
					// surrounding whitespace.
					string normalized = leadingZeros ? decoded : cardNumber.ToString();
					OnCardNumberDetected(normalized);
					return;
				}

				// Unknwon Barcode type
				if (!logger.IsVerboseEnabled())
				{
					logger.Warn("<< " + content.ToHexString());
				}
				logger.Warn("Unhandled barcode format!");

				OnQrcodeDetected(decoded);
			}
		}

		/// <summary>
		/// Command-capable scanner whose barcode reads end in a carriage return; reads are
		/// classified as in CM60.
		/// </summary>
		public class FR40 : CommandDevice
		{
			public FR40(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros) :
				base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
			{
			}

			protected override string FRAME_END => "\r";

			protected override void ProcessDecoded(string decoded, byte[] content)
			{
				if (!Aim.TryParse(decoded, out Aim.CodeIdentifier aim))
				{
					// Invalid label structure!
					throw new Exception("Invalid label type!");
				}

				decoded = decoded.Remove(0, aim.Length);

				// Check if valid QR format!
				if (aim.Type == Aim.CodeType.Code2D && CardTypeExtensions.IsQrcode(decoded, QrcodeFormat))
				{
					OnQrcodeDetected(decoded);
					return;
				}

				// Determine if Card Number.
				if (BigInteger.TryParse(decoded, out BigInteger cardNumber))
				{
					string normalized = leadingZeros ? decoded : cardNumber.ToString();
					OnCardNumberDetected(normalized);
					return;
				}

				// Unknwon Barcode type
				if (!logger.IsVerboseEnabled())
				{
					logger.Warn("<< " + content.ToHexString());
				}
				logger.Warn("Unhandled barcode format!");

				OnQrcodeDetected(decoded);
			}
		}

		/// <summary>
		/// Same terminator and barcode handling as FR40.
		/// </summary>
		public class HR52 : CommandDevice
		{
			public HR52(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros) :
				base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
			{
			}

			protected override string FRAME_END => "\r";

			protected override void ProcessDecoded(string decoded, byte[] content)
			{
				if (!Aim.TryParse(decoded, out Aim.CodeIdentifier aim))
				{
					// Invalid label structure!
					throw new Exception("Invalid label type!");
				}

				decoded = decoded.Remove(0, aim.Length);

				// Check if valid QR format!
				if (aim.Type == Aim.CodeType.Code2D && CardTypeExtensions.IsQrcode(decoded, QrcodeFormat))
				{
					OnQrcodeDetected(decoded);
					return;
				}

				// Determine if Card Number.
				if (BigInteger.TryParse(decoded, out BigInteger cardNumber))
				{
					string normalized = leadingZeros ? decoded : cardNumber.ToString();
					OnCardNumberDetected(normalized);
					return;
				}

				// Unknwon Barcode type
				if (!logger.IsVerboseEnabled())
				{
					logger.Warn("<< " + content.ToHexString());
				}
				logger.Warn("Unhandled barcode format!");

				OnQrcodeDetected(decoded);
			}
		}

		/// <summary>
		/// Base for scanners that both stream barcode reads and answer queries. Subclasses supply
		/// the barcode terminator and barcode handling. This class owns request framing, the
		/// pending-request list and the split between replies and reads.
		/// </summary>
		public abstract class CommandDevice : CardNumberDevice
		{
			protected abstract void ProcessDecoded(string decoded, byte[] content);
			protected abstract string FRAME_END { get; }

			/// <summary>
			/// Requests sent and not yet answered or timed out. Send, the WaitFailed callback and
			/// Process all reach it, which is why every access locks it.
			/// </summary>
			private readonly List<Request> listRequests = new List<Request>();
			protected static readonly Encoding encoding = Request.Encoding;

			protected CommandDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros) :
				base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
			{
			}

			protected override void InitializeDeviceInformation()
			{
				// One query covers name, firmware, hardware and serial number. WaitForSuccess
				// waits up to the client's read timeout while Process matches the reply.
				Request.Command command = new Request.Command(ProductInformation.ProductName, ProductInformation.FirmwareVersion, ProductInformation.HardwareVersion, ProductInformation.ProductSerialNumber);

				Response response = Send(new Request(StorageType.Permanent, command)).WaitForSuccess(client.ReadTimeout);
				// Each value keeps only the trimmed text after its last colon: "ab: 1.2 " gives
				// "1.2". Text without a colon is kept whole after trimming.
				string product = encoding.GetString(response.Get(ProductInformation.ProductName)).Split(':').Last().Trim();
				string firmware = encoding.GetString(response.Get(ProductInformation.FirmwareVersion)).Split(':').Last().Trim();
				string hardware = encoding.GetString(response.Get(ProductInformation.HardwareVersion)).Split(':').Last().Trim();
				string serialNumber = encoding.GetString(response.Get(ProductInformation.ProductSerialNumber)).Split(':').Last().Trim();

				List<string> info = new List<string>();
				info.Add("Firmware " + firmware);
				info.Add("Hardware Rev. " + hardware);
				// A blank serial number is left out, giving a result like "Name (Firmware F;
				// Hardware Rev. H)".
				if (!string.IsNullOrWhiteSpace(serialNumber))
				{
					info.Add("Serial No. " + serialNumber);
				}
				UpdateDeviceInformation($"{product} ({string.Join("; ", info)})");
			}

			protected override void Process()
			{
				try
				{
					while (buffer.Count > 0)
					{
						// The first byte decides the kind: STX starts a command reply ending at
						// ETX; anything else is a barcode read ending at FRAME_END. Messages are
						// consumed from the front, so this is decided afresh for each one.
						bool frame = buffer[0] == STX;

						string decoded = null;

						int index;
						if (frame)
						{
							if ((index = buffer.IndexOf(ETX)) == -1)
							{
								// An incomplete message stops the loop and waits for more bytes;
								// nothing is discarded.
								break;
							}
						}
						else if ((index = buffer.IndexOf(FRAME_END, encoding, out decoded)) == -1)
						{
							break;
						}

						// A reply ends after its one-byte ETX; a barcode ends after the whole
						// terminator.
						int end = index + (frame ? 1 : FRAME_END.Length);

						byte[] content = buffer.GetRange(0, end).ToArray();
						if (logger.IsVerboseEnabled())
						{
							logger.Verbose("<< " + content.ToHexString());
						}

						buffer.RemoveRange(0, end);

						// Command Response
						if (frame)
						{
							// Strips STX and ETX. Packet needs more than six remaining bytes, so a
							// shorter frame throws here, after its bytes were already removed.
							Packet packet = new Packet(content.GetRange(1, content.Length - 2));

							Request request;
							lock (listRequests)
							{
								// The first matching pending request is taken and removed, so one
								// reply completes at most one request. A reply matching none is
								// dropped.
								request = listRequests.FirstOrDefault(r => packet.Matches(r));
								if (request != null) listRequests.Remove(request);
							}

							if (request != null)
							{
								Response response = request.ParseResponse(packet.Body);
								request.Handle.Set(response);
							}
						}
						// Unsolicited Barcode
						else
						{
							ProcessDecoded(decoded, content);
						}
					}
				}
				catch (Exception e)
				{
					HandleException("Error processing message!", e);
				}
			}

			/// <summary>
			/// Adds the request to the pending list before writing, so a reply arriving right after
			/// the write can already be matched. The caller waits on the returned request's handle.
			/// If writing throws, the request is removed and the exception rethrown.
			/// </summary>
			protected Request Send(Request request)
			{
				Packet packet = new Packet(request);
				byte[] buffer = packet.ToByteArray();

				try
				{
					if (logger.IsVerboseEnabled())
					{
						logger.Verbose(">> " + buffer.ToHexString());
					}

					lock (listRequests)
					{
						listRequests.Add(request);
					}
					// A request whose wait times out is removed, so it cannot take a later reply.
					request.Handle.WaitFailed += () =>
					{
						lock (listRequests)
						{
							listRequests.Remove(request);
						}
					};

					client.Write(buffer);

					return request;
				}
				catch
				{
					lock (listRequests)
					{
						listRequests.Remove(request);
					}

					throw;
				}
			}
		}

		/// <summary>
		/// All query parameters share one tag and differ by their three-letter code.
		/// </summary>
		private static class ProductInformation
		{
			private const string TAG = "QRY";

			public static readonly Parameter ProductName = new Parameter(TAG, "PDN");
			public static readonly Parameter FirmwareVersion = new Parameter(TAG, "FWV");
			public static readonly Parameter DecoderVersion = new Parameter(TAG, "DCV");
			public static readonly Parameter HardwareVersion = new Parameter(TAG, "HWV");
			public static readonly Parameter ProductSerialNumber = new Parameter(TAG, "PSN");
			public static readonly Parameter ManufacturingDate = new Parameter(TAG, "DAT");
			public static readonly Parameter OEMSerialNumber = new Parameter(TAG, "ESN");
		}

		/// <summary>
		/// One protocol message. Header is PREFIX followed by the storage-type byte, six bytes in
		/// all. Body is the encoded request or the reply content.
		/// </summary>
		private class Packet
		{
			private static readonly byte[] PREFIX = new byte[] { SOH, 0x30, 0x30, 0x30, 0x30 }; // 0x01 SOH : Start of Header | 0000
			private static readonly byte[] SUFFIX = new byte[] { 0x3B, ETX };

			public readonly byte[] Header;
			public readonly byte[] Body;

			public Packet(Request request)
			{
				if (request == null) throw new ArgumentNullException(nameof(request));

				Header = PREFIX.Append(new byte[] { request.StorageType.ToByte() });
				Body = request.ToByteArray();
			}

			public Packet(byte[] content)
			{
				if (content == null) throw new ArgumentNullException(nameof(content));

				// A frame needs the six header bytes plus at least one body byte.
				if (content.Length <= PREFIX.Length + 1)
				{
					throw new InvalidOperationException("Invalid packet!");
				}

				byte[] header = content.GetRange(0, PREFIX.Length + 1);
				byte[] body = content.GetRange(header.Length, content.Length - header.Length);

				Header = header;
				Body = body;
			}

			public bool Matches(Request request)
			{
				// A reply matches only when its header ends with the request's storage byte and
				// the request's pattern succeeds on the body, covering all of it but the final
				// byte.
				return Header.StartsWith(PREFIX) &&
					Header.Last() == request.StorageType.ToByte() &&
					request.Matches(Body).With(match => match.Success && match.Length == Body.Length - 1);
			}

			/// <summary>
			/// Outgoing layout: the 0x7E lead byte, Header, Body, then SUFFIX ending in ETX.
			/// Replies, by contrast, are recognised in Process by a leading STX.
			/// </summary>
			public byte[] ToByteArray()
			{
				List<byte> buffer = new List<byte>()
				{
					0x7E,
				};
				buffer.AddRange(Header);
				buffer.AddRange(Body);
				buffer.AddRange(SUFFIX);
				return buffer.ToArray();
			}
		}
	}
}
