/*
 * Talks to a manager unit over the inherited client connection for up to 128 addressed
 * controllers. It keeps a local state record for each controller and reports those records to a
 * REST server. Every exchange goes through Send, which appends a checksum or CRC, records the
 * request in lastRequest and writes the frame; Process later cuts the reply out of the receive
 * buffer and wakes the waiting caller through the request's handle. Start reads versions and the
 * initial status, then Poll repeatedly reads the status block, turns reported bytes into local
 * transitions and pushes changes with SendStatus. Server commands start sessions and clear the
 * Dirty state, always taking the controllers lock before lockPolling so only one exchange is in
 * flight at a time.
 */
using Newtonsoft.Json;
using NodaTime;
using RestSharp;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;

namespace JallaBex.Device.Manager
{
    /// <summary>
    /// Serves only as the container for the nested Manager device type.
    /// </summary>
    public static class TMax
    {
        /// <summary>
        /// Polling device whose state lives in the controllers list. Controller records are read
        /// and changed under a lock on that list, and bus exchanges made once polling runs happen
        /// under lockPolling.
        /// </summary>
        public class Manager : PollingDevice
        {
            /// <summary>
            /// Builds one controller record per benefit assignment from its Address parameter,
            /// rejecting any value outside 1 to 128, and sorts the records by address. The 250 is
            /// passed to the base polling device unchanged. Two assignments with the same address
            /// are not rejected here, but a later Single lookup for that address would throw.
            /// </summary>
            public Manager(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, List<DeviceBenefitAssignmentDto> benefitAssignments)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, 250)
            {
                // Serializes bus exchanges; Send explains why only one may be outstanding.
                lockPolling = new object();
                controllers = benefitAssignments
                    .Select(assignment => new ControllerDto
                    {
                        Address = Argument.VerifyRange(nameof(ControllerDto.Address), assignment.Parameters.GetValue<byte>(nameof(ControllerDto.Address)), (byte) 1, (byte) 128),
                        BenefitId = assignment.BenefitId,
                        Configurations = assignment.Parameters
                    })
                    .OrderBy(c => c.Address)
                    .ToList();
            }

            #region Response Handling
            /// <summary>
            /// The one outstanding request that Process matches incoming bytes against. It is
            /// volatile because Send writes it on the caller's thread while Process reads and
            /// clears it as data arrives. While it is null, Process leaves incoming bytes in the
            /// buffer.
            /// </summary>
            private volatile Request lastRequest;
            /// <summary>
            /// Fixed in size after construction. The list itself is also the lock object that
            /// guards every controller record.
            /// </summary>
            private readonly List<ControllerDto> controllers;

            /// <summary>
            /// Lower bound checked in StartSession, so a shorter request fails before the server is
            /// asked for authorization.
            /// </summary>
            private static readonly TimeSpan MinDuration = TimeSpan.FromMinutes(2);

            /// <summary>
            /// Copies the list under the lock so the event serializes a stable set of records, then
            /// blocks until the request completes. Server errors are only logged and never thrown
            /// to the caller.
            /// </summary>
            public void SendStatus()
            {
                var statusDto = new StatusEventDto();

                lock (controllers)
                    statusDto.Status = new List<ControllerDto>(controllers);

                SendEventAsync(statusDto, errors => errors.ForEach(e => logger.Error(e.Message))).Wait();
            }

            /// <summary>
            /// Asks the server to authorize the selection and, if it does, starts the controller on
            /// the device. It always ends by sending a usage event that carries either the new
            /// state or error codes. Failures become error codes in that event instead of
            /// propagating. They also clear controller, so the server's reply cannot stamp a start
            /// time on a controller that never started.
            /// </summary>
            public void StartSession(StartSessionCommand command)
            {
                // CommandId ties the usage event to the command that triggered it.
                var eventDto = new UsageEventDto
                {
                    CommandId = command.Id
                };

                // Declared outside the try so the final usage callback can still read them after
                // any exception.
                ControllerDto controller = null;
                var duration = TimeSpan.Zero;
                var delay = TimeSpan.Zero;
                long? productId = null;

                try
                {
                    var address = command.GetValue<byte>("address");
                    var customerId = command.GetValue<long>("customerId");
                    // Optional; it is copied onto the usage event only on success.
                    var createdUserId = command.TryGetValue<long?>("createdUserId");

                    // The command gives whole seconds. For example, 1200 yields 20 minutes and
                    // passes, while 90 yields 1.5 minutes and is rejected.
                    duration = TimeSpan.FromSeconds(command.GetValue<uint>("duration"));
                    if (duration < MinDuration)
                        throw new InvalidOperationException($"Duration must be at least {(int)MinDuration.TotalMinutes} minutes!");

                    // When a product variant is present, no duration goes to the server and no end
                    // time is computed later. The duration still sets the minutes in the device
                    // start frame.
                    productId = command.TryGetValue<long?>("productVariantId");
                    if (productId != null)
                        logger.DebugFormat("Selected product '{0}' for customer '{1}'", productId, customerId);
                    else
                        logger.DebugFormat("Selected duration '{0}' for customer '{1}'", duration.TotalSeconds, customerId);

                    // Set before authorization so the customer appears on the usage event even
                    // when authorization fails.
                    eventDto.CustomerId = customerId;

                    var isAuthorized = false;

                    // The duration is sent only when no product variant is selected, serialized as
                    // whole seconds.
                    var usageRequestDto = new SelectionRequestDto
                    {
                        Address = address,
                        CustomerId = customerId,
                        Duration = productId == null ? (TimeSpan?)duration : null
                    };

                    // Blocks until the server answers. On any error isAuthorized stays false and
                    // each error code is copied into the usage event, so a refused selection never
                    // touches the device.
                    SendEventAsync<SelectionResponseDto>(usageRequestDto,
                        response => { isAuthorized = response.IsAuthorized; },
                        errors =>
                        {
                            isAuthorized = false;
                            errors.ForEach(error =>
                            {
                                logger.Error(error.Message);
                                eventDto.AddError(error.Code);
                            });
                        }).Wait();

                    // When not authorized, controller stays null and the usage event goes out with
                    // only the command id, customer id and any errors.
                    if (isAuthorized)
                    {
                        lock (controllers)
                        {
                            // Single throws if the address is not configured, which the generic
                            // catch reports as an unknown error.
                            controller = controllers.Single(c => c.Address == address);
                            // Any local state other than Off blocks a second session. That
                            // includes Started, which covers the gap between the start command and
                            // the device's first report.
                            if (controller.Status != ControllerStatus.Off)
                                throw new ErrorResponseException("errormessage.device.concurrent.usage");

                            // Each setting takes the first value present from the command
                            // parameter, then the controller's configuration entry, then a
                            // default. For example, no delay parameter and PreActiveTime 30 give a
                            // 30 second delay; with neither present the delay is zero.
                            delay = command.TryGetValue<int?>("delay").Or(() => controller.TryGetValue<int?>("PreActiveTime"))
                                                                                                   .Map(value => TimeSpan.FromSeconds(value))
                                                                                                   .OrElse(TimeSpan.Zero);
                            var mode = command.TryGetValue<OperationMode?>("mode")
                                              .Or(() => controller.TryGetValue<OperationMode?>("Mode"))
                                              .OrElse(OperationMode.StartTimerEnergizeAfterDelay);
                            var facial = command.TryGetValue<bool?>("facial")
                                                .Or(() => controller.TryGetValue<bool?>("WithFacialArea"))
                                                .OrElse(false);
                            // Here and in ResetDirty, lockPolling is taken inside the controllers
                            // lock. Poll releases lockPolling before taking controllers, so the
                            // two locks are never nested in the opposite order.
                            lock (lockPolling)
                            {
                                //  Check device status
                                var type = Send(CreateReportDeviceType())
                                    .WaitForResult(client.ReadTimeout)
                                    .ReadByte(controller.DataIndex);
                                // The type block holds one byte per controller at Address - 1. A
                                // value of 0xF1 or above is treated as no device at that address,
                                // and the session fails before any start frame is sent.
                                if (type >= 0xF1)
                                    throw new InvalidOperationException($"Device '{address}' is not connected or does not exist! (result={type})");

                                //  Start session
                                if (productId != null)
                                    logger.DebugFormat("Starting session on device '{0}' for customer '{1}' and product '{2}' with delay '{3}'", address, customerId, productId.Value, delay.TotalSeconds);
                                else
                                    logger.DebugFormat("Starting session on device '{0}' for customer '{1}' and duration '{2}' with delay '{3}'", address, customerId, duration.TotalSeconds, delay.TotalSeconds);
                                // Unlike the reads, this waits a fixed 10 * 1000 on the handle
                                // rather than the client's read timeout. Any reply other than the
                                // exact acknowledge frame fails the session.
                                var response = Send(CreateStartDevice(address, mode, duration, delay, facial)).WaitForResult(10 * 1000);
                                if (!response.IsAcknowledged())
                                    throw new Exception("Command returned an error!");
                            }

                            // Started is a local state only, since 256 cannot arrive as a status
                            // byte. Poll keeps it until the device reports a later state and the
                            // server has supplied StartTime. The stopwatch counts from this
                            // acknowledged start so the delay phase can be measured later.
                            controller.Status = ControllerStatus.Started;
                            controller.Stopwatch = CreateStopwatch();

                            eventDto.Address = address;
                            eventDto.CreatedUserId = createdUserId;
                            if (productId == null)
                                eventDto.Duration = duration;
                            // Snapshot taken inside the lock. Its time fields are still empty
                            // because StartTime arrives only with the server's reply.
                            eventDto.Status = new List<ControllerDto>(controllers);
                        }
                    }
                }
                catch (ErrorResponseException exception)
                {
                    // Known error codes are logged only at verbose level, since they are reported
                    // back to the server in the usage event anyway.
                    if (logger.IsVerboseEnabled())
                        logger.Error("Error starting session!", exception);
                    eventDto.AddError(exception.Code);
                    controller = null;
                }
                catch (Exception exception)
                {
                    logger.Error("Error starting session!", exception);
                    // Unknown failures, including a failed address lookup, a missing device and a
                    // missing acknowledge, all map to this one generic code.
                    eventDto.AddError("errormessage.device.unknown.error");
                    controller = null;
                }

                // Sent in every case. When controller is still set, the session values and the
                // server's usage time are copied onto it, which ends Poll's wait for StartTime.
                SendEventAsync<UsageResponseDto>(eventDto,
                    response =>
                    {
                        if (controller != null)
                        {
                            controller.Delay = delay;
                            controller.Duration = duration;
                            controller.ProductId = productId;
                            controller.StartTime = response.UsageTime;
                        }
                    },
                    errors => errors.ForEach(e => logger.Error(e.Message))).Wait();
            }

            /// <summary>
            /// Only valid while the local record is Dirty. It sends the stop frame for that address
            /// and requires an acknowledge, but does not change the local status itself; the next
            /// poll that reads a different status byte moves the record on. Failures are thrown to
            /// the calling command rather than reported to the server.
            /// </summary>
            public void ResetDirty(ResetDirtyCommand command)
            {
                lock (controllers)
                {
                    var address = command.GetValue<byte>("address");
                    var controller = controllers.Single(c => c.Address == address);
                    if (controller.Status != ControllerStatus.Dirty)
                        throw new Exception($"Invalid state! (state={controller.Status})");

                    lock (lockPolling)
                    {
                        //  Stop session
                        logger.DebugFormat("Reset 'Dirty' state for device '{0}'", address);
                        var response = Send(CreateStopDevice(address)).WaitForResult(10 * 1000);
                        if (!response.IsAcknowledged())
                            throw new Exception("Error stopping session!");
                    }
                }
            }

            /// <summary>
            /// Local record per controller. The DataMember fields form the status JSON sent to the
            /// server, while Delay, Duration and Stopwatch stay local and feed the end time
            /// calculation.
            /// </summary>
            [DataContract]
            private class ControllerDto
            {
                /// <summary>
                /// New records start Off; Start replaces this with the status read from the device.
                /// </summary>
                public ControllerDto()
                {
                    Status = ControllerStatus.Off;
                }

                [DataMember(Name = "address")]
                public byte Address { get; set; }
                /// <summary>
                /// Zero-based slot in the per-controller response blocks. The 1 to 128 address
                /// range keeps it within 0 to 127.
                /// </summary>
                internal int DataIndex => Address - 1;

                [DataMember(Name = "benefitId")]
                public long BenefitId { get; set; }

                [DataMember(Name = "productVariantId")]
                public long? ProductId { get; set; }

                [DataMember(Name = "configurations")]
                public Dictionary<string, object> Configurations { get; set; }

                /// <summary>
                /// These read the assignment's configuration and supply the fallbacks for delay,
                /// mode and facial area in StartSession.
                /// </summary>
                internal TResult GetValue<TResult>(string key) => Configurations.GetValue<TResult>(key);
                internal TResult TryGetValue<TResult>(string key, TResult defaultValue = default(TResult)) => Configurations.TryGetValue(key, defaultValue);
                internal TResult TryGetValue<TResult>(string key, Func<TResult> defaultSupplier) => Configurations.TryGetValue(key, defaultSupplier);

                [DataMember(Name = "status")]
                public ControllerStatus Status { get; set; }

                /// <summary>
                /// Stored as a UTC zoned string so it serializes in that form. The property
                /// converts to and from DateTime and turns local values into UTC before formatting.
                /// </summary>
                [DataMember(Name = "startDateTime")]
                private string startTime;
                public DateTime? StartTime
                {
                    get { return startTime != null ? ZonedDateTimeUtils.Parse(startTime) : (DateTime?)null; }
                    set { startTime = value.HasValue ? ZonedDateTimeUtils.Format(value.Value.ToUniversalTime(), DateTimeZone.Utc) : null; }
                }

                /// <summary>
                /// Uses the same UTC string storage as StartTime. It stays null while paused and
                /// for product sessions.
                /// </summary>
                [DataMember(Name = "endDateTime")]
                private string endTime;
                public DateTime? EndTime
                {
                    get { return endTime != null ? ZonedDateTimeUtils.Parse(endTime) : (DateTime?)null; }
                    set { endTime = value.HasValue ? ZonedDateTimeUtils.Format(value.Value.ToUniversalTime(), DateTimeZone.Utc) : null; }
                }

                /// <summary>
                /// Holds the configured delay until StartDuration replaces it with the measured
                /// time from the start acknowledge to the device reporting On.
                /// </summary>
                internal TimeSpan? Delay { get; set; }
                internal TimeSpan? Duration { get; set; }
                /// <summary>
                /// Starts on the start acknowledge, is zeroed when the duration begins, then
                /// accumulates paused time; Reset sets it to null.
                /// </summary>
                internal Stopwatch Stopwatch { get; set; }

                /// <summary>
                /// Called when the device first reports Delay after a start. The end time then
                /// marks when the delay should finish. For example, StartTime T, 3 s elapsed since
                /// the acknowledge and a 60 s delay give T + 63 s.
                /// </summary>
                internal void StartDelay()
                {
                    // Without the server's start time no end can be computed, so the status is
                    // left unchanged; Poll checks for this before calling.
                    if (!StartTime.HasValue)
                        return;

                    var endDateTime = StartTime.Value + Stopwatch.Elapsed;
                    if (Delay != null)
                        endDateTime = endDateTime.Add(Delay.Value);

                    if (ProductId == null)
                        EndTime = endDateTime;

                    Status = ControllerStatus.Delay;
                }

                /// <summary>
                /// Called when the device reports On. From Started or Delay, the time measured
                /// since the acknowledge becomes Delay and the stopwatch is zeroed; from Paused,
                /// the stopwatch stops while still holding the total paused time. The end is
                /// StartTime + stopwatch + Delay + Duration. For example, a 65 s measured delay and
                /// 20 min give T + 21 min 5 s, and a later 2 min pause moves the end to T + 23 min
                /// 5 s.
                /// </summary>
                internal void StartDuration()
                {
                    if (!StartTime.HasValue)
                        return;

                    // Elapsed must be read before the reset below, otherwise the measured delay
                    // would be zero.
                    if (Status == ControllerStatus.Started || Status == ControllerStatus.Delay)
                        Delay = Stopwatch.Elapsed;

                    //  Reset stopwatch
                    if (Status == ControllerStatus.Started || Status == ControllerStatus.Delay)
                        Stopwatch.Reset();
                    else
                        Stopwatch.Stop();

                    var endDateTime = StartTime.Value + Stopwatch.Elapsed;
                    if (Delay != null)
                        endDateTime = endDateTime.Add(Delay.Value);

                    if (Duration != null)
                        endDateTime = endDateTime.Add(Duration.Value);

                    if (ProductId == null)
                        EndTime = endDateTime;

                    Status = ControllerStatus.On;
                }

                /// <summary>
                /// Restarts the stopwatch, which StartDuration left stopped, so paused time adds to
                /// that of earlier pauses. The end time is cleared because it is unknown until the
                /// device resumes.
                /// </summary>
                internal void Pause()
                {
                    Stopwatch.Start();
                    Status = ControllerStatus.Paused;
                    EndTime = null;
                }

                /// <summary>
                /// Clears all session data and sets the given state. Poll uses it for Off, Dirty,
                /// Cooling and any change it does not handle.
                /// </summary>
                internal void Reset(ControllerStatus status)
                {
                    Delay = null;
                    Duration = null;
                    ProductId = null;
                    Status = status;
                    Stopwatch = null;
                    StartTime = null;
                    EndTime = null;
                }
            }

            /// <summary>
            /// Carries the full controller list; SendStatus sends it with PUT to the status path.
            /// </summary>
            [DataContract]
            private class StatusEventDto : DeviceEventDto
            {
                [DataMember(Name = "status")]
                public List<ControllerDto> Status { get; set; }

                public override Method Method => Method.PUT;

                public override string Url => "/rest-api/device/tmax/manager/status";
            }

            /// <summary>
            /// Authorization request that StartSession sends before the device is touched; the
            /// address is serialized as controllerId.
            /// </summary>
            [DataContract]
            private class SelectionRequestDto : DeviceEventDto
            {
                [DataMember(Name = "controllerId")]
                public byte Address { get; set; }

                [DataMember(Name = "customerId")]
                public long CustomerId { get; set; }

                /// <summary>
                /// Serialized as whole seconds, with fractions truncated; null when a product
                /// variant is selected.
                /// </summary>
                [DataMember(Name = "duration")]
                private int? duration;
                public TimeSpan? Duration
                {
                    get { return duration == null ? (TimeSpan?)null : TimeSpan.FromSeconds(duration.Value); }
                    set { duration = value == null ? (int?)null : (int)value.Value.TotalSeconds; }
                }

                public override string Url => "/rest-api/device/tmax/manager/selection";
            }

            /// <summary>
            /// Reply to the selection request; only IsAuthorized is read.
            /// </summary>
            [DataContract]
            private class SelectionResponseDto
            {
                [DataMember(Name = "isAuthorized")]
                public bool IsAuthorized { get; set; }
            }

            /// <summary>
            /// Result of a start command, sent whether the start succeeded or not. CommandId and
            /// errors come from the base type, while Address and Status are filled only on success.
            /// </summary>
            [DataContract]
            private class UsageEventDto : DeviceCommandEventDto
            {
                [DataMember(Name = "controllerId")]
                public byte Address { get; set; }

                [DataMember(Name = "customerId")]
                public long CustomerId { get; set; }

                [DataMember(Name = "createdUserId")]
                public long? CreatedUserId { get; set; }

                /// <summary>
                /// Whole seconds, as in the selection request; left null for product sessions.
                /// </summary>
                [DataMember(Name = "duration")]
                private int? duration;
                public TimeSpan? Duration
                {
                    get { return duration == null ? (TimeSpan?)null : TimeSpan.FromSeconds(duration.Value); }
                    set { duration = value == null ? (int?)null : (int)value.Value.TotalSeconds; }
                }

                /// <summary>
                /// Snapshot of all controllers taken at the successful start.
                /// </summary>
                [DataMember(Name = "status")]
                public List<ControllerDto> Status { get; set; }

                public override string Url => "/rest-api/device/tmax/manager/usage";
            }

            /// <summary>
            /// Server reply to the usage event; its time becomes the controller's StartTime.
            /// </summary>
            [DataContract]
            private class UsageResponseDto
            {
                [DataMember(Name = "usageDateTime")]
                private string usageTime;

                public DateTime UsageTime => ZonedDateTimeUtils.Parse(usageTime);
            }

            /// <summary>
            /// Values up to 97 are cast directly from a device status byte. Started is 256, so it
            /// can never come from the device and marks a start the device has not yet reported. A
            /// byte without a name still casts and ends up in Poll's unhandled branch, as do the
            /// error values.
            /// </summary>
            private enum ControllerStatus : ushort
            {
                Off             = 0,
                Delay           = 1,
                Paused          = 2,
                On              = 3,
                Dirty           = 4,
                Cooling         = 5,
                ErrorEEPROM     = 91,
                ErrorSenseOff   = 92,
                ErrorSenseOn    = 93,
                ErrorMaxTime    = 94,
                ErrorChecksum   = 96,
                ErrorCommunication = 97,

                //  Command response codes
                Started = 256,
            }

            /// <summary>
            /// Written as the mode byte of the start frame. When the facial area is used, 128 is
            /// added, and only values 0 and 1 are accepted.
            /// </summary>
            private enum OperationMode : byte
            {
                StartTimerWaitForButtonAfterDelay = 0x00,
                StartTimerEnergizeAfterDelay = 0x01,
                WaitForButton = 0x02,
            }

            /// <summary>
            /// Selector placed in the retrieve-parameter command that ReadDeviceParameter sends
            /// before reading the parameter block.
            /// </summary>
            private enum Parameter : byte
            {
                Time = 0x00,
                DeviceAddress = 0x01,
                BeepMode = 0x02,
                SessionDelayMinutes = 0x03,
                CurrentSense = 0x04,
                SessionCount = 0x05,
                LampHours = 0x06,
                BedHours = 0x07,
                ManualSessionCount = 0x08,
                CleanRoomEnabled = 0x09,
                ManualLockout = 0x0A,
                CoolDownMinutes = 0x0D,
            }
            #endregion

            #region Polling
            private readonly object lockPolling;
            #endregion

            #region Data Handling
            /// <summary>
            /// Preset and polynomial of the MSB-first CRC-16 appended to data requests.
            /// </summary>
            private const ushort CRC_PRESET = 0xFFFF;
            private const ushort CRC_POLYNOM = 0x1021;

            /// <summary>
            /// Filler for frame bytes that carry no value.
            /// </summary>
            private const byte NOT_USED = 0;

            /// <summary>
            /// The only reply that counts as success for a command; IsAcknowledged requires all
            /// three bytes to match exactly.
            /// </summary>
            private static readonly byte[] RESPONSE_ACKNOWLEDGE = { 0x06, NOT_USED, 0x06 };

            /// <summary>
            /// Pairs an outgoing frame with the number of reply bytes Process must collect and the
            /// handle the sender waits on. The frame excludes the checksum or CRC, which Send
            /// appends.
            /// </summary>
            private abstract class Request
            {
                public readonly byte[] Data;
                public readonly int ResponseLength;
                public readonly ResultWaitHandle<Response> Handle;

                public Request(byte[] data, int responseLength)
                {
                    Data = data;
                    ResponseLength = responseLength;
                    Handle = new ResultWaitHandle<Response>();
                }
            }

            /// <summary>
            /// Expects a three-byte reply to compare with RESPONSE_ACKNOWLEDGE; the frame is
            /// protected by a one-byte additive checksum.
            /// </summary>
            private sealed class Command : Request
            {
                public Command(byte[] command)
                    : base(command, 3)
                {
                }
            }

            /// <summary>
            /// Expects 6 + 256 + 2 = 264 reply bytes, whose first 6 must echo the request. Process
            /// passes on the remaining 258, and the per-controller reads index into those from
            /// zero.
            /// </summary>
            private sealed class DataRequest : Request
            {
                public DataRequest(byte[] request)
                    : base(request, 6 + 256 + 2)
                {
                }
            }

            /// <summary>
            /// Wraps reply bytes. For data requests these start after the echoed header.
            /// </summary>
            private sealed class Response
            {
                private readonly byte[] data;

                public Response(byte[] data)
                {
                    this.data = data;
                }

                public bool IsAcknowledged()
                {
                    return data.SequenceEqual(RESPONSE_ACKNOWLEDGE);
                }

                public byte ReadByte(int index)
                {
                    return data[index];
                }

                /// <summary>
                /// The index counts 16-bit words, so index 3 reads bytes 6 and 7, low byte first.
                /// </summary>
                public ushort ReadUInt16(int index)
                {
                    return LittleEndianConverter.ToUInt16(data, index * 2, 2);
                }

                /// <summary>
                /// The index counts whole structs. ManagerVersion packs to 8 bytes, so index 7
                /// reads bytes 56 to 63.
                /// </summary>
                public T Read<T>(int index) where T : struct
                {
                    var size = Marshal.SizeOf(typeof(T));
                    return LittleEndianConverter.ToStruct<T>(data, index * size, size);
                }
            }

            /// <summary>
            /// Four little-endian 16-bit version words read straight from the manager version
            /// block; all four zero means no unit in that slot.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            private struct ManagerVersion
            {
                public ushort EPROM;
                public ushort RAM;
                public ushort NetCode;
                public ushort BedRotary;

                public bool IsEmpty => (EPROM == 0) && (RAM == 0) && (NetCode == 0) && (BedRotary == 0);

                /// <summary>
                /// Only the RAM and EPROM words are printed, as Application and Firmware. NetCode
                /// and BedRotary count only toward IsEmpty, so a slot with only those set prints as
                /// an empty string.
                /// </summary>
                public override string ToString()
                {
                    if (IsEmpty)
                        return "<empty>";

                    var versions = new List<string>();
                    if (RAM != 0)
                        versions.Add("Application " + FormatVersion(RAM));
                    if (EPROM != 0)
                        versions.Add("Firmware " + FormatVersion(EPROM));
                    return string.Join("; ", versions);
                }
            }
            #endregion

            #region Calculations and Conversion
            private Stopwatch CreateStopwatch()
            {
                return Stopwatch.StartNew();
            }

            private static ushort CalculateCRC(byte[] buffer)
            {
                return CalculateCRC(buffer, buffer.Length);
            }

            /// <summary>
            /// Processes each byte MSB first: the byte is XORed into the high byte, then eight
            /// shifts follow, with the polynomial XORed in whenever the top bit falls out. No
            /// reflection or final XOR is applied, and an empty buffer returns the 0xFFFF preset.
            /// </summary>
            private static ushort CalculateCRC(byte[] buffer, int length)
            {
                var result = CRC_PRESET;
                for (var i = 0; i < length; i++)
                {
                    result ^= (ushort) (buffer[i] << 8);
                    for (var j = 0; j < 8; j++)
                    {
                        if ((result & 0x8000) != 0)
                            result = (ushort) ((result << 1) ^ CRC_POLYNOM);
                        else
                            result <<= 1;
                    }
                }

                return result;
            }

            private static byte CalculateChecksum(byte[] buffer)
            {
                return CalculateChecksum(buffer, buffer.Length);
            }

            /// <summary>
            /// Sum of the bytes modulo 256, since byte addition wraps. For example, the stop frame
            /// for address 3, C8 1E 03 00 01 00 00, sums to 0xEA.
            /// </summary>
            private static byte CalculateChecksum(byte[] buffer, int length)
            {
                byte result = 0;
                for (var i = 0; i < length; i++)
                    result += buffer[i];

                return result;
            }

            /// <summary>
            /// Reads the value as hundredths: 1234 prints as 12.34 and 105 as 1.05.
            /// </summary>
            private static string FormatVersion(ushort value)
            {
                var major = value / 100;
                var minor = value % 100;
                return $"{major}.{minor:D2}";
            }
            #endregion

            #region Commands and Responses
            /// <summary>
            /// Appends the one-byte checksum for commands or the big-endian CRC for data requests.
            /// It sets lastRequest before writing so that a fast reply is still matched, and a
            /// failed write clears it again so Process does not collect bytes for a frame that was
            /// never sent. A second concurrent Send would replace lastRequest and leave the first
            /// handle unset, which is why callers hold lockPolling or run before polling starts.
            /// </summary>
            private ResultWaitHandle<Response> Send(Request request)
            {
                var message = new List<byte>(request.Data);
                if (request is Command)
                {
                    //  Append checksum
                    message.Add(CalculateChecksum(request.Data));
                }
                else if (request is DataRequest)
                {
                    //  Append CRC
                    message.AddRange(BigEndianConverter.GetBytes(CalculateCRC(request.Data)));
                }
                else
                    throw new ArgumentException("Invalid request!");

                var data = message.ToArray();
                if (logger.IsVerboseEnabled())
                    logger.Verbose(">> " + data.ToHexString(string.Empty, " "));

                try
                {
                    lastRequest = request;
                    client.Write(data);
                }
                catch
                {
                    lastRequest = null;
                    throw;
                }

                return request.Handle;
            }
            #endregion

            #region Polling Commands and Responses
            /// <summary>
            /// Two-step read under a single lockPolling hold, so no poll slips in between selecting
            /// the parameter and reading the parameter block. A missing acknowledge aborts before
            /// the read.
            /// </summary>
            private Response ReadDeviceParameter(Parameter parameter)
            {
                lock (lockPolling)
                {
                    if (!Send(CreateRetrieveParameter(parameter)).WaitForResult(client.ReadTimeout).IsAcknowledged())
                        throw new Exception("Command returned an error!");

                    return Send(CreateReportDeviceParameter()).WaitForResult(client.ReadTimeout);
                }
            }

            /// <summary>
            /// Each report request is a fixed six-byte frame that the reply must echo; only the
            /// shown bytes differ between reports.
            /// </summary>
            private static DataRequest CreateReportDeviceParameter()
            {
                return new DataRequest(new byte[]
                {
                    0x2A, NOT_USED, NOT_USED, 0x8B, 0xB4, NOT_USED
                });
            }

            /// <summary>
            /// Read by Start and by every Poll; the reply has one status byte per controller.
            /// </summary>
            private static DataRequest CreateReportDeviceStatus()
            {
                return new DataRequest(new byte[]
                {
                    0x2A, NOT_USED, NOT_USED, 0x84, 0xB1, NOT_USED
                });
            }

            private static DataRequest CreateReportDeviceTimeInMinutes()
            {
                return new DataRequest(new byte[]
                {
                    0x2A, NOT_USED, NOT_USED, 0x05, 0xB2, NOT_USED
                });
            }

            private static DataRequest CreateReportDeviceTimeInSeconds()
            {
                return new DataRequest(new byte[]
                {
                    0x2A, NOT_USED, NOT_USED, 0x8D, 0xB5, NOT_USED
                });
            }

            /// <summary>
            /// Read by StartSession to check a controller before starting it.
            /// </summary>
            private static DataRequest CreateReportDeviceType()
            {
                return new DataRequest(new byte[]
                {
                    0x2A, NOT_USED, NOT_USED, 0x01, 0xB0, NOT_USED
                });
            }

            /// <summary>
            /// Read once in Start for the per-controller version bytes.
            /// </summary>
            private static DataRequest CreateReportDeviceVersion()
            {
                return new DataRequest(new byte[]
                {
                    0x2A, NOT_USED, NOT_USED, 0x82, 0xB0, NOT_USED
                });
            }

            /// <summary>
            /// Read once in Start; the reply holds eight ManagerVersion slots.
            /// </summary>
            private static DataRequest CreateReportManagerVersion()
            {
                return new DataRequest(new byte[]
                {
                    0x2A, NOT_USED, NOT_USED, 0x8F, 0xB7, NOT_USED
                });
            }

            /// <summary>
            /// Command frame that carries the parameter selector in its third byte.
            /// </summary>
            private Command CreateRetrieveParameter(Parameter parameter)
            {
                return new Command(new byte[]
                {
                   0xC8, 0x1F, (byte)parameter, NOT_USED, NOT_USED, NOT_USED, NOT_USED
                });
            }

            /// <summary>
            /// Start frame with no delay and no facial area.
            /// </summary>
            private Command CreateStartDevice(byte address, OperationMode mode, TimeSpan duration)
            {
                return CreateStartDevice(address, mode, duration, TimeSpan.Zero, false);
            }

            /// <summary>
            /// All checks run before any frame is built: the facial area is allowed only with modes
            /// 0 and 1, and delay and duration may not exceed 255 minutes because each fits one
            /// byte. Minutes are truncated, so a 150 s duration is sent as 2 and a 90 s delay as 1.
            /// </summary>
            private Command CreateStartDevice(byte address, OperationMode mode, TimeSpan duration, TimeSpan delay, bool withFacialArea)
            {
                if ((withFacialArea) && ((byte)mode > (byte) OperationMode.StartTimerEnergizeAfterDelay))
                    throw new ArgumentException($"Mode {mode} not supported with facial area enabled!");

                if (delay.TotalMinutes > byte.MaxValue)
                    throw new ArgumentOutOfRangeException(nameof(delay), $"Delay minutes must not exceed {byte.MaxValue}!");

                if (duration.TotalMinutes > byte.MaxValue)
                    throw new ArgumentOutOfRangeException(nameof(duration), $"Total minutes must not exceed {byte.MaxValue}!");

                // The facial area uses a different command byte and sets the top bit of the mode
                // byte.
                if (withFacialArea)
                    return new Command(new byte[]
                    {
                        0xC8, 0x2A, address, (byte) duration.TotalMinutes, (byte) (128 + (byte) mode), (byte) delay.TotalMinutes, NOT_USED
                    });

                return new Command(new byte[]
                {
                    0xC8, 0x1E, address, (byte) duration.TotalMinutes, (byte) mode, (byte) delay.TotalMinutes, NOT_USED
                });
            }

            /// <summary>
            /// A stop is expressed as a start with zero duration and no delay, which ResetDirty
            /// sends.
            /// </summary>
            private Command CreateStopDevice(byte address)
            {
                return CreateStartDevice(address, OperationMode.StartTimerEnergizeAfterDelay, TimeSpan.Zero);
            }
            #endregion

            #region Asynchronous Processing
            /// <summary>
            /// Version reading is best effort and only warns on failure. An exception from the
            /// status read is not caught here, so it ends Start before polling begins. Statuses are
            /// copied straight from the device without transition handling, and the server is told
            /// before the first poll.
            /// </summary>
            protected override void Start(bool reconnect)
            {
                //  Read device information
                try
                {
                    // Both reads happen before polling starts, so no other exchange can compete
                    // and lockPolling is not taken.
                    var managerVersionResponse = Send(CreateReportManagerVersion()).WaitForResult(client.ReadTimeout);
                    var devicesVersionResponse = Send(CreateReportDeviceVersion()).WaitForResult(client.ReadTimeout);

                    var list = new List<string>();
                    // Slot 0 is the master and slots 1 to 7 are slaves; empty slots are skipped.
                    for (var i = 0; i <= 7; i++)
                    {
                        var version = managerVersionResponse.Read<ManagerVersion>(i);
                        if (version.IsEmpty)
                            continue;

                        if (i == 0)
                            list.Add($"Master ({version})");
                        else
                            list.Add($"Slave #{i} ({version})");
                    }

                    lock (controllers)
                    {
                        foreach (var controller in controllers)
                        {
                            // One version byte per configured controller, read at its data index.
                            var version = devicesVersionResponse.ReadByte(controller.DataIndex);
                            list.Add($"Device #{controller.Address} (Version {version})");
                        }
                    }

                    UpdateDeviceInformation("T-Max Manager " + string.Join(" ", list));
                }
                catch (Exception exception)
                {
                    HandleException(log4net.Core.Level.Warn, "Error determining device information!", exception);
                }

                //  Read status
                var statusResponse = Send(CreateReportDeviceStatus()).WaitForResult(client.ReadTimeout);
                lock (controllers)
                {
                    foreach (var controller in controllers)
                    {
                        var status = statusResponse.ReadByte(controller.DataIndex);
                        controller.Status = (ControllerStatus)status;
                    }
                }

                SendStatus();

                // Polling runs in the background; when that task ends, ShutdownPolling receives
                // it.
                StartPolling().ContinueWith(t => ShutdownPolling(t));
            }

            /// <summary>
            /// Waits for polling to stop before the base closes the connection, so no poll writes
            /// to a closing client; a null return from StopPolling skips the wait.
            /// </summary>
            protected override void Close(bool reconnect)
            {
                StopPolling()?.WaitOne();

                base.Close(reconnect);
            }

            /// <summary>
            /// Reads the status block under lockPolling, releases it, then maps each controller's
            /// reported byte to a transition under the controllers lock. Handled moves are reset on
            /// Off, Started to Delay, On to Paused, Started, Delay or Paused to On, and reset on
            /// Dirty or Cooling. Other changes are logged as unhandled and force the record to the
            /// reported state. The server gets at most one status event per poll, and only when
            /// something changed.
            /// </summary>
            protected override void Poll(CancellationToken cancellationToken)
            {
                try
                {
                    Response statusResponse;

                    var statusChanged = false;

                    lock (lockPolling)
                    {
                        //  Read status
                        statusResponse = Send(CreateReportDeviceStatus()).WaitForResult(client.ReadTimeout);
                    }

                    lock (controllers)
                    {
                        //  Determine changed controller stati
                        foreach (var controller in controllers)
                        {
                            var previousStatus = controller.Status;
                            var currentStatus = (ControllerStatus)statusResponse.ReadByte(controller.DataIndex);
                            if (controller.Status != currentStatus)
                            {
                                if (currentStatus == ControllerStatus.Off)
                                {
                                    // A fresh start keeps its Started state while the device still
                                    // reads Off, instead of being reset.
                                    if (controller.Status == ControllerStatus.Started)
                                        continue;

                                    controller.Reset(ControllerStatus.Off);
                                    statusChanged = true;
                                }
                                else if (currentStatus == ControllerStatus.Delay)
                                {
                                    // A Delay report from any other local state falls through to
                                    // the unhandled branch below.
                                    if (controller.Status == ControllerStatus.Started)
                                    {
                                        // The transition waits until the server's reply sets
                                        // StartTime; continue skips the logging below, so the next
                                        // poll retries it.
                                        if (controller.StartTime == null)
                                            continue;

                                        controller.StartDelay();
                                        statusChanged = true;
                                    }
                                }
                                else if (currentStatus == ControllerStatus.Paused)
                                {
                                    // Only a running session can pause; Paused reported from any
                                    // other state becomes an unhandled change.
                                    if (controller.Status == ControllerStatus.On)
                                    {
                                        controller.Pause();
                                        statusChanged = true;
                                    }
                                }
                                else if (currentStatus == ControllerStatus.On)
                                {
                                    // Started without a StartTime is deferred in the same way as
                                    // the Delay case.
                                    if (controller.Status == ControllerStatus.Started)
                                    {
                                        if (controller.StartTime == null)
                                            continue;

                                        controller.StartDuration();
                                        statusChanged = true;
                                    }
                                    else if ((controller.Status == ControllerStatus.Delay) || (controller.Status == ControllerStatus.Paused))
                                    {
                                        // A resume or the end of a delay extends the timing as
                                        // StartDuration describes. If StartTime is missing here,
                                        // the status stays unchanged and the unhandled branch
                                        // resets the record.
                                        controller.StartDuration();
                                        statusChanged = true;
                                    }
                                }
                                else if ((currentStatus == ControllerStatus.Dirty) || (currentStatus == ControllerStatus.Cooling))
                                {
                                    // Dirty and Cooling end the session locally whatever state
                                    // came before; a Dirty record then waits for ResetDirty.
                                    controller.Reset(currentStatus);
                                    statusChanged = true;
                                }

                                // A matching status means a handled transition. Otherwise the
                                // record is reset to the reported state so the next poll does not
                                // see the same change again.
                                if (controller.Status == currentStatus)
                                    logger.DebugFormat("State change for device '{0}' from state '{1}' to '{2}'", controller.Address, previousStatus, currentStatus);
                                else
                                {
                                    logger.WarnFormat("Unhandled state change for device '{0}' from state '{1}' to '{2}'", controller.Address, controller.Status, currentStatus);
                                    controller.Reset(currentStatus);
                                    statusChanged = true;
                                }
                            }
                        }
                    }

                    //  Update server if changes occured
                    if (statusChanged)
                        SendStatus();
                }
                catch (Exception exception)
                {
                    // Changes made before a failure in the same poll are not sent now; they reach
                    // the server with the next SendStatus, which carries the full list.
                    HandleException("Error during polling!", exception);
                }
            }

            /// <summary>
            /// Runs as bytes arrive in the inherited buffer. It does nothing until a request is
            /// outstanding and its full reply length has been buffered, so partial replies wait for
            /// later calls, and bytes past the reply stay in the buffer.
            /// </summary>
            protected override void Process()
            {
                try
                {
                    //  Process response
                    if (lastRequest != null)
                    {
                        var responseLength = lastRequest.ResponseLength;

                        if (buffer.Count >= responseLength)
                        {
                            var response = buffer.Take(responseLength).ToArray();
                            if (logger.IsVerboseEnabled())
                                logger.Verbose("<< " + response.ToHexString(string.Empty, " "));
                            buffer.RemoveRange(0, responseLength);

                            // Cleared in every case before its sender is woken, so the next Send
                            // starts a fresh exchange, stray bytes are not matched to a finished
                            // request and the sender's next request is not cleared.
                            var request = lastRequest;
                            lastRequest = null;

                            // A command reply is passed on whole; success is judged later by
                            // IsAcknowledged.
                            if (request is Command)
                                request.Handle.Set(new Response(response));
                            else if (request is DataRequest)
                            {
                                // A data reply must begin with the echoed request frame, and the
                                // echo is stripped before the caller sees the reply.
                                if (response.StartsWith(request.Data))
                                    request.Handle.Set(new Response(response.Skip(request.Data.Length).ToArray()));
                                else
                                {
                                    // A mismatch discards everything buffered to resync, and the
                                    // request's handle is never set, so its sender gets no result.
                                    // The raw bytes are logged here only when verbose logging has
                                    // not already printed them.
                                    buffer.Clear();
                                    if (!logger.IsVerboseEnabled())
                                        logger.Warn("<< " + response.ToHexString(string.Empty, " "));
                                    throw new Exception("Invalid message!");
                                }
                            }
                            else
                                throw new InvalidOperationException("Invalid request!");
                        }
                    }
                }
                catch (Exception exception)
                {
                    HandleException("Error processing message!", exception);
                }
            }
            #endregion

            #region Commands
            /// <summary>
            /// Retrieves the current device status.
            /// </summary>
            public class ReadStatusCommand : DeviceCommand<Manager>
            {
                public ReadStatusCommand(Manager device, long id, long optlock)
                    : base(device, id, optlock)
                {
                }

                /// <summary>
                /// Errors are logged and not rethrown; true is returned in every case.
                /// </summary>
                public override bool Execute()
                {
                    try
                    {
                        device.SendStatus();
                    }
                    catch (Exception exception)
                    {
                        logger.Error("Error executing command!", exception);
                    }
                    return true;
                }
            }

            /// <summary>
            /// Starts a new session.
            /// </summary>
            public class StartSessionCommand : DeviceCommand<Manager>
            {
                /// <summary>
                /// The parameters dictionary goes to the base command, and StartSession and
                /// ResetDirty read it by key through GetValue and TryGetValue.
                /// </summary>
                public StartSessionCommand(Manager device, long id, long optlock, Dictionary<string, object> parameters)
                    : base(device, id, optlock, parameters)
                {
                }

                /// <summary>
                /// StartSession already turns failures in the start itself into error codes for the
                /// server, so this catch mainly sees failures in sending the final usage event.
                /// </summary>
                public override bool Execute()
                {
                    try
                    {
                        device.StartSession(this);
                    }
                    catch (Exception exception)
                    {
                        logger.Error("Error executing command!", exception);
                    }

                    return true;
                }
            }

            /// <summary>
            /// Resets the 'dirty' state.
            /// </summary>
            public class ResetDirtyCommand : DeviceCommand<Manager>
            {
                public ResetDirtyCommand(Manager device, long id, long optlock, Dictionary<string, object> parameters)
                    : base(device, id, optlock, parameters)
                {
                }

                /// <summary>
                /// ResetDirty throws on a wrong state or a missing acknowledge. This catch only
                /// logs that, and no error event reaches the server.
                /// </summary>
                public override bool Execute()
                {
                    try
                    {
                        device.ResetDirty(this);
                    }
                    catch (Exception exception)
                    {
                        logger.Error("Error executing command!", exception);
                    }

                    return true;
                }
            }
            #endregion
        }
    }
}
