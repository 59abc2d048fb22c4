/*
 * Runs one measurement session at a time between a REST server and a measuring device that talks
 * in ASCII lines. StartMeasurement fetches a session id from the server, queues a state query and
 * starts polling. Poll sends the command at the head of queueCommands and waits, while Process
 * splits incoming bytes into CR LF frames, dispatches each by its first character and dequeues the
 * answered head. The handlers append follow-up commands that walk the device through a mode
 * switch, personal data fetched from the server, a measurement and the upload of its results. On
 * the abort paths an error is added to sessionResult and standby is queued, whose acknowledgement
 * stops polling; ShutdownPolling then resets every session field and sends any collected errors.
 */
namespace JallaBex.Device.Manager
{
    using JallaBex.API;
    using JallaBex.Device.API;
    using JallaBex.Device.IO;
    using JallaBex.Events;
    using JallaBex.Exceptions;
    using JallaBex.Rest;
    using JallaBex.Support;
    using log4net;
    using RestSharp;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public static class Tanita
    {
        /// <summary>
        /// A non-null sessionResult marks a session in progress, and ShutdownPolling resets every
        /// per-session field.
        /// </summary>
        public class MC780 : PollingDevice, IMeasureDevice
        {
            /// <summary>
            /// Handed to the PollingDevice base constructor as its last argument.
            /// </summary>
            private const int COMMAND_DELAY = 250;
            /// <summary>
            /// Non-null only while a session runs; it collects the error keys that ShutdownPolling
            /// reports and holds the session id that device echoes are checked against.
            /// </summary>
            private SessionEventDto sessionResult;
            /// <summary>
            /// True from session start until the first state reply, which then decides whether the
            /// device is reset first.
            /// </summary>
            private bool isInitializing;
            /// <summary>
            /// Filled only from the device's echo of its inputs in ProcessInputMessage, then
            /// checked by IsPersonalDataComplete; null means unknown or zero.
            /// </summary>
            private int? gender;
            private double? height;
            private int? age;

            /// <summary>
            /// Send encodes with it and Process's IndexOf decodes with it, so both directions are
            /// ASCII.
            /// </summary>
            private static readonly Encoding encoding = Encoding.ASCII;

            /// <summary>
            /// Frames in both directions end with CR LF, and Process removes each frame's bytes up
            /// to and including it.
            /// </summary>
            private const string FRAME_END = "\r\n";

            private const string COMMAND_CHECK_STATE = "S?";
            private const string COMMAND_CHECK_INPUT = "D?";
            private const string COMMAND_CHECK_UNIT = "U?";
            private const string COMMAND_START_MEASURE = "G";
            private const string COMMAND_SWITCH_MODE = "M";
            private const string COMMAND_SET_UNIT = "U";
            private const string COMMAND_STANDBY = "q";
            private const string COMMAND_RESET = "Q";

            /// <summary>
            /// The first character of an incoming frame picks its handler in Process; a frame
            /// matching none of these is read as results only in measuring state.
            /// </summary>
            private const char INCOMING_ACK = '@';
            private const char INCOMING_REJECT = '!';
            private const char INCOMING_STATE = 'S';
            private const char INCOMING_UNIT = 'U';
            private const char INCOMING_INPUT = 'D';
            private const char INCOMING_ERROR = 'E';

            private const int BODY_TYPE_STANDARD = 0;
            private const int BODY_TYPE_ATHLETIC = 2;

            private const int GENDER_FEMALE = 2;
            private const int GENDER_MALE = 1;

            private const string INPUT_UNKNOWN = "!";

            /// <summary>
            /// A reported state is the second character of an 'S' frame; STATE_STARTUP is only the
            /// local value before the first reply.
            /// </summary>
            private const char STATE_STARTUP = 'X';
            private const char STATE_NORMAL = '0';
            private const char STATE_PREPARING_SETUP = '1';
            private const char STATE_COMPLETED_SETUP = '2';
            private const char STATE_ZEROING = '5';
            private const char STATE_MEASURING = '6';
            private const char STATE_DISPLAY_RESULTS = '7';

            private const int UNIT_KG = 0;
            private const int UNIT_LB = 1;

            /// <summary>
            /// The head is the command awaiting a reply: Poll resends it, Process dequeues it once
            /// a frame arrives, and handlers append follow-ups at the tail. The queue is also the
            /// monitor Poll waits on.
            /// </summary>
            private readonly Queue<string> queueCommands = new Queue<string>();
            private char currentState = STATE_STARTUP;

            public MC780(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, COMMAND_DELAY)
            {
            }

            public bool StartMeasurement(Command command)
            {
                bool isSuccess = false;

                SessionEventDto result = new SessionEventDto
                {
                    DeviceId = this.Id,
                    CommandId = command.Id
                };

                // A call while a session runs is refused with an error event instead of starting a
                // second session.
                if (this.sessionResult != null)
                {
                    result.AddError("errormessage.device.weighing.in.progress");
                    isSuccess = false;
                }
                else
                {
                    RestRequest restRequest = CreateRequest("/rest-api/device/tanita/session", Method.GET);
                    restRequest.AddQueryParameter("deviceId", this.Id.ToString());

                    Exception fetchException = null;
                    // Try swallows a failed request, leaving response null and the exception kept
                    // for the log and the emergency-mode check.
                    SessionResponseDto response = Try.Of<SessionResponseDto>(() =>
                    {
                        return Execute<SessionResponseDto>(restRequest);
                    }).Handle<Exception>(ex =>
                    {
                        fetchException = ex;
                    }).Get();

                    if (response != null)
                    {
                        // Set before polling starts so the first frame processed sees the session;
                        // the queued state query is the first command Poll sends.
                        this.isInitializing = true;
                        this.sessionResult = result;
                        result.SessionId = response.SessionId;
                        this.queueCommands.Enqueue(COMMAND_CHECK_STATE);
                        // The continuation runs whenever the polling task ends, whether stopped or
                        // faulted, and clears the session so a new StartMeasurement can begin.
                        StartPolling().ContinueWith(
                            task => ShutdownPolling(task)
                        );

                        isSuccess = true;
                    }
                    else
                    {
                        String text = "Error retrieving session from server!";
                        result.AddError("errormessage.device.session.not.found");
                        // In emergency mode its result is returned at once, with no error event
                        // sent and nothing logged.
                        if (IsHandledByEmergencyMode(fetchException))
                        {
                            return HandleEmergencyMode();
                        }
                        if (fetchException != null)
                        {
                            logger.Error(text, fetchException);
                        }
                        else
                        {
                            logger.Warn(text);
                        }
                    }
                }

                // Reached only on the failure paths; the event is awaited synchronously, and
                // delivery sets isSuccess true, while a failed delivery logs the errors and falls
                // back to emergency mode if it applies.
                if (result.HasErrors)
                {
                    SendEventAsync(
                         result,
                         response => isSuccess = true,
                         (errors) =>
                         {
                             errors.ForEach(e => logger.Error(e.Message));

                             isSuccess = IsHandledByEmergencyMode(errors) ? HandleEmergencyMode() : false;
                         }
                    ).Wait();
                }

                return isSuccess;
            }

            /// <summary>
            /// Sends the head command and blocks until Process pulses after removing a reply, or
            /// for the read timeout at most. The head stays queued, so a command with no reply is
            /// sent again after each wait ends, and a stop is seen between waits.
            /// </summary>
            protected override void Poll(CancellationToken cancellationToken)
            {
                if (this.queueCommands.Count > 0)
                {
                    // Monitor.Wait releases the lock while waiting, which is what lets Process
                    // take it to pulse.
                    lock (this.queueCommands)
                    {
                        this.Send(this.queueCommands.Peek());
                        Monitor.Wait(this.queueCommands, client.ReadTimeout);
                    }
                }
            }

            protected override void ShutdownPolling(Task task)
            {
                base.ShutdownPolling(task);
               
                // Resets everything a session set, so the next StartMeasurement begins from
                // STATE_STARTUP with an empty queue.
                this.currentState = STATE_STARTUP;
                this.isInitializing = false;
                this.queueCommands.Clear();
                this.gender = null;
                this.height = null;
                this.age = null;

                // Taking and clearing sessionResult reopens the device for StartMeasurement even
                // while the event below is sent.
                SessionEventDto result = this.sessionResult;
                this.sessionResult = null;

                if (result != null)
                {
                    // A faulted polling task becomes an unknown-error entry. A session that ends
                    // with no errors, as after posted results, sends no event here.
                    if (task.Exception != null)
                    {
                        result.AddError("errormessage.device.unknown.error");
                    }

                    if (result.HasErrors)
                    {
                        SendEventAsync(
                            result,
                            (errors) =>
                            {
                                errors.ForEach(e => logger.Error(e.Message));
                               
                        }).Wait();
                    }
                }
            }

            protected override void Process()
            {
                try
                {
                    String message = null;

                    int numDequeued = 0;
                    int frameEndIndex = -1;
                    // IndexOf returns the byte index of the first terminator, or -1 when no
                    // complete frame is buffered; a partial frame stays in buffer for the next
                    // call.
                    while ((frameEndIndex = buffer.IndexOf(FRAME_END, encoding, out message)) != -1)
                    {
                        char messageType = message[0];
                        // Bytes to drop for this frame, terminator included: for the frame 'S0'
                        // the terminator sits at index 2, so 4 bytes go.
                        int numProcessed = frameEndIndex + FRAME_END.Length;

                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + buffer.GetRange(0, numProcessed).ToHexString(string.Empty, " "));
                        }

                        try
                        {
                            // Ack and reject name no command, so they are matched to the head of
                            // the queue, the command Poll last sent.
                            if (INCOMING_ACK == messageType)
                            {
                                ProcessAck(this.queueCommands.Peek());
                            }
                            else if (INCOMING_REJECT == messageType)
                            {
                                ProcessReject(this.queueCommands.Peek());
                            }
                            else if (INCOMING_ERROR == messageType)
                            {
                                ProcessErrorMessage(message);
                            }
                            else if (INCOMING_STATE == messageType)
                            {
                                ProcessStateMessage(message);
                            }
                            else if (INCOMING_UNIT == messageType)
                            {
                                ProcessUnitMessage(message);
                            }
                            else if (INCOMING_INPUT == messageType)
                            {
                                ProcessInputMessage(message);
                            }
                            else if (currentState == STATE_MEASURING)
                            {
                                ProcessResultsMessage(message);
                            }
                            else
                            {
                                ProcessUnhandledMessage(message);
                            }

                            // Dequeue runs after the handler, so a follow-up it appends becomes
                            // the next command. Example: queue [S?], reply S0 appends M1 to give
                            // [S?, M1], and the dequeue leaves [M1]. A frame arriving with an
                            // empty queue dequeues nothing.
                            if (this.queueCommands.Count > 0)
                            {
                                this.queueCommands.Dequeue();
                                numDequeued++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A frame whose handler throws (a wrong session id, an empty frame)
                            // still answers the head command, and ends the session on the standby
                            // path like an unhandled message.
                            this.logger.Error("Error while processing response!", ex);
                            if (this.queueCommands.Count > 0)
                            {
                                this.queueCommands.Dequeue();
                                numDequeued++;
                            }
                            this.sessionResult?.AddError("errormessage.device.unknown.error");
                            this.queueCommands.Enqueue(COMMAND_STANDBY);
                        }
                        finally
                        {
                            // Runs after success and failure alike, so a bad frame never blocks
                            // the frames after it.
                            buffer.RemoveRange(0, numProcessed);
                        }
                    }

                    // Wakes Poll early so the new head goes out without waiting out the read
                    // timeout.
                    if (numDequeued > 0)
                    {
                        lock (this.queueCommands)
                        {
                            Monitor.PulseAll(this.queueCommands);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error("Error while processing response!", ex);
                }
            }

            private void ProcessAck(string lastCommand)
            {
                if (logger.IsVerboseEnabled())
                {
                    logger.VerboseFormat("Command '{0}' acknowledged!", lastCommand);
                }

                // A mode switch such as M1 or a reset changes the device state, so the state is
                // queried again to pick the next step.
                if (lastCommand.StartsWith(COMMAND_SWITCH_MODE) || lastCommand.StartsWith(COMMAND_RESET))
                {
                    this.queueCommands.Enqueue(COMMAND_CHECK_STATE);
                    return;
                }

                // Standby is queued only on abort paths, so its ack ends the session as aborted,
                // and the ShutdownPolling that follows sends the collected errors.
                if (lastCommand.StartsWith(COMMAND_STANDBY))
                {
                    this.sessionResult.AddError("errormessage.device.weighing.aborted");
                    StopPolling();
                    return;
                }

                // Process still dequeues any other acknowledged command, so the next queued
                // command goes out.
                logger.WarnFormat("Unhandled ack for '{0}' command", lastCommand);
            }

            private void ProcessReject(string lastCommand)
            {
                // Reject, device error and unhandled message share one abort path: record an error
                // and queue standby, whose ack stops polling.
                this.sessionResult.AddError("errormessage.device.unknown.error");
                logger.ErrorFormat("Command '{0}' rejected!", lastCommand);
                this.queueCommands.Enqueue(COMMAND_STANDBY);
            }

            private void ProcessErrorMessage(String content)
            {
                this.sessionResult.AddError("errormessage.device.error.code", content);
                logger.ErrorFormat("Device reported error '{0}'!", content);
                this.queueCommands.Enqueue(COMMAND_STANDBY);
            }

            private void ProcessUnhandledMessage(string content)
            {
                this.sessionResult.AddError("errormessage.device.unknown.error");
                logger.ErrorFormat("Unhandled message '{0}'!", content);
                this.queueCommands.Enqueue(COMMAND_STANDBY);
            }

            private void ProcessInputMessage(string content)
            {
                // Three reply forms: the bare two-character tag accepts one input, the tag plus
                // '!' rejects it, and a longer frame is the full echo that D? requests.
                if (content.Length == 2) // Input is OK!
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.VerboseFormat("Input for '{0}' ({1}) accepted!", content, GetStateName(content));
                    }
                }
                else if (content.Length == 3 && content.EndsWith(INPUT_UNKNOWN)) // Input is wrong!
                {
                    String parameter = content.Substring(0, 2);

                    this.sessionResult.AddError("errormessage.device.unknown.error");
                    logger.ErrorFormat("Invalid parameter for '{0}' ({1})!", parameter, GetStateName(parameter));
                    this.queueCommands.Enqueue(COMMAND_STANDBY);
                }
                else // Device responds
                {
                    // Each comma-separated field starts with its two-character tag, so
                    // Substring(2) leaves the value, and index n holds input Dn; 'D3172.5' gives
                    // '172.5'. A field shorter than two characters, or fewer than six fields,
                    // throws, and Process turns that into an abort.
                    String[] inputs = content.Split(',').Select(
                        s => s.Substring(2)
                    ).ToArray();

                    // SendPersonalData left-pads the id with zeros, and the echo is cut through
                    // Right to the session id's length before the comparison; a mismatch throws
                    // and aborts through Process.
                    if (inputs[5].Right(this.sessionResult.SessionId.Length) != this.sessionResult.SessionId)
                    {
                        throw new Exception("Wrong session object received.");
                    }

                    // '!' or a value equal to the type default comes back null from ParseInput,
                    // which fails the completeness check below.
                    gender = ParseInput<int?>(inputs[1]);
                    height = ParseInput<double?>(inputs[3]);
                    age = ParseInput<int?>(inputs[4]);

                    ValidatePersonalData();
                }
            }

            private void ProcessStateMessage(string content)
            {
                char oldState = currentState;
                // The state is the frame's second character, so 'S1' gives '1'; a one-character
                // frame throws here and Process aborts the session.
                currentState = content[1];

                // Only the first reply of a session is checked: any state but normal queues a
                // reset, its ack queues S? again, and that next reply is handled normally.
                if (isInitializing)
                {
                    isInitializing = false;

                    if (currentState != STATE_NORMAL)
                    {
                        logger.Warn("Wrong state! Resetting device...");
                        this.queueCommands.Enqueue(COMMAND_RESET);
                        return;
                    }
                }

                if (currentState == STATE_NORMAL)
                {
                    // Normal state leads to a switch into setup mode; its ack queues S?, so the
                    // next '1' reply arrives with oldState '0'.
                    this.queueCommands.Enqueue(COMMAND_SWITCH_MODE + STATE_PREPARING_SETUP);
                }
                else if (currentState == STATE_PREPARING_SETUP)
                {
                    // Only a move from '0' to '1' fetches personal data; any other way into '1',
                    // including a repeated '1' reply, takes the abort branch.
                    if (oldState == STATE_NORMAL) // User has stepped on the scale...
                    {
                        RestRequest request = CreateRequest("/rest-api/device/tanita/measure", Method.POST);
                        request.AddBody(new MeasureRequestDto
                        {
                            SessionId = this.sessionResult.SessionId,
                        });

                        Exception fetchException = null;
                        MeasureResponseDto response = Try.Of<MeasureResponseDto>(() =>
                        {
                            return Execute<MeasureResponseDto>(request);
                        }).Handle<Exception>(ex =>
                        {
                            fetchException = ex;
                        }).Get();

                        if (response != null)
                        {
                            int bodyType = BODY_TYPE_STANDARD;
                            // This local gender is the device code 1 or 2 and hides the field of
                            // the same name, which is filled later from the device's echo.
                            int gender = (response.Gender == Gender.Female) ? GENDER_FEMALE : GENDER_MALE;

                            if (logger.IsVerboseEnabled())
                            {
                                logger.Verbose("Sending personal information...");
                            }

                            // Tare and fat are left out; the session id goes to the device as
                            // input D5, so it can be checked in the echo and in the results.
                            SendPersonalData(null, gender, bodyType, response.Height, response.Age, this.sessionResult.SessionId, null);
                        }
                        else
                        {
                            String text = "Error retrieving personal data from server!";
                            this.sessionResult.AddError("errormessage.measurement.not.found");

                            if (fetchException != null)
                            {
                                logger.Error(text, fetchException);
                            }
                            else
                            {
                                logger.Warn(text);
                            }

                            this.queueCommands.Enqueue(COMMAND_STANDBY);
                        }
                    }
                    else // User has stepped off the scale...
                    {
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("User stepped off the scale!");
                        }

                        if (this.sessionResult != null)
                        {
                            this.sessionResult.AddError("errormessage.device.weighing.aborted");
                        }

                        this.queueCommands.Enqueue(COMMAND_STANDBY);
                    }
                }
                else if (currentState == STATE_COMPLETED_SETUP)
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose("Input complete, start measuring...");
                    }

                    // Completed setup is reached after ValidatePersonalData queued S?; G starts
                    // the measurement itself.
                    this.queueCommands.Enqueue(COMMAND_START_MEASURE);
                }
                else if (currentState == STATE_ZEROING)
                {
                    // Zeroing, measuring and display only log, but the measuring state stored
                    // above is what lets Process read unprefixed frames as results.
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose("Setting zero point...");
                    }
                }
                else if (currentState == STATE_MEASURING)
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose("Measuring body weight and impedance...");
                    }
                }
                else if (currentState == STATE_DISPLAY_RESULTS)
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose("Displaying measurement results...");
                    }
                }
                else
                {
                    // Any state character not listed above aborts the session.
                    this.sessionResult.AddError("errormessage.device.unknown.error");
                    logger.ErrorFormat("Unhandled state '{0}'!", content);
                    this.queueCommands.Enqueue(COMMAND_STANDBY);
                }
            }

            private void ProcessResultsMessage(string content)
            {
                // The first eight fields are skipped, the rest lose their surrounding quotes and
                // are read as key/value pairs, and data[3] carries the session id.
                String[] data = content.Split(',').Skip(8).Select(
                    s => s.Trim('"')
                ).ToArray();

                String sessionId = data[3].Right(this.sessionResult.SessionId.Length);
                if (sessionId != this.sessionResult.SessionId)
                {
                    throw new Exception("Wrong session object received.");
                }

                // ShutdownPolling, which runs once polling ends, clears sessionResult, so the ids
                // are copied before StopPolling.
                long deviceId = this.sessionResult.DeviceId;
                long commandId = this.sessionResult.CommandId;

                StopPolling();

                // Pairs data[0] with data[1], data[2] with data[3], and so on; with 7 fields, 7 /
                // 2 = 3 pairs and the last field is dropped. A repeated key makes ToDictionary
                // throw, which Process's catch handles.
                var results = Enumerable.Range(0, data.Length / 2).ToDictionary(
                    i => data[i * 2],
                    i => data[i * 2 + 1]
                );

                ResultsRequestDto requestDto = new ResultsRequestDto()
                {
                    DeviceId = deviceId,
                    CommandId = commandId,
                    SessionId = sessionId,
                    Results = results
                };

                RestRequest request = CreateRequest("/rest-api/device/tanita/result", Method.POST);
                request.AddBody(requestDto);

                // A failed upload is only logged and adds no error, so ShutdownPolling reports
                // nothing for it.
                try
                {
                    Execute(request);
                }
                catch (Exception ex)
                {
                    this.logger.Error("Error while sending results!", ex);
                }
            }

            private void ProcessUnitMessage(string content)
            {
                // Unit replies are logged only; the unit is neither stored nor acted on.
                this.logger.DebugFormat("Unit: {0}", content);
            }

            private void Send(string command)
            {
                // Poll calls this again for every resend of the head, so a command without a reply
                // goes out repeatedly.
                byte[] osCommand = encoding.GetBytes(command + FRAME_END);

                if (logger.IsVerboseEnabled())
                {
                    logger.Verbose(">> " + osCommand.ToHexString(string.Empty, " "));
                }

                client.Write(osCommand);
            }

            /// <summary>
            /// Used only for log lines; a tag outside D0 to D6 yields Unknown.
            /// </summary>
            private static String GetStateName(String state)
            {
                switch (state)
                {
                    case "D0":
                        return "Tare";

                    case "D1":
                        return "Gender";

                    case "D2":
                        return "Body-Type";

                    case "D3":
                        return "Height";

                    case "D4":
                        return "Age";

                    case "D5":
                        return "Session-ID";

                    case "D6":
                        return "Fat";

                    default:
                        return "Unknown";
                }
            }

            private static T ParseInput<T>(String value)
            {
                // '!' marks an unknown input and maps to null for the nullable types used here.
                if (value.Equals(INPUT_UNKNOWN))
                {
                    return default(T);
                }

                var type = typeof(T);

                var underlyingType = Nullable.GetUnderlyingType(type);
                var isNullable = underlyingType != null;
                if (isNullable)
                {
                    type = underlyingType;
                }

                // Nullable targets convert to their underlying type, so int? parses as int.
                // Convert.ChangeType uses the current culture and throws on text it cannot parse,
                // and Process catches that.
                var convertedValue = Convert.ChangeType(value, type);

                // A nullable result equal to the default from ReflectionExtensions also becomes
                // null, so where that default is 0, an echoed age of 0 counts as missing.
                if (isNullable && Object.Equals(convertedValue, ReflectionExtensions.GetDefaultValue(type)))
                {
                    return default(T);
                }

                return (T)convertedValue;
            }

            private bool IsPersonalDataComplete()
            {
                // Needs the session id and all three echoed values; any null sends
                // ValidatePersonalData down its abort path.
                return
                    (!String.IsNullOrEmpty(this.sessionResult.SessionId)) &&
                    (this.age.HasValue) &&
                    (this.gender.HasValue) &&
                    (this.height.HasValue);
            }

            private void SendPersonalData(double? tare, int? gender, int bodyType, double? height, int? age, String id, int? percentFat)
            {
                // An empty id throws, and from ProcessStateMessage that reaches Process's catch,
                // which aborts the session.
                if (String.IsNullOrEmpty(id))
                {
                    throw new ArgumentException("Value must not be empty!", "id");
                }

                // Left-pads to ten characters: '12345' becomes '0000012345'; ids of 10 to 16
                // characters pass unchanged.
                while (id.Length < 10)
                {
                    id = "0" + id;
                }

                if (id.Length > 16)
                {
                    throw new ArgumentException("Value too long!", "id");
                }

                // Forces '.' as decimal separator whatever the culture: height 172.5 gives
                // 'D3172.5' and 72.46 gives 'D3072.5'.
                IFormatProvider formatter = new NumberFormatInfo() { NumberDecimalSeparator = "." };

                if (tare != null)
                {
                    this.queueCommands.Enqueue(String.Format(formatter, "D0{0:00.0}", tare));
                }

                if (gender != null)
                {
                    this.queueCommands.Enqueue(String.Format(formatter, "D1{0}", gender));
                }

                // Each input is queued as its own command in D0 to D6 order; body type is always
                // sent.
                this.queueCommands.Enqueue(String.Format(formatter, "D2{0}", bodyType));

                if (height != null)
                {
                    this.queueCommands.Enqueue(String.Format(formatter, "D3{0:000.0}", height));
                }

                if (age != null)
                {
                    // The format keeps at least two digits, so age 7 is sent as 'D407'.
                    this.queueCommands.Enqueue(String.Format(formatter, "D4{0:00}", age));
                }

                this.queueCommands.Enqueue(String.Format(formatter, "D5{0}", id));

                if (percentFat != null)
                {
                    this.queueCommands.Enqueue(String.Format(formatter, "D6{0:00}", percentFat));
                }

                // D? asks the device to echo all its inputs, which ProcessInputMessage checks
                // against the session.
                this.queueCommands.Enqueue(COMMAND_CHECK_INPUT);
            }

            private void ValidatePersonalData()
            {
                // Complete inputs queue S?, whose reply of '2' starts the measurement; incomplete
                // ones abort.
                if (IsPersonalDataComplete())
                {
                    this.queueCommands.Enqueue(COMMAND_CHECK_STATE);
                }
                else
                {
                    logger.Error("Missing input data! Aborting...");
                    this.sessionResult.AddError("errormessage.measurement.not.found");
                    this.queueCommands.Enqueue(COMMAND_STANDBY);
                }
            }

            /// <summary>
            /// DataMember names set the JSON keys exchanged with the server.
            /// </summary>
            [DataContract]
            private class MeasureRequestDto
            {
                [DataMember(Name = "session")]
                public string SessionId { get; set; }
            }

            /// <summary>
            /// Reply of the measure endpoint, the source of the personal data sent to the device.
            /// </summary>
            [DataContract]
            private class MeasureResponseDto
            {
                [DataMember(Name = "age")]
                public int Age { get; set; }

                [DataMember(Name = "gender")]
                public Gender Gender { get; set; }

                [DataMember(Name = "height")]
                public double Height { get; set; }
            }

            [DataContract]
            private class ResultsRequestDto
            {
                [DataMember(Name = "deviceId")]
                public long DeviceId { get; set; }

                [DataMember(Name = "commandId")]
                public long CommandId { get; set; }

                [DataMember(Name = "session")]
                public string SessionId { get; set; }

                /// <summary>
                /// Key/value pairs read from the results frame, in the order they arrived.
                /// </summary>
                [DataMember(Name = "results")]
                public Dictionary<String, String> Results { get; set; }
            }

            [DataContract]
            private class SessionResponseDto
            {
                [DataMember(Name = "session")]
                public string SessionId { get; set; }
            }

            /// <summary>
            /// Event passed to SendEventAsync for a session; Url names the same path
            /// StartMeasurement queries with GET.
            /// </summary>
            [DataContract]
            private class SessionEventDto : DeviceCommandEventDto
            {
                [DataMember(Name = "session")]
                public string SessionId { get; set; }

                public override string Url
                {
                    get
                    {
                        return "/rest-api/device/tanita/session";
                    }
                }
            }
        }
    }
}
