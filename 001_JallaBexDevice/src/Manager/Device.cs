/*
 * Base class for a device that reports its connection state and events to a REST server, and falls
 * back to configured entrance actions when the server cannot be reached. Open, Close and Reconnect
 * flip a shared open flag under one lock. Except when reconnecting, they also send an Online or
 * Offline status PUT, which carries the device information header when it is known. SendEventAsync
 * sends events with this device's id and timeout, and turns exceptions into a single generic
 * ErrorResponse for the caller's error callback. Subclasses then use IsHandledByEmergencyMode and
 * HandleEmergencyMode to decide access and enqueue commands. A one-shot timer runs at most one
 * pending scheduled action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Core;
using NodaTime;
using RestSharp;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using Timer = System.Timers.Timer;
using System.Timers;

namespace JallaBex.Device.Manager
{
    public abstract class Device : RestService, IDevice, IEquatable<IDevice>
    {
        /// <summary>
        /// Receives the commands built from entrance actions while emergency mode decides access.
        /// </summary>
        private readonly IDeviceManagerService deviceManagerService;
        /// <summary>
        /// Serializes Open, Close, Reconnect and IsOpen; Schedule and UpdateDeviceInformation do
        /// not take this lock.
        /// </summary>
        private readonly object lockConnection = new object();

        /// <summary>
        /// One-shot timer (AutoReset is false), so each Start fires ExecuteScheduled at most once.
        /// </summary>
        private readonly Timer timer;
        /// <summary>
        /// Holds only the latest action given to Schedule; a new call before the timer elapses
        /// replaces the earlier action, which then never runs.
        /// </summary>
        private Action scheduledTask;

        /// <summary>
        /// Volatile so UpdateDeviceInformation, which reads it without the lock, sees the latest
        /// value.
        /// </summary>
        private volatile bool isOpen;
        /// <summary>
        /// Sent as the Device-Information header on status updates only when non-empty; it is set
        /// to null when detection fails.
        /// </summary>
        private volatile string deviceInformation;

        /// <summary>
        /// The logger factory comes from a static helper because it must be built before the base
        /// constructor runs.
        /// </summary>
        public Device(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout) : base(
            CreateLoggerFactory(id),
            settingsService,
            eventBroker)
        {
            Id = id;
            Name = name;
            RequestTimeout = requestTimeout;

            this.deviceManagerService = deviceManagerService;
            timer = CreateTimer();
        }

        public long Id { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Copied onto every request by the CreateRequest override; RestSharp reads it in
        /// milliseconds.
        /// </summary>
        public int RequestTimeout { get; private set; }
        public EmergencyMode EmergencyMode { get; set; }
        public bool UseEmergencyModeForAllErrors { get; set; }
        /// <summary>
        /// Iterated without a null check by ExecuteEntranceActions, so it must be assigned before
        /// HandleEmergencyMode is called.
        /// </summary>
        public List<DeviceEntranceActionDto> EntranceActions { get; set; }
        public DateTime LastModified { get; set; }

        public bool IsOpen
        {
            get
            {
                lock(lockConnection)
                {
                    return isOpen;
                }
            }
        }

        /// <summary>
        /// Loads the settings again on every access instead of caching them.
        /// </summary>
        protected QrcodeFormat QrcodeFormat => settingsService.Load().QrcodeFormat;
        
        /// <summary>
        /// Overridable clock; StartOfDay, EndOfDay and the Created time of enqueued commands all
        /// derive from it.
        /// </summary>
        protected virtual DateTime Now => DateTime.Now;
        protected virtual DateTime StartOfDay => Now.StartOfDay();
        protected virtual DateTime EndOfDay => Now.EndOfDay();

        #region Events
        public event EventHandler ConnectionLost;
        public event EventHandler Arrival;
        public event EventHandler Removal;

        protected virtual void OnConnectionLost()
        {
            ConnectionLost.Raise(this, EventArgs.Empty);
        }

        protected void OnArrival()
        {
            Arrival.Raise(this, EventArgs.Empty);
        }

        protected void OnRemoval()
        {
            Removal.Raise(this, EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// First-time open under the connection lock: detects device information, marks the device
        /// open and reports Online.
        /// </summary>
        public void Open()
        {
            lock(lockConnection)
            {
                Open(false);
            }
        }

        /// <summary>
        /// With reconnect true, detection and the status report are skipped, so a Reconnect sends
        /// nothing to the server and keeps the current device information.
        /// </summary>
        protected virtual void Open(bool reconnect)
        {
            if(!reconnect)
            {
                try
                {
                    InitializeDeviceInformation();
                }
                catch(Exception exception)
                {
                    // A detection failure is only logged as a warning, and the open still goes
                    // ahead without device information.
                    HandleException(Level.Warn, "Error determining device information!", exception);
                    deviceInformation = null;
                }
            }

            logger.Debug("Device connected!");
            isOpen = true;

            if(!reconnect)
            {
                // UpdateStatus catches its own exceptions, so a server failure here never makes
                // Open fail.
                UpdateStatus(ConnectionStatus.Online);
            }
        }

        public void Close()
        {
            lock(lockConnection)
            {
                Close(false);
            }
        }

        /// <summary>
        /// Does nothing when already closed, so calling Close twice sends only one Offline report.
        /// </summary>
        protected virtual void Close(bool reconnect)
        {
            if(isOpen)
            {
                if(!reconnect)
                {
                    UpdateStatus(ConnectionStatus.Offline);
                }

                logger.Debug("Device disconnected!");
                isOpen = false;
            }
        }

        /// <summary>
        /// The Monitor lock is reentrant, so the nested IsOpen read and the Close and Open calls
        /// run under the same hold. With reconnect true, no Offline or Online status is sent.
        /// </summary>
        public void Reconnect()
        {
            lock(lockConnection)
            {
                if(IsOpen)
                {
                    Close(true);
                }

                Open(true);
            }
        }

        /// <summary>
        /// Interval 0 stops the timer and runs the action right away on the caller's thread; any
        /// other value arms the one-shot timer. Example: Schedule(a, 500) followed by Schedule(b,
        /// 0) runs b at once, and a is discarded.
        /// </summary>
        public void Schedule(Action action, int interval)
        {
            scheduledTask = action;

            if(interval == 0)
            {
                if(timer.Enabled)
                {
                    timer.Stop();
                }

                ExecuteScheduled();
                return;
            }

            timer.Interval = interval;

            if(!timer.Enabled)
            {
                timer.Start();
            }
        }

        /// <summary>
        /// Reports Online or Offline according to the current open flag.
        /// </summary>
        public void UpdateStatus()
        {
            UpdateStatus(IsOpen ? ConnectionStatus.Online : ConnectionStatus.Offline);
        }

        #region Update status methods
        /// <summary>
        /// Builds PUT /rest-api/device/{deviceId}/status with a DeviceDto body. Failures are logged
        /// at Error and not rethrown.
        /// </summary>
        protected void UpdateStatus(ConnectionStatus status)
        {
            DeviceDto deviceDto = new DeviceDto
            {
                Id = Id,
                Status = status
            };

            var request = CreateRequest("/rest-api/device/{deviceId}/status", Method.PUT);

            if(!String.IsNullOrEmpty(deviceInformation))
            {
                request.AddHeader("Device-Information", deviceInformation);
            }

            request.AddUrlSegment("deviceId", deviceDto.Id.ToString());
            request.AddBody(deviceDto);

            try
            {
                Execute(request);
            }
            catch(Exception exception)
            {
                HandleException("Error while updating status!", exception);
            }
        }

       /// <summary>
       /// Hands UpdateStatus to TaskUtils.ProcessAsync so callers are not blocked; any exception it
       /// raises is logged as a warning.
       /// </summary>
       protected void UpdateStatusAsync()
        {
            TaskUtils.ProcessAsync(() =>
            {
                try
                {
                    UpdateStatus();
                }
                catch(Exception exception)
                {
                    HandleException(Level.Warn, "Error updating status!", exception);
                }
            });
        }
        #endregion

        #region HandleException
        /// <summary>
        /// Static so it can be called in the base constructor arguments; it tags the logger with
        /// the device id.
        /// </summary>
        private static LogFactory CreateLoggerFactory(long id)
        {
            return LogFactory.CreateDefault().Name.AddProperty("id", id.ToString());
        }

        protected void HandleException(string message, Exception exception)
        {
            HandleException(Level.Error, message, exception);
        }

        protected void HandleException(Level level, string message, Exception exception)
        {
            logger.Log(level, message, exception);
        }

        /// <summary>
        /// Error path for event sends. Each inner exception of an AggregateException is logged, and
        /// returning true from Handle marks them all handled so nothing is rethrown. The callback
        /// receives one ErrorResponse that carries the original, unwrapped exception.
        /// </summary>
        private void HandleException(Object message, Exception exception, ErrorCallback errorCallback)
        {
            if (exception is AggregateException)
            {
                ((AggregateException)exception).Handle(ex =>
                {
                    logger.Error(message, ex);
                    return true;
                });
            }
            else
            {
                logger.Error(message, exception);
            }

            if (errorCallback != null)
            {
                ErrorResponse error = new ErrorResponse
                {
                    Code = "errormessage.unknown.error",
                    Exception = exception
                };

                var errors = new List<ErrorResponse>() { error };

                errorCallback(errors);
            }
        }
        
        #endregion

        #region Emergency mode
        /// <summary>
        /// Runs each action whose ShouldExecute accepts the decision. Command actions become device
        /// manager commands stamped with Now; any other action type is only logged.
        /// </summary>
        private void ExecuteEntranceActions(bool isAuthorized)
        {
            foreach (var entranceAction in EntranceActions)
            {
                if (entranceAction.ShouldExecute(isAuthorized))
                {
                    if (entranceAction is DeviceCommandEntranceActionDto commandEntranceAction)
                    {
                        DeviceManagerCommandDto command = new DeviceManagerCommandDto()
                        {
                            Created = Now,
                            DeviceId = commandEntranceAction.DeviceId,
                            Parameters = commandEntranceAction.Parameters,
                            Type = commandEntranceAction.Type
                        };

                        deviceManagerService.EnqueueCommand(command);
                    }
                    else
                    {
                        logger.Warn("Unhandled entrance action: " + entranceAction.GetType().Name);
                    }
                }
            }
        }

        /// <summary>
        /// Only EmergencyMode.Allow grants access; every other mode denies it.
        /// </summary>
        private bool IsAuthorizedByEmergencyMode()
        {
            return EmergencyMode == EmergencyMode.Allow;
        }

        /// <summary>
        /// Decides whether an error counts as a connectivity or server-availability problem.
        /// Example: an AggregateException wrapping a TimeoutException gives true through the
        /// recursion; a RestException with 503 gives true, while one with 500 gives false.
        /// </summary>
        protected bool IsHandledByEmergencyMode(Exception exception)
        {
            if (exception == null)
            {
                return false;
            }

            if (UseEmergencyModeForAllErrors)
            {
                return true;
            }

            if (exception is AggregateException)
            {
                //En caso de recibir una excepcion del tipo AggregateException, se va a buscar la excepcion interna buscando cualquier tipo de las siguiente excepciones,
                //en caso de ser encontrada se activara el modo de emergencia.
                return ((AggregateException)exception).InnerExceptions.Any(ex => IsHandledByEmergencyMode(ex));
            }

            //Excepciones relacionas al serializado de json.
            if (exception is SerializationException)
            {
                return true;
            }

            //Excepciones de timeouts o problemas de conexion a internet.
            if (exception is TimeoutException || exception is WebException)
            {
                return true;
            }

            //Excepciones de tipo RestException estan relacionadas con errores de conexion al servidor.
            if (exception is RestException)
            {
                var code = ((RestException)exception).StatusCode;
                if (code == HttpStatusCode.BadGateway || code == HttpStatusCode.ServiceUnavailable || code == HttpStatusCode.GatewayTimeout)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only a list with exactly one error can qualify, such as the single-entry list built by
        /// the private HandleException; an empty list or several errors give false.
        /// </summary>
        protected bool IsHandledByEmergencyMode(List<ErrorResponse> errors)
        {
            if(errors.Count != 1)
            {
                return false;
            }

            ErrorResponse error = errors.Single();
            return IsHandledByEmergencyMode(error.Exception);
        }

        /// <summary>
        /// Entrance actions run whether access is granted or denied, because ShouldExecute receives
        /// the decision; the same decision is returned to the caller.
        /// </summary>
        protected bool HandleEmergencyMode()
        {
            bool isAuthorized = IsAuthorizedByEmergencyMode();
            ExecuteEntranceActions(isAuthorized);

            return isAuthorized;
        }
        
        #endregion

        #region Helper methods
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ExecuteScheduled();
        }

        /// <summary>
        /// The field is cleared only after the action returns, so an action that throws stays
        /// stored.
        /// </summary>
        private void ExecuteScheduled()
        {
            if (scheduledTask != null)
            {
                scheduledTask();
                scheduledTask = null;
            }
        }
        #endregion

        #region Request
        private Timer CreateTimer()
        {
            Timer timer = new Timer();
            timer.Elapsed += Timer_Elapsed;
            timer.AutoReset = false;
            return timer;
        }

        /// <summary>
        /// Writes this device's id into the caller's DTO before it is serialized as the request
        /// body.
        /// </summary>
        protected RestRequest CreateRequest(DeviceEventDto deviceEvent)
        {
            var request = CreateRequest(deviceEvent.Url, deviceEvent.Method);

            deviceEvent.DeviceId = Id;
            request.AddBody(deviceEvent);

            return request;
        }

        /// <summary>
        /// Adds the device's RequestTimeout to every request built by the base service.
        /// </summary>
        protected override RestRequest CreateRequest(String resource, Method method)
        {
            RestRequest request = base.CreateRequest(resource, method);
            request.Timeout = RequestTimeout;
            return request;
        }

        #endregion

        #region Async methods
        protected async Task SendEventAsync(DeviceEventDto deviceEvent, ErrorCallback errorCallback)
        {
            // Passes no success callback, so only errors reach the caller.
            await SendEventAsync(deviceEvent, null, errorCallback).ConfigureAwait(false);
        }

        protected async Task SendEventAsync(DeviceEventDto deviceEvent, Action<IRestResponse> successCallback, ErrorCallback errorCallback)
        {
            try
            {
                var request = CreateRequest(deviceEvent);

                await ExecuteAsync(request, successCallback, errorCallback).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                HandleException("Error while sending event!", exception, errorCallback);
            }
        }

        protected async Task SendEventAsync<T>(DeviceEventDto deviceEvent, Action<T> successCallback, ErrorCallback errorCallback) where T : new()
        {
            try
            {
                var request = CreateRequest(deviceEvent);

                await ExecuteAsync(request, successCallback, errorCallback).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                HandleException("Error while sending event!", exception, errorCallback);
            }
        }
        #endregion

        /// <summary>
        /// Devices match only when they have the same runtime type and Id; two subclasses with
        /// equal ids are not equal.
        /// </summary>
        public bool Equals(IDevice other)
        {
            if(other == null || GetType() != other.GetType())
            {
                return false;
            }

            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if(obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            return Equals((IDevice)obj);
        }

        /// <summary>
        /// Hashing on Id alone is consistent with Equals, because equal devices always share an Id.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Hook for subclasses; the default leaves deviceInformation unchanged, null at first.
        /// </summary>
        protected virtual void InitializeDeviceInformation()
        {
        }

        /// <summary>
        /// Example: changing "A" to "B" while the device is open queues one status PUT carrying
        /// "B"; setting the same value, or any value while closed, sends nothing.
        /// </summary>
        protected void UpdateDeviceInformation(string value)
        {
            string currentValue = deviceInformation;
            deviceInformation = value;

            if(currentValue != value && isOpen)
            {
                UpdateStatusAsync();
            }
        }

        /// <summary>
        /// Every unhandled response becomes a RestException whatever throwOnError says; its
        /// StatusCode is what IsHandledByEmergencyMode checks.
        /// </summary>
        protected override void UnhandledError(IRestResponse response, bool throwOnError = false)
        {
            throw new RestException(response);
        }
    }
}
