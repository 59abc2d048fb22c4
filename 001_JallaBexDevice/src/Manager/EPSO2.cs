/*
 * Talks to Roger EPSO2 readers on a shared bus, framing each ASCII command with a two-digit
 * address and checksum and blocking until Process completes the reply. Polling reads a card or
 * PIN, MF or EM converts card data through ConvertCardNumber, and the authorization result drives
 * the LED, buzzer and output one. Only one request can be outstanding, held in lastPacket, so
 * polling and relay activation serialize on lockPolling. Bus keeps one instance per connection and
 * routes frames by their address.
 */
#region Using Directives

using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

#endregion

namespace JallaBex.Device.Manager
{
	public static class Roger
	{
		public abstract class EPSO2 : CardNumberPollingDevice, IRelayDevice
		{
			#region Constructors

			protected EPSO2(
				IDeviceManagerService deviceManagerService,
				ISettingsService settingsService,
				EventBroker eventBroker,
				BaseClient client,
				long id,
				string name,
				int requestTimeout,
				byte address,
				ushort relaisTime,
				bool shouldBeep,
				bool leadingZeros)
				: base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, 250, false, leadingZeros)
			{
				this.address = address;
				// CreateOutput divides this into 125 ms units, so values outside 1 to 31750 ms
				// make every output switch throw.
				this.relaisTime = TimeSpan.FromMilliseconds(relaisTime);
				this.shouldBeep = shouldBeep;
			}

			#endregion

			#region IRelayDevice Implementation

			public void ActivateRelay(ActivateRelayCommand command)
			{
				// A command without "relayName" switches output one; the lock keeps this request
				// from overlapping a poll in the single lastPacket slot.
				var output = command.TryGetValue("relayName", Output.One);
				lock (lockPolling)
					SwitchOutput(output);
			}

			public void ReadRelayInfo(ReadRelayInfoCommand command)
			{
				throw new NotSupportedException();
			}

			#endregion

			#region BaseDevice Overrides

			protected override void Start(bool reconnect)
			{
				SetOutputLED(OUTPUT_LED_NONE);
				SendAndWait(new Packet(READ_CARD_AND_PIN_AND_INPUTS));

				try
				{
					// The reply must read "<model> fv<version>"; "ABC fv1.2" gives model "ABC" and
					// version "1.2", otherwise the raw reply becomes the description. A failure
					// here is only logged, so polling still starts.
					var version = SendAndWait(new Packet(READ_FIRMWARE_VERSION));
					var match = PATTERN_FIRMWARE_VERSION.Match(version);
					if (match.Success)
					{
						var model = match.Groups["Model"].Value;
						var firmware = match.Groups["Version"].Value;

						UpdateDeviceInformation($"Roger {model} (Firmware {firmware})");
					}
					else
					{
						if (logger.IsVerboseEnabled())
							logger.Warn("Error parsing response!");

						UpdateDeviceInformation(version);
					}
				}
				catch (Exception ex)
				{
					HandleException(log4net.Core.Level.Warn, "Error determining device information!", ex);
				}

				// ShutdownPolling runs when the polling task ends, and base.Start runs only after
				// polling has been launched.
				StartPolling().ContinueWith(ShutdownPolling);

				base.Start(reconnect);
			}

			protected override void Poll(CancellationToken cancellationToken)
			{
				// The lock also covers SetOutputs, reached through ProcessPolling, including its
				// sleeps of up to 2.5 s, so ActivateRelay waits until the feedback cycle ends.
				lock (lockPolling)
				{
					try
					{
						var result = SendAndWait(new Packet(READ_CARD_OR_PIN));
						if (!String.IsNullOrEmpty(result))
							ProcessPolling(result);
					}
					catch (Exception ex)
					{
						logger.Error("Error during polling!", ex);
					}
				}
			}

			protected override void Process()
			{
				try
				{
					// remove ACKs (0x06)
					buffer.TrimStart(FRAME_SYNC);

					int index = -1;
					// A frame ends with ETX plus one checksum byte, so the loop waits until that
					// byte has arrived; ETX at index 9 gives an 11-byte frame.
					while ((index = buffer.IndexOf(FRAME_END)) != -1 && buffer.Count >= index + 1 + 1)
					{
						var length = index + 1 + 1;
						Byte[] bytes;
						try
						{
							if (buffer[0] != FRAME_START || buffer[1] != PACKET_TYPE_TERMINAL)
								throw new Exception("Invalid message format!");

							bytes = buffer.GetRange(0, length).ToArray();
							if (logger.IsVerboseEnabled())
								logger.Verbose($"<< {bytes.ToHexString(String.Empty, " ")}");

							// The checksum covers all bytes but the last and is compared with the
							// last, which is still in the buffer until the finally removes the
							// frame.
							var actualChecksum = CalculateChecksum(bytes);
							var expectedChecksum = buffer[bytes.Length - 1];
							if (actualChecksum != expectedChecksum)
							{
								if (!logger.IsVerboseEnabled())
									logger.Warn($"<< {bytes.ToHexString(String.Empty, " ")}");

								throw new Exception("Checksum verification failed!");
							}
						}
						finally
						{
							// Removing the frame even when validation throws keeps a bad frame
							// from blocking the buffer; the throw still ends this pass, leaving
							// later frames for the next call.
							buffer.RemoveRange(0, length);
						}

						// store response
						{
							// A reply always completes the single outstanding request; if none is
							// pending it is silently dropped. Cleared before the handle is set, so
							// the woken sender's next request is not cleared.
							var packet = lastPacket;
							lastPacket = null;
							packet?.Handle.Set(bytes);
						}
					}
				}
				catch (Exception e)
				{
					logger.Error("Error while processing response!", e);
				}
			}

			private void ProcessPolling(String content)
			{
				bool isAuthorized;
				// Replies starting with "R" are cards, replies made only of digits and A, C or D
				// are PINs, and anything else throws, which Poll logs without giving any feedback.
				if (content.StartsWith("R"))
				{
					isAuthorized = OnCardNumberDetected(ConvertCardNumber(content.Substring(1)));
				}
				else if (Regex.IsMatch(content, "^[\\dACD]+$"))
				{
					isAuthorized = OnPinDetected(content);
				}
				else
				{
					throw new Exception("Invalid message format!");
				}

				SetOutputs(isAuthorized);
			}

			/// <summary>
			/// The frame is SOH, 0x53, the address as two decimal digits, the two command
			/// characters, STX, optional data, ETX and the checksum of all prior bytes; address 7
			/// is sent as "07".
			/// </summary>
			private String SendAndWait(Packet packet)
			{
				var buffer = new List<Byte>();

				buffer.AddRange(new byte[] { FRAME_START, PACKET_TYPE_HOST });
				buffer.AddRange(encoding.GetBytes(address.ToString("D2")));
				buffer.AddRange(packet.Command);
				buffer.Add(STX);
				if (packet.Data != null)
					buffer.AddRange(packet.Data);
				buffer.Add(FRAME_END);
				buffer.Add(CalculateChecksum(buffer, 0, buffer.Count));

				var bytes = buffer.ToArray();
				if (logger.IsVerboseEnabled())
					logger.Verbose($">> {bytes.ToHexString(String.Empty, " ")}");

				try
				{
					// Set before writing so that a fast reply handled by Process already finds its
					// packet.
					lastPacket = packet;

					client.Write(bytes);
					return packet.WaitForResult(client.ReadTimeout);
				}
				catch
				{
					// Clearing the slot after a failed write or wait makes Process drop a late
					// reply instead of completing a stale packet.
					lastPacket = null;
					throw;
				}
			}

			private static Byte CalculateChecksum(IList<Byte> buffer)
			{
				return CalculateChecksum(buffer, 0, buffer.Count - 1);
			}

			/// <summary>
			/// XORs the bytes and then sets bit 0x20; for 0x01 and 0x53 the XOR is 0x52 and the
			/// result is 0x72.
			/// </summary>
			private static Byte CalculateChecksum(IList<Byte> buffer, Int32 startIndex, Int32 length)
			{
				byte checksum = 0x00;
				for (int i = 0; i < length; i++)
					checksum ^= buffer[startIndex + i];

				return (byte)(checksum | 32);
			}

			#endregion

			private void SetOutputLED(Byte led)
			{
				SendAndWait(new Packet(SET_LED, new Byte[] { led }));
			}

			/// <summary>
			/// Granted: green LED, 100 ms beep if enabled, output one for relaisTime, LED off after
			/// 0.5 s. Denied: red LED, 500 ms beep if enabled, LED off after 2.5 s.
			/// </summary>
			private void SetOutputs(Boolean isAuthorized)
			{
				if (isAuthorized)
				{
					SetOutputLED(OUTPUT_LED_GREEN_ON);
					if (shouldBeep)
						SendAndWait(CreateOutput(SWITCH_BUZZER_ON, TimeSpan.FromMilliseconds(100)));

					SwitchOutput(Output.One);

					Thread.Sleep(500);

					SetOutputLED(OUTPUT_LED_NONE);
				}
				else
				{
					SetOutputLED(OUTPUT_LED_RED_ON);
					if (shouldBeep)
						SendAndWait(CreateOutput(SWITCH_BUZZER_ON, TimeSpan.FromMilliseconds(500)));

					Thread.Sleep(2500);

					SetOutputLED(OUTPUT_LED_NONE);
				}
			}

			private void SwitchOutput(Output output)
			{
				switch (output)
				{
					case Output.One: SendAndWait(CreateOutput(SWITCH_OUTPUT_1_ON, this.relaisTime)); break;
					case Output.Two: SendAndWait(CreateOutput(SWITCH_OUTPUT_2_ON, this.relaisTime)); break;
					case Output.Three: SendAndWait(CreateOutput(SWITCH_OUTPUT_3_ON, this.relaisTime)); break;
				}
			}

			/// <summary>
			/// Rounds up to whole 125 ms units sent as decimal ASCII, so 100 ms becomes "1", 500 ms
			/// "4" and 3000 ms "24"; counts below 1 or above 254 throw.
			/// </summary>
			private static Packet CreateOutput(String output, TimeSpan duration)
			{
				int parameter = (int)Math.Ceiling(duration.TotalMilliseconds / INTERVAL_LENGTH);
				if ((parameter < 0x01) || (parameter >= 0xFF))
					throw new ArgumentOutOfRangeException("duration");

				var data = encoding.GetBytes(((Byte)parameter).ToString());
				return new Packet(output, data);
			}

			#region Inner Types

			/// <summary>
			/// One Bus per connection is kept in a static list, so all readers on a line share it;
			/// GetInstance creates and registers it on first use.
			/// </summary>
			public class Bus : BaseClient.Bus
			{
				public static Bus GetInstance(BaseClient connection)
				{
					var bus = instances.SingleOrDefault(b => b.connection.Equals(connection));
					if (bus == null)
					{
						bus = new Bus(connection);
						instances.Add(bus);
					}

					return bus;
				}
				private static readonly List<Bus> instances = new List<Bus>();

				#region Constructors

				private Bus(BaseClient connection)
					: base(connection)
				{ }

				#endregion

				#region BaseClient Overrides

				protected override void Process()
				{
					try
					{
						// remove ACKs (0x06)
						buffer.TrimStart(FRAME_SYNC);

						int index = -1;
						// Splits frames like EPSO2.Process but without checksum checks, sets
						// clearToSend for each complete frame and hands it to OnDataReceived with
						// the address parsed from bytes 2 and 3, such as "07"; a non-numeric
						// address throws and is logged.
						while ((index = buffer.IndexOf(FRAME_END)) != -1 && buffer.Count >= index + 1 + 1)
						{
							var length = index + 1 + 1;
							try
							{
								clearToSend.Set();

								var bytes = buffer.Take(length).ToArray();
								var address = Byte.Parse(encoding.GetString(bytes, 2, 2));
								OnDataReceived(address, bytes);
							}
							finally
							{
								buffer.RemoveRange(0, length);
							}
						}
					}
					catch (Exception e)
					{
						logger.Error("Error while processing packet!", e);
					}
				}

				public override BaseClient CreateClient(Byte address)
				{
					// Addresses travel as two decimal digits and are parsed back from two
					// characters, so only 0 to 99 fit.
					if (address > 99)
						throw new ArgumentException("Invalid address!");

					return base.CreateClient(address);
				}

				#endregion

			}

			public enum Output
			{
				One = 1,
				Two = 2,
				Three = 3,
			}

			private sealed class Packet
			{
				#region Members

				public readonly Byte[] Command;
				public readonly Byte[] Data;
				public readonly ResultWaitHandle<Byte[]> Handle = new ResultWaitHandle<Byte[]>();

				#endregion

				#region Constructors

				public Packet(String command, Byte[] data = null)
				{
					if (command.Length != 2)
						throw new ArgumentException("Command must be exactly two characters.");

					Command = encoding.GetBytes(command);
					Data = data;
				}

				#endregion

				#region Methods

				/// <summary>
				/// Returns the text between STX and ETX of the reply; with STX at index 6 and ETX
				/// at index 10 it decodes bytes 7 to 9.
				/// </summary>
				public String WaitForResult(Int32 timeout)
				{
					var bytes = Handle.WaitForResult(timeout);

					var start = Array.IndexOf(bytes, STX) + 1;
					var count = Array.IndexOf(bytes, FRAME_END) - start;

					return encoding.GetString(bytes, start, count);
				}

				#endregion

			}

			#endregion

			#region Members

			private readonly Byte address;
			private readonly TimeSpan relaisTime;
			private readonly bool shouldBeep;

			/// <summary>
			/// Shared between SendAndWait, which sets it, and Process, which reads and clears it,
			/// hence volatile.
			/// </summary>
			private volatile Packet lastPacket;

			private static readonly Encoding encoding = Encoding.ASCII;
			private const Byte SOH = 0x01;
			private const Byte STX = 0x02;
			private const Byte ETX = 0x03;
			private const Byte FRAME_START = SOH;
			private const Byte FRAME_END = ETX;
			private const Byte FRAME_SYNC = 0x06;
			private const Byte INTERVAL_LENGTH = 125;
			private const Byte OUTPUT_LED_NONE = 0x30;
			private const Byte OUTPUT_LED_GREEN_ON = 0x38;
			private const Byte OUTPUT_LED_RED_ON = 0x34;
			private const String READ_CARD = "A1";
			private const String READ_PIN = "A2";
			private const String READ_CARD_OR_PIN = "A3";
			private const String READ_CARD_AND_PIN_AND_INPUTS = "A5";
			private const String SWITCH_BUZZER_ON = "B1";
			private const String SWITCH_OUTPUT_1_OFF = "C0";
			private const String SWITCH_OUTPUT_1_ON = "C1";
			private const String SWITCH_OUTPUT_2_OFF = "D0";
			private const String SWITCH_OUTPUT_2_ON = "D1";
			private const String SWITCH_OUTPUT_3_OFF = "D4";
			private const String SWITCH_OUTPUT_3_ON = "D5";
			private const String READ_FIRMWARE_VERSION = "E1";
			private const String SET_LED = "E8";
			private const Byte PACKET_TYPE_HOST = 0x53;
			private const Byte PACKET_TYPE_TERMINAL = 0x73;
			private static readonly Regex PATTERN_FIRMWARE_VERSION = new Regex("^(?<Model>.+) fv(?<Version>.+)$", RegexOptions.Compiled);
			protected abstract String ConvertCardNumber(String cardNumber);
			private readonly object lockPolling = new object();

			#endregion
		}

		public class MF : EPSO2
		{
			#region Constructors

			public MF(
				IDeviceManagerService deviceManagerService,
				ISettingsService settingsService,
				EventBroker eventBroker,
				BaseClient client,
				long id,
				string name,
				int requestTimeout,
				byte address,
				ushort relaisTime,
				bool shouldBeep,
				bool leadingZeros)
				: base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, address, relaisTime, shouldBeep, leadingZeros)
			{ }

			#endregion

			#region EPSO2 Overrides

			/// <summary>
			/// Requires exactly 8 bytes; if the first four are zero only the last 4 are kept,
			/// otherwise the last 7, and those go to ToDecimalString.
			/// </summary>
			protected override String ConvertCardNumber(String cardNumber)
			{
				var bytes = cardNumber.ToByteArray();
				if (bytes.Length != 8)
					throw new InvalidOperationException("Invalid UID data format!");

				if (bytes.StartsWith(new Byte[] { 0x00, 0x00, 0x00, 0x00 }))
					bytes = bytes.GetRange(bytes.Length - 4, 4);
				else
					bytes = bytes.GetRange(bytes.Length - 7, 7);

				return bytes.ToDecimalString(leadingZeros);
			}

			#endregion

		}

		public class EM : EPSO2
		{
			#region Constructors

			public EM(
				IDeviceManagerService deviceManagerService,
				ISettingsService settingsService,
				EventBroker eventBroker,
				BaseClient client,
				long id,
				string name,
				int requestTimeout,
				byte address,
				ushort relaisTime,
				bool shouldBeep,
				bool leadingZeros)
				: base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, address, relaisTime, shouldBeep, leadingZeros)
			{ }

			#endregion

			#region EPSO2 Overrides

			protected override String ConvertCardNumber(String cardNumber)
			{
				var bytes = cardNumber.ToByteArray();
				if (bytes.Length != 8)
					throw new InvalidOperationException("Invalid UID data format!");

				// Keeps only the last 5 of the 8 bytes.
				bytes = bytes.GetRange(bytes.Length - 5, 5);

				return bytes.ToDecimalString(leadingZeros);
			}

			#endregion

		}
	}
}
