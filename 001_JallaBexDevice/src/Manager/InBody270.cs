/*
 * Runs one measurement session on a serially attached device, passing data between the device and
 * the REST server over a framed byte protocol. StartMeasurement gets a session id from the server,
 * keeps it in sessionResult and starts polling. Each Poll writes the one packet queued by
 * SchedulePacket, and Process cuts the incoming bytes into frames that ProcessResponse routes by
 * command byte. The replies to state requests drive a loop: ask again while idle or measuring,
 * send personal data from the server when the device asks for it, then fetch the results and post
 * them to the server. sessionResult marks a session as running until ShutdownPolling clears it and
 * reports any errors it collected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using RestSharp;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
  public static class Biospace
  {
    public class InBody270 : PollingDevice, IMeasureDevice
    {
      /// <summary>
      /// Passed to StartPolling when a session starts; StopTimeout is called once the device first
      /// reports a state other than idle.
      /// </summary>
      private static readonly TimeSpan idleTimeout = TimeSpan.FromSeconds(30);

      private static readonly Encoding encoding = Encoding.ASCII;

      /// <summary>
      /// One-slot outbox guarded by lockPacket: SchedulePacket overwrites it and Poll sends and
      /// clears it, so at most one packet goes out per poll and an unsent packet is replaced by a
      /// newer one.
      /// </summary>
      private Packet nextPacket;

      /// <summary>
      /// Set when the server grants a session and cleared by ShutdownPolling; while it is set
      /// StartMeasurement refuses to start, and it collects the error keys that are reported at
      /// shutdown.
      /// </summary>
      private SessionEventDto sessionResult;


      public InBody270(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client,
        long id, string name, int requestTimeout) : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, 250)
      {
      }


      public bool StartMeasurement(Command command)
      {
        var isSuccess = false;
        var sessionEvent = new SessionEventDto
        {
          DeviceId = Id,
          CommandId = command.Id
        };

        // A session is still running, so no new session is requested and only the error event
        // below is sent.
        if (sessionResult != null)
        {
          sessionEvent.AddError("errormessage.device.weighing.in.progress");
        }
        else
        {
          var request = CreateRequest("/rest-api/device/inbody/session", Method.GET);
          request.AddQueryParameter("deviceId", Id.ToString());
          Exception httpRequestException = null;
          // Any request exception is captured instead of thrown, so the failure branch can log it
          // or hand it to emergency mode; a failed call yields null.
          var sessionResponse = Try.Of(() => Execute<SessionResponseDto>(request)).Handle<Exception>(ex => { httpRequestException = ex; })
            .Get(null);

          if (sessionResponse != null)
          {
            // Reset so that the first idle reply counts as still waiting rather than as an aborted
            // measurement.
            currentState = STATE_IDLE;
            sessionResult = sessionEvent;
            sessionEvent.SessionId = sessionResponse.SessionId;

            // The first state query is queued before polling starts, so the first Poll has
            // something to send.
            SchedulePacket(CreateStateRequest());
            // ShutdownPolling runs however the polling task ends, and it is what releases
            // sessionResult.
            StartPolling(idleTimeout)
              .ContinueWith(t => ShutdownPolling(t));

            isSuccess = true;
          }
          else
          {
            var msg = "Error retrieving session from server!";
            sessionEvent.AddError("errormessage.device.session.not.found");
            // Returns at once, so the error event built above is not sent on this path.
            if (IsHandledByEmergencyMode(httpRequestException)) {
              return HandleEmergencyMode();
            } else if (httpRequestException == null)
            {
              logger.Warn(msg);
            }
            else
            {
              logger.Error(msg, httpRequestException);
            }
          }
        }

        // The event is sent synchronously. The result becomes true when the server accepts the
        // error event; if sending fails, it depends on emergency-mode handling.
        if (sessionEvent.HasErrors)
        {
          SendEventAsync(sessionEvent,
            response => { isSuccess = true; },
            errors =>
            {
              errors.ForEach(e => logger.Error(e.Message));
              isSuccess = IsHandledByEmergencyMode(errors) ? HandleEmergencyMode() : false;
            }).Wait();
        }

        return isSuccess;
      }

      /// <summary>
      /// Called on each polling tick; the lock makes the send-and-clear atomic against
      /// SchedulePacket calls made while replies are processed.
      /// </summary>
      protected override void Poll(CancellationToken cancellationToken)
      {
        lock (lockPacket)
        {
          if (nextPacket != null)
          {
            Send(nextPacket);
            nextPacket = null;
          }
        }
      }

      /// <summary>
      /// Takes and clears sessionResult first, so a new StartMeasurement can begin. An event is
      /// sent only when errors were collected, and a faulted task adds a generic error.
      /// </summary>
      protected override void ShutdownPolling(Task task)
      {
        base.ShutdownPolling(task);

        var sessionEvent = sessionResult;
        sessionResult = null;

        if (sessionEvent != null)
        {
          if (task.Exception != null)
          {
            sessionEvent.AddError("errormessage.device.unknown.error");
          }

          if (sessionEvent.HasErrors)
          {
            SendEventAsync(sessionEvent, errors =>
            {
              errors.ForEach(e => logger.Error(e.Message));
            }).Wait();
          }
        }
      }

      protected override void Process()
      {
        // Handles every complete frame in the buffer; bytes after the last FRAME_END wait for the
        // next read. Example: FRAME_START, COMMAND_REQUEST_STATE, STATE_MEASURING, FRAME_END gives
        // messageLength 4, the command at index 1 and one content byte copied from index 2.
        while (buffer.Contains(FRAME_END))
        {
          // A frame must begin at the head of the buffer; stray leading bytes throw instead of
          // being skipped.
          if (buffer[0] != FRAME_START)
          {
            throw new Exception("Invalid message format!");
          }

          var messageLength = buffer.IndexOf(FRAME_END) + 1;
          var message = buffer.GetRange(0, messageLength).ToArray();
          if (logger.IsVerboseEnabled())
          {
            logger.Verbose("<< " + message.ToHexString(string.Empty, " "));
          }

          buffer.RemoveRange(0, messageLength);

          var command = message[1];
          // Leaves out the start, command and end bytes; a frame made of only those three gives
          // null content.
          var contentLength = messageLength - 3;
          byte[] content = null;
          if (contentLength > 0)
          {
            content = new byte[contentLength];
            Array.Copy(message, 2, content, 0, contentLength);
          }

          ProcessResponse(command, content);
        }
      }

      private void ProcessResponse(byte command, byte[] content)
      {
        // Command bytes not listed here are ignored.
        switch (command)
        {
          case COMMAND_REQUEST_STATE:
            ProcessStateResponse(content);
            break;
          case COMMAND_SEND_PERSONAL_DATA:
            ProcessPersonalDataResponse();
            break;
          case COMMAND_REQUEST_RESULTS:
            ProcessResultsResponse(content);
            break;
        }
      }

      private void ProcessStateResponse(byte[] content)
      {
        // content[0] is the device state. The previous state decides whether an idle reply means
        // still waiting or aborted.
        var previousState = currentState;
        currentState = content[0];

        if (currentState == STATE_IDLE)
        {
          // Idle after idle means the measurement has not begun, so the state is requested again.
          // Idle after any other state ends the session as aborted.
          if (previousState == STATE_IDLE)
          {
            if (logger.IsVerboseEnabled())
            {
              logger.Verbose("Device idle, retry!");
            }

            SchedulePacket(CreateStateRequest());
          }
          else
          {
            logger.Warn("Invalid state change! Measurement aborted? Stopping...");
            sessionResult.AddError("errormessage.device.weighing.aborted");
            StopPolling();
          }

          return;
        }

        // Reached only for states other than idle.
        StopTimeout();

        if (currentState == STATE_FINISHED)
        {
          SchedulePacket(CreateResultsRequest());
        }
        else if (currentState == STATE_WAITING_FOR_PERSONAL_DATA)
        {
          // Gets gender, height and age for the session from the server, to answer the device's
          // request for personal data.
          var request = CreateRequest("/rest-api/device/inbody/measure", Method.POST);
          request.AddBody(new MeasureRequestDto
          {
            SessionId = sessionResult.SessionId
          });

          Exception httpRequestException = null;
          var measureResponse = Try.Of(() => Execute<MeasureResponseDto>(request)).Handle<Exception>(ex =>
          {
            httpRequestException = ex;
          }).Get(null);

          if (measureResponse != null)
          {
            const string decimalSeparator = ".";
            const string gender_male = "M";
            const string gender_female = "F";

            // The fixed "." separator keeps the text independent of the current culture. Example:
            // Height 175 becomes "175.0" and Age 42 becomes "42.0", while a height of 172.46 gives
            // "172.46", six characters, which CreatePersonalDataRequest rejects with an
            // ArgumentException.
            var numberFormat = new NumberFormatInfo { NumberDecimalSeparator = decimalSeparator };

            // Any gender other than Female is sent as "M".
            var gender = measureResponse.Gender == Gender.Female ? gender_female : gender_male;
            var height = string.Format(numberFormat, "{0:0.0#}", measureResponse.Height);
            var age = string.Format(numberFormat, "{0:0.0#}", measureResponse.Age);

            SchedulePacket(CreatePersonalDataRequest(sessionResult.SessionId, gender, height, age));
          }
          else
          {
            var msg = "Error retrieving personal data from server!";
            sessionResult.AddError("errormessage.measurement.not.found");
            if (httpRequestException == null)
            {
              logger.Warn(msg);
            }
            else
            {
              logger.Error(msg, httpRequestException);
            }

            StopPolling();
          }
        }
        else if (currentState == STATE_MEASURING)
        {
          if (logger.IsVerboseEnabled())
          {
            logger.Verbose("Device busy, retry!");
          }

          SchedulePacket(CreateStateRequest());
        }
        else
        {
          logger.Warn("Unhandled state: " + currentState.ToHexString("0x"));
        }
      }

      /// <summary>
      /// After the device answers the personal data, the state is polled again.
      /// </summary>
      private void ProcessPersonalDataResponse()
      {
        SchedulePacket(CreateStateRequest());
      }

      private void ProcessResultsResponse(byte[] content)
      {
        var deviceId = sessionResult.DeviceId;
        var commandId = sessionResult.CommandId;

        // The payload is ASCII split on DATA_SEPERATOR; field 1 must match the session id, so a
        // payload of A, S1, … parts gives results[1] == "S1".
        var results = encoding.GetString(content).Split((char)DATA_SEPERATOR);

        if (results[1] != sessionResult.SessionId)
        {
          throw new Exception("Wrong session object received.");
        }

        // Polling stops before the upload, so the session ends even if posting fails; that failure
        // is only logged.
        StopPolling();

        var dto = new ResultsRequestDto
        {
          DeviceId = deviceId,
          CommandId = commandId,
          SessionId = results[1],
          Results = results
        };

        var request = CreateRequest("/rest-api/device/inbody/result", Method.POST);
        request.AddBody(dto);
        try
        {
          Execute(request);
        }
        catch (Exception e)
        {
          logger.Error("Error while sending results!", e);
        }
      }

      private void SchedulePacket(Packet nextPacket)
      {
        lock (lockPacket)
        {
          this.nextPacket = nextPacket;
        }
      }

      private void Send(Packet command)
      {
        // Start, command and end bytes plus any data. A packet with 16 data bytes becomes a
        // 19-byte frame, with the data from index 2 and FRAME_END at index 18.
        var requestLength = 3;
        if (command.Data != null && command.Data.Length > 0)
        {
          requestLength += command.Data.Length;
        }

        var request = new byte[requestLength];
        request[0] = FRAME_START;
        request[1] = command.Command;
        if (command.Data != null && command.Data.Length > 0)
        {
          Array.Copy(command.Data, 0, request, 2, command.Data.Length);
        }
        request[requestLength - 1] = FRAME_END;

        if (logger.IsVerboseEnabled())
        {
          logger.Verbose(">> " + request.ToHexString(string.Empty, " "));
        }

        client.Write(request);
      }

      private static Packet CreateStateRequest()
      {
        return new Packet(COMMAND_REQUEST_STATE);
      }

      /// <summary>
      /// Lengths are checked before encoding: the id may have at most 14 characters. Each field,
      /// the last included, is followed by DATA_SEPERATOR, so id "S1", gender "F", height "165.5"
      /// and age "30.0" give 3+2+6+5 = 16 data bytes.
      /// </summary>
      private static Packet CreatePersonalDataRequest(string id, string gender, string height, string age)
      {
        if (id.Length > 14)
        {
          throw new ArgumentException("Id must be not more than 14 characters in length.", nameof(id));
        }
        if (gender.Length != 1)
        {
          throw new ArgumentException("Gender must be exactly 1 character in length.", nameof(gender));
        }
        if (height.Length > 5)
        {
          throw new ArgumentException("Height must be not more than 5 characters in length.", nameof(height));
        }
        if (age.Length > 4)
        {
          throw new ArgumentException("Age must be not more than 4 characters in length.", nameof(age));
        }

        var data = new List<byte>();
        data.AddRange(encoding.GetBytes(id));
        data.Add(DATA_SEPERATOR);
        data.AddRange(encoding.GetBytes(gender));
        data.Add(DATA_SEPERATOR);
        data.AddRange(encoding.GetBytes(height));
        data.Add(DATA_SEPERATOR);
        data.AddRange(encoding.GetBytes(age));
        data.Add(DATA_SEPERATOR);

        return new Packet(COMMAND_SEND_PERSONAL_DATA, data.ToArray());
      }

      private static Packet CreateResultsRequest()
      {
        return new Packet(COMMAND_REQUEST_RESULTS);
      }

      [DataContract]
      private class SessionResponseDto
      {
        [DataMember(Name = "session")]
        public string SessionId { get; set; }
      }

      [DataContract]
      private class SessionEventDto : DeviceCommandEventDto
      {
        [DataMember(Name = "session")]
        public string SessionId { get; set; }

        public override string Url => "/rest-api/device/inbody/session";
      }

      [DataContract]
      private class MeasureRequestDto
      {
        [DataMember(Name = "session")]
        public string SessionId { get; set; }
      }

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

        [DataMember(Name = "results")]
        public string[] Results { get; set; }
      }

      /// <summary>
      /// Command byte plus optional payload without framing; Send adds the start and end bytes.
      /// </summary>
      private sealed class Packet
      {
        public readonly byte Command;

        public readonly byte[] Data;

        public Packet(byte command)
        {
          this.Command = command;
          this.Data = null;
        }

        public Packet(byte command, byte[] data)
        {
          this.Command = command;
          this.Data = data;
        }
      }

      #region - Communication protocol  -

      private const byte FRAME_START = 0x02;

      private const byte FRAME_END = 0x03;

      private const byte DATA_SEPERATOR = 0x1B;

      private const byte COMMAND_REQUEST_STATE = 0x63;

      private const byte COMMAND_REQUEST_RESULTS = 0x64;

      private const byte COMMAND_SEND_PERSONAL_DATA = 0x75;

      private const byte STATE_IDLE = 0x30;

      private const byte STATE_WAITING_FOR_PERSONAL_DATA = 0x31;

      private const byte STATE_MEASURING = 0x32;

      private const byte STATE_FINISHED = 0x33;

      private readonly object lockPacket = new object();

      /// <summary>
      /// Starts idle and is set back to idle at each successful session start.
      /// </summary>
      private byte currentState = STATE_IDLE;
      #endregion
    }
  }
}
