/*
 * Talks to the server's device manager REST endpoints, and lets local code slip its own commands
 * into the polling stream. EnqueueCommand stores a command under lockCommands and cancels any long
 * poll in flight. PollAsync then merges every stored command into the server's reply, and those
 * commands come back on each poll until DeleteCommand removes them. Most calls load settings first
 * and do nothing, or return null, while the stored Id is -1. Most requests go through the
 * overridden CreateRequest with an 8s timeout, and replies are read with settings that skip
 * unknown JSON members.
 */
using log4net;
using Newtonsoft.Json;
using RestSharp;
using JallaBex.API;
using JallaBex.Device.Manager;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Device.API
{
    public class DeviceManagerService : RestService, IDeviceManagerService
    {
        /// <summary>
        /// Applied to most requests by the CreateRequest override; PollAsync and Logoff set their
        /// own values.
        /// </summary>
        private const int DefaultTimeout = 8 * 1000;            // 8s
        private const int LongPollingTimeout = 100 * 1000;      // 100s
        /// <summary>
        /// 40,000,000 bytes; UploadLogs rejects a payload of this size or more.
        /// </summary>
        private const int LogsMaxSize = 40 * 1000 * 1000;       // 40MB

        /// <summary>
        /// Built once in the constructor and used only by Deserialize.
        /// </summary>
        private readonly JsonSerializerSettings deserializeSettings;
        /// <summary>
        /// Commands queued locally with negative ids; read and changed only while lockCommands is
        /// held.
        /// </summary>
        private readonly List<DeviceManagerCommandDto> internalCommands = new List<DeviceManagerCommandDto>();
        private readonly object lockCommands = new object();

        /// <summary>
        /// Set only while a poll request runs, so EnqueueCommand can cut the wait short; null
        /// otherwise.
        /// </summary>
        private CancellationTokenSource pollingTokenSource;
        /// <summary>
        /// Starts at 0, so the first queued command gets -1, the next -2, and so on.
        /// </summary>
        private int commandId;

        /// <summary>
        /// MaxDepth 20 makes deeper JSON fail to parse; DateFormat comes from the base class.
        /// </summary>
        public DeviceManagerService(ISettingsService settingsService, EventBroker eventBroker)
            : base(settingsService, eventBroker)
        {
            // Initialize deserialize settings to ignore json files that have not been updated
            deserializeSettings = InitializeConverters(
                new JsonSerializerSettings()
                {
                    DateFormatString = DateFormat,
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                    MaxDepth = 20
                });
        }

        /// <summary>
        /// Queues a command to be handed out by the next poll; the caller's object is stored and
        /// its Id overwritten.
        /// </summary>
        public void EnqueueCommand(DeviceManagerCommandDto command)
        {
            lock (lockCommands)
            {
                // Local ids come from a counter counting down from -1, so they stay apart from
                // the server's positive ids that DeleteCommand checks before calling the server.
                command.Id = Interlocked.Decrement(ref commandId);

                logger.VerboseFormat("Adding internal command (id={0}, type={1})", command.Id, command.Type);
                internalCommands.Add(command);
            }

            // Ending the running long poll makes PollAsync return the new command now instead of
            // after up to 100s.
            if (pollingTokenSource != null && !pollingTokenSource.IsCancellationRequested)
                pollingTokenSource.Cancel();
        }

        public DeviceManagerDto GetAuthenticatedDeviceManager()
        {
            var request = CreateRequest("/rest-api/devicemanager/authenticated", Method.GET);
            return Execute<DeviceManagerDto>(request);
        }

        /// <summary>
        /// Long-polls the server for commands and returns null when not configured. A failed or
        /// cancelled request is swallowed when local commands are waiting, so they are still
        /// delivered; otherwise the exception is rethrown once the lock is taken.
        /// </summary>
        public async Task<DeviceManagerPollingResponseDto> PollAsync(CancellationToken cancellationToken)
        {
            var settings = settingsService.Load();

            if (settings.Id == -1)
            {
                // Device manager not yet configured
                return null;
            }

            var request = CreateRequest("/rest-api/devicemanager/{deviceManagerId}/poll", Method.GET);
            request.AddUrlSegment("deviceManagerId", settings.Id.ToString());

            // Increase timeout to allow longpolling
            request.Timeout = LongPollingTimeout;

            DeviceManagerPollingResponseDto result = null;
            Exception exception = null;

            try
            {
                // Linked so that either the caller's token or EnqueueCommand's Cancel ends the
                // request.
                pollingTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                result = await ExecuteAsync<DeviceManagerPollingResponseDto>(request, pollingTokenSource.Token);
            }
            catch (Exception e)
            {
                exception = e;
            }
            finally
            {
                // Cleared so a later EnqueueCommand does not cancel a source whose request has
                // finished.
                pollingTokenSource = null;
            }

            lock (lockCommands)
            {
                if (internalCommands.Count > 0)
                {
                    // A failed, cancelled or empty poll still needs a reply object to carry the
                    // local commands.
                    if (result == null)
                    {
                        result = new DeviceManagerPollingResponseDto()
                        {
                            Commands = new List<DeviceManagerCommandDto>(),
                            DeviceStatus = null
                        };
                    }

                    // Local commands are added but not taken out of the queue, so every poll
                    // repeats them until DeleteCommand drops them.
                    result.Commands.InsertRangeSorted(internalCommands);
                }
                else if (exception != null)
                {
                    throw exception;
                }
            }

            return result;
        }

        public void DeleteCommand(long id, long optlock)
        {
            lock (lockCommands)
            {
                // Local commands are removed here without a server call, and optlock plays no part
                // for them.
                if (internalCommands.Remove(command => command.Id == id))
                {
                    logger.VerboseFormat("Removed internal command (id={0})", id);
                    return;
                }
            }

            var request = CreateRequest("/rest-api/devicemanager/command/{commandId}", Method.DELETE);
            request.AddUrlSegment("commandId", id.ToString());
            // The server receives the caller's optlock value as optLockRemote.
            request.AddQueryParameter("optLockRemote", optlock.ToString());
            Execute(request);
        }

        /// <summary>
        /// Returns the devices of this device manager, or null when not configured; onlyActive is
        /// sent as True or False.
        /// </summary>
        public List<DeviceDto> GetDevices(bool onlyActive = true)
        {
            var settings = settingsService.Load();

            if (settings.Id == -1)
            {
                // Device manager not yet configured
                return null;
            }

            var request = CreateRequest("/rest-api/device", Method.GET);
            request.AddQueryParameter("deviceManagerId", settings.Id.ToString());
            request.AddQueryParameter("onlyActive", onlyActive.ToString());

            return Execute<List<DeviceDto>>(request);
        }

        public void SendCommandEvent(DeviceManagerCommandEventDto commandEvent)
        {
            var settings = settingsService.Load();

            if (settings.Id == -1)
            {
                // Device manager not yet configured
                return;
            }

            // The resource path comes from the event itself; its deviceManagerId segment and the
            // DeviceManagerId property both get the stored Id before the event is posted as the
            // body.
            var request = CreateRequest(commandEvent.Url, Method.POST);
            request.AddUrlSegment("deviceManagerId", settings.Id.ToString());

            commandEvent.DeviceManagerId = settings.Id;
            request.AddBody(commandEvent);

            Execute(request);
        }

        /// <summary>
        /// Sends only the id and status inside a DeviceDto; unlike most calls here it does not
        /// check whether the device manager is configured.
        /// </summary>
        public void UpdateDeviceStatus(long id, ConnectionStatus status)
        {
            var device = new DeviceDto { Id = id, Status = status };

            var request = CreateRequest("/rest-api/device/{deviceId}/status", Method.PUT);
            request.AddUrlSegment("deviceId", id.ToString());
            request.AddBody(device);

            Execute(request);
        }

        public void UploadLogs(UploadLogsEventDto uploadEvent, byte[] bytes)
        {
            var settings = settingsService.Load();

            if (settings.Id == -1)
            {
                // Device manager not yet configured
                return;
            }

            // base.CreateRequest skips the override, so the 8s DefaultTimeout is not set on this
            // upload.
            var request = base.CreateRequest(uploadEvent.Url, Method.POST);
            request.AddUrlSegment("deviceManagerId", settings.Id.ToString());

            uploadEvent.DeviceManagerId = settings.Id;

            // Example: 0 bytes adds the empty-logs error, 40,000,000 bytes adds the size error
            // with that length, and a 1,000-byte file passes.
            if (bytes == null || bytes.Length == 0)
            {
                uploadEvent.AddError("errormessage.device.manager.logs.empty");
            }
            else if (bytes.Length >= LogsMaxSize)
            {
                uploadEvent.AddError("errormessage.device.manager.file.size.limit.exceeded", bytes.Length);
            }
            
            // With an error only the event JSON is posted, reporting the failure; otherwise the
            // zip is sent as a file part named logs, with the command id in the query.
            if (uploadEvent.HasErrors == true)
            {
                request.AddBody(uploadEvent);
            }
            else
            {
                request.AddQueryParameter("commandId", uploadEvent.CommandId.ToString());
                request.AddFile("logs", bytes, "Logs.zip");
            }
            Execute(request);
        }

        public void Logoff()
        {
            var settings = settingsService.Load();

            if (settings.Id == -1)
            {
                // Device manager not configured
                return;
            }

            // Built through base.CreateRequest, then given its own short timeout below.
            var request = base.CreateRequest("/rest-api/devicemanager/{deviceManagerId}/disconnect", Method.POST);
            request.AddUrlSegment("deviceManagerId", settings.Id.ToString());
            request.Timeout = 3 * 1000; // Only wait 3s since device manager is closing down

            Execute(request);
        }
        
        /// <summary>
        /// Every request built here gets DefaultTimeout; callers may raise it afterwards, as
        /// PollAsync does.
        /// </summary>
        protected override RestRequest CreateRequest(string resource, Method method)
        {
            var request = base.CreateRequest(resource, method);
            request.Timeout = DefaultTimeout;

            return request;
        }
        
        /// <summary>
        /// Reads the body with deserializeSettings. On bad JSON it throws SerializationException
        /// only when throwOnError is true; otherwise it logs and returns default(T), which is null
        /// for reference types.
        /// </summary>
        protected override T Deserialize<T>(IRestResponse response, bool throwOnError = false)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(response.Content, deserializeSettings);
            }
            catch (Exception e)
            {
                if (throwOnError == true)
                {
                    throw new SerializationException("Error while deserializing json!", e);
                }
                else
                {
                    logger.Error("Error while deserializing json!", e);
                }
                return default(T);
            }
        }
        
        /// <summary>
        /// Adds JsonEnumTypeConverter to the given settings and returns the same instance.
        /// </summary>
        private JsonSerializerSettings InitializeConverters(JsonSerializerSettings settings)
        {
            settings.Converters.Add(new JsonEnumTypeConverter());
            return settings;
        }
    }
}
