using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using log4net;
using JallaBex.Events;
using JallaBex.Support;

namespace JallaBex.Device.Manager {
	/// <summary>
	/// Summarizes RFIDeas rfid-readers.
	/// </summary>
	public static class RFIDeas {
		/// <summary>
		/// Represents an RFIDeas pcProx rfid-reader.
		/// </summary>
		public class pcProx : CardNumberDevice {
			private volatile Packet lastCommand;
			private readonly Boolean shouldBeep;
			private readonly Int32 idleLED;

			#region Construction

			/// <summary>
			/// Creates a new instance of this class.
			/// </summary>
			/// <param name="deviceManagerService">The device manager service to provide services for the device.</param>
			/// <param name="eventBroker">The event broker to publish events through.</param>
			/// <param name="client">The client to read card numbers from.</param>
			/// <param name="id">The id of the device.</param>
			/// <param name="name">The name of the device.</param>
			/// <param name="requestTimeout">The timeout value (in milliseconds) for requests on this client.</param>
			/// <param name="shouldBeep">A flag indicating whether the device should beep or not.</param>
			public pcProx(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, Int64 id, String name, Int32 requestTimeout, Boolean shouldBeep)
				: base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout) {
				this.shouldBeep = shouldBeep;
				this.idleLED = OUTPUT_LED_YELLOW;
			}

			#endregion

			#region Implementation - CardNumberDevice

			/// <inheritdoc />
			protected override void Close(Boolean reconnect) {
				// The LED is switched off before the base close, while the connection can still
				// carry the command. That is best effort: a broken connection must not keep the
				// base close from running.
				try {
					SetOutputLED(OUTPUT_LED_OFF);
				} catch { }
				base.Close(reconnect);
			}

			/// <inheritdoc />
			protected override void Start(Boolean reconnect) {
				base.Start(reconnect);
				// Echo and prompt are read before anything else is written. While either is on,
				// each set command must wait for the device's reply line.
				isEchoEnabled = GetEchoEnabled();
				isPromptEnabled = GetPromptEnabled();
				if (isEchoEnabled) {
					// Echo is turned off before prompt. SetEchoEnabled still waits for a reply
					// while prompt is on.
					SetEchoEnabled(false);
				}
				if (isPromptEnabled) {
					SetPromptEnabled(false);
				}
				// The idle LED is set last, after echo and prompt are off, so the device sends no
				// reply and this call does not wait.
				SetOutputLED(idleLED);
			}

			/// <inheritdoc />
			protected override void InitializeDeviceInformation() {
				String partNumber = GetPartNumber();
				String firmwareVersion = GetFirmwareVersion();
				UpdateDeviceInformation("RFIDeas pcProx (Firmware " + firmwareVersion + "; Part Number " + partNumber + ")");
			}

			/// <inheritdoc />
			protected override void Process() {
				try {
					String cardNumber = null;
					String responseForLastCommand = null;

					Int32 index = -1;
					// Frames end with CR, and an LF directly after the CR is consumed with the
					// frame. Bytes after the last CR stay in the buffer until more data arrives.
					while ((index = buffer.IndexOf(FRAME_END, encoding, out cardNumber, false)) != -1) {
						Int32 count = index + FRAME_END.Length;
						if ((count < buffer.Count) && (buffer[count] == 0x0A)) {
							count++;
						}
						var frame = buffer.GetRange(0, count).ToArray();
						buffer.RemoveRange(0, count);

						// Lines that are empty after trimming CR and LF are dropped without
						// logging.
						cardNumber = cardNumber.Trim('\r', '\n');
						if (!String.IsNullOrEmpty(cardNumber)) {
							if (logger.IsVerboseEnabled()) {
								logger.Verbose("<< " + frame.ToHexString(String.Empty, " "));
							}
							// The prompt line is skipped so it is never taken as a card number.
							if (!cardNumber.Equals("RF IDeas>")) {
								// While a command is pending, every line that is not its echo
								// counts as the reply, and the last such line in this pass wins.
								// No card number is processed while a command is pending.
								if (lastCommand != null) {
									if (!cardNumber.Equals(lastCommand.Command)) {
										responseForLastCommand = cardNumber;
									}
								} else {
									Boolean isAuthorized = OnCardNumberDetected(cardNumber);
									// This blocks the reading thread for 0.5 s or 2.5 s in
									// SetOutputs, so frames received meanwhile are handled
									// afterwards.
									SetOutputs(isAuthorized);
								}
							}
						}
					}

					// The pending command is completed after every pass. If only its echo arrived,
					// its handle gets null. It is cleared before it is set, so the woken sender's
					// next command is not cleared.
					Packet command = lastCommand;
					if (command != null) {
						lastCommand = null;
						command.Handle.Set(responseForLastCommand);
					}
				} catch (Exception ex) {
					HandleException("Error processing message!", ex);
				}
			}

			#endregion

			#region Helpers

			private ResultWaitHandle<String> Send(Packet packet) {
				// A command is terminated with CR LF.
				Byte[] bytes = encoding.GetBytes(packet.Command + FRAME_END + "\n");
				if (logger.IsVerboseEnabled()) {
					logger.Verbose(">> " + bytes.ToHexString(String.Empty, " "));
				}
				try {
					// lastCommand is set before writing so that a reply arriving at once is
					// matched to this packet.
					this.lastCommand = packet;
					this.client.Write(bytes);
				} catch {
					// Clearing lastCommand on a write error keeps later lines from being taken as
					// a reply to a command that was never sent.
					this.lastCommand = null;
					throw;
				}
				return packet.Handle;
			}

			private String GetFirmwareVersion() {
				return Send(new Packet(COMMAND_READ_FIRMWARE_VERSION)).WaitForResult(this.client.ReadTimeout);
			}

			private String GetPartNumber() {
				return Send(new Packet(COMMAND_READ_PART_NUMBER)).WaitForResult(this.client.ReadTimeout);
			}

			private T Get<T>(String variable) {
				String result = Send(new Packet(variable + "?")).WaitForResult(this.client.ReadTimeout);
				// Braces around the reply are stripped before conversion. A null reply or text
				// that cannot be converted throws here.
				return (T)Convert.ChangeType(result.Trim('{', '}'), typeof(T));
			}

			private void Set(String variable, Char value) {
				// A character is sent as a hex escape in quotes. Example: 'A' becomes '\x41'.
				Set(variable, String.Format("'\\x{0:X2}'", (Byte)value));
			}

			private void Set<T>(String variable, T value) {
				Set(variable, value, isEchoEnabled, isPromptEnabled);
			}

			private void Set<T>(String variable, T value, Boolean isEchoEnabled, Boolean isPromptEnabled) {
				ResultWaitHandle<String> handle = Send(new Packet(variable + "=" + value));
				// With echo and prompt both off the device sends no reply line. Nothing is awaited
				// then, and lastCommand is cleared so the next line counts as a card number.
				if (isEchoEnabled || isPromptEnabled) {
					handle.WaitForResult(this.client.ReadTimeout);
				} else {
					this.lastCommand = null;
				}
			}

			private Boolean GetEchoEnabled() {
				return Get<Boolean>(VARIABLE_ECHO);
			}

			private void SetEchoEnabled(Boolean value) {
				// The new echo value decides whether a reply is awaited, because the device
				// applies the setting before answering.
				Set(VARIABLE_ECHO, value, value, isPromptEnabled);
				isEchoEnabled = value;
				// The buffer is cleared to drop echo or prompt text left from the switch.
				buffer.Clear();
			}

			private Boolean GetPromptEnabled() {
				return Get<Boolean>(VARIABLE_PROMPT);
			}

			private void SetPromptEnabled(Boolean value) {
				// The new prompt value decides whether a reply is awaited, like SetEchoEnabled.
				Set(VARIABLE_PROMPT, value, isEchoEnabled, value);
				isPromptEnabled = value;
				buffer.Clear();
			}

			private void SetOutputBuzzer(Int32 value) {
				Set(VARIABLE_OUTPUT_BUZZER, value);
			}

			private void SetOutputLED(Int32 value) {
				Set(VARIABLE_OUTPUT_LED, value);
			}

			private void SetOutputs(Boolean isAuthorized) {
				if (isAuthorized) {
					SetOutputLED(OUTPUT_LED_GREEN);
					if (this.shouldBeep) {
						SetOutputBuzzer(OUTPUT_BUZZER_SHORT_DOUBLE);
					}
					// Green is shown for 0.5 s, then the LED returns to idle.
					Thread.Sleep(0500);
					SetOutputLED(this.idleLED);
				} else {
					SetOutputLED(OUTPUT_LED_RED);
					if (this.shouldBeep) {
						SetOutputBuzzer(OUTPUT_BUZZER_LONG_SINGLE);
					}
					// Red is shown for 2.5 s, longer than on success, then the LED returns to
					// idle.
					Thread.Sleep(2500);
					SetOutputLED(this.idleLED);
				}
			}

			/// <summary>
			/// Contains the encoding used for communication purposes.
			/// </summary>
			/// <remarks>
			/// Both, the send and received bytes are interpreted in this encoding.
			/// It has been set to ASCII for east of use.
			/// </remarks>
			private static readonly Encoding encoding = Encoding.ASCII;

			// Constants
			private const String FRAME_END = "\r";
			private const String COMMAND_READ_FIRMWARE_VERSION = "rfid:dev.ver";
			private const String COMMAND_READ_PART_NUMBER = "rfid:dev.part";
			private const String VARIABLE_ECHO = "rfid:cmd.echo";
			private const String VARIABLE_PROMPT = "rfid:cmd.prompt";
			private const String VARIABLE_OUTPUT_BUZZER = "rfid:beep.now";
			private const String VARIABLE_OUTPUT_LED = "rfid:out.led";
			private const Int32 OUTPUT_LED_OFF = 0;
			private const Int32 OUTPUT_LED_RED = 1;
			private const Int32 OUTPUT_LED_GREEN = 2;
			private const Int32 OUTPUT_LED_YELLOW = 3;
			private const Int32 OUTPUT_LED_AUTO = 255;
			private const Int32 OUTPUT_BUZZER_SHORT_SINGLE = 1;
			private const Int32 OUTPUT_BUZZER_SHORT_DOUBLE = 2;
			private const Int32 OUTPUT_BUZZER_LONG_SINGLE = 101;
			private const Int32 OUTPUT_BUZZER_LONG_DOUBLE = 102;

			/// <summary>
			/// A flag indicating whether the PC/Prox echos as configured or not.
			/// </summary>
			private Boolean isEchoEnabled = true;

			/// <summary>
			/// A flag indicating whether the PC/Prox shows prompts as configured or not.
			/// </summary>
			private Boolean isPromptEnabled = true;

			/// <summary>
			/// Represents a packet for sending and receiving.
			/// </summary>
			private sealed class Packet {
				/// <summary>
				/// Contains the command being sent.
				/// </summary>
				public readonly String Command;

				/// <summary>
				/// Contains the handle used to receive the response on for this packet.
				/// </summary>
				public readonly ResultWaitHandle<String> Handle;

				/// <summary>
				/// Creates a new instance of this class.
				/// </summary>
				/// <param name="command">The command.</param>
				public Packet(String command) {
					// Each packet has its own handle, so a reply can only complete the command
					// that is pending.
					this.Command = command;
					this.Handle = new ResultWaitHandle<String>();
				}
			}

			#endregion
		}
	}
}
