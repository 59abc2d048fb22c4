/*
 * Posts log messages to the server's devicemanager log endpoint. The public level methods are
 * fire-and-forget: each builds a LogEvent, or a LogEventWithStacktrace when an exception is given,
 * on a thread-pool task and swallows any failure, so logging never throws to or waits on the
 * caller. The internal Send and SendAsync overloads post events or lists the caller has built and
 * let errors reach the caller.
 */
using RestSharp;
using JallaBex.API;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JallaBex.API
{
    public class RemoteLoggingService : RestService, IRemoteLoggingService
    {
        public RemoteLoggingService(ISettingsService settingsService, EventBroker eventBroker) : base(settingsService, eventBroker)
        {
        }

        public void Debug(string message)
        {
            Send("debug", message);
        }

        public void Debug(string message, Exception exception)
        {
            Send("debug", message, exception);
        }

        public void DebugFormat(string format, params object[] args)
        {
            SendFormat("debug", format, args);
        }

        public void Warn(string message)
        {
            Send("warn", message);
        }

        public void Warn(string message, Exception exception)
        {
            Send("warn", message, exception);
        }

        public void WarnFormat(string format, params object[] args)
        {
            SendFormat("warn", format, args);
        }

        public void Error(string message)
        {
            Send("error", message);
        }

        public void Error(string message, Exception exception)
        {
            Send("error", message, exception);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            SendFormat("error", format, args);
        }

        public void Fatal(string message)
        {
            Send("fatal", message);
        }

        public void Fatal(string message, Exception exception)
        {
            Send("fatal", message, exception);
        }

        public void FatalFormat(string format, params object[] args)
        {
            SendFormat("fatal", format, args);
        }

        internal void Send<T>(T logEvent) where T : LogEvent
        {
            // Blocks on Execute; there is no catch here, so failures reach the caller.
            Execute(CreateRequest(logEvent));
        }

        internal void Send<T>(IEnumerable<T> listEvents) where T : LogEvent
        {
            Execute(CreateRequest(listEvents));
        }

        internal async Task SendAsync<T>(T logEvent) where T : LogEvent
        {
            await ExecuteAsync(CreateRequest(logEvent));
        }

        internal async Task SendAsync<T>(IEnumerable<T> listEvents) where T : LogEvent
        {
            await ExecuteAsync(CreateRequest(listEvents));
        }

        /// <summary>
        /// The body object, a single event or a list, is added to the POST request built by the
        /// base CreateRequest.
        /// </summary>
        private RestRequest CreateRequest(object body)
        {
            var request = CreateRequest("/rest-api/log/devicemanager", Method.POST);
            request.AddBody(body);

            return request;
        }

        private void Send(string level, string message)
        {
            // The event is built inside the background task, not on the caller's thread.
            SendAsync(() =>
            {
                var logEvent = new LogEvent(level, message);

                return logEvent;
            });
        }

        private void Send(string level, string message, Exception exception)
        {
            SendAsync(() =>
            {
                var logEvent = new LogEventWithStacktrace(level, message, exception);

                return logEvent;
            });
        }

        private void SendFormat(string level, string format, object[] args)
        {
            SendAsync(() =>
            {
                // String.Format runs inside the task, so a format string that does not match its
                // arguments is swallowed instead of thrown to the caller.
                var logEvent = new LogEvent(level, String.Format(format, args));

                return logEvent;
            });
        }

        /// <summary>
        /// createBody() returns T, so the inner call binds to the internal SendAsync taking one
        /// event, not back to this overload.
        /// </summary>
        private void SendAsync<T>(Func<T> createBody) where T : LogEvent
        {
            // The task is not awaited, so the caller returns at once and separate messages may
            // reach the server in any order.
            Task.Run(async() =>
            {
                try
                {
                    // Send event to log service
                    await SendAsync(createBody());
                }
                catch (Exception)
                {
                    /* Suppress exception */
                }
            });
        }
    }
}
