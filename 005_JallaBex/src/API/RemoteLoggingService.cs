/*
 * Forwards debug, warn, error and fatal log messages to a remote HTTP endpoint by posting a
 * LogEvent body for each call. Every public logging method goes through a private Send or
 * SendFormat overload, which wraps body construction in a factory and hands it to SendAsync.
 * SendAsync runs the request on the thread pool and discards any exception, so callers never wait
 * on network failures and never see them. At construction the endpoint URI is split into the host
 * part, used as the REST base URL, and the path that each request posts to.
 */
using RestSharp;
using RestSharp.Authenticators;
using JallaBex.Logging;
using JallaBex.Rest;
using System;
using System.Threading.Tasks;

namespace JallaBex.API
{
    public class RemoteLoggingService : RestService, IRemoteLoggingService
    {
        private readonly String path;

        public RemoteLoggingService(RemoteLoggingConfig config)
            : this(config.Uri, config.AccessToken, config.TokenType) { }

        public RemoteLoggingService(Uri uri, String accessToken, String tokenType)
            : base(uri.GetLeftPart(UriPartial.Authority), new OAuth2AuthorizationRequestHeaderAuthenticator(accessToken, tokenType))
        {
            this.path = uri.AbsolutePath;
        }

        public void Debug(String message)
        {
            Send("debug", message);
        }

        public void Debug(String message, Exception exception)
        {
            Send("debug", message, exception);
        }

        public void DebugFormat(String format, params Object[] args)
        {
            SendFormat("debug", format, args);
        }

        public void Warn(String message)
        {
            Send("warn", message);
        }

        public void Warn(String message, Exception exception)
        {
            Send("warn", message, exception);
        }

        public void WarnFormat(String format, params Object[] args)
        {
            SendFormat("warn", format, args);
        }

        public void Error(String message)
        {
            Send("error", message);
        }

        public void Error(String message, Exception exception)
        {
            Send("error", message, exception);
        }

        public void ErrorFormat(String format, params Object[] args)
        {
            SendFormat("error", format, args);
        }

        public void Fatal(String message)
        {
            Send("fatal", message);
        }

        public void Fatal(String message, Exception exception)
        {
            Send("fatal", message, exception);
        }

        public void FatalFormat(String format, params Object[] args)
        {
            SendFormat("fatal", format, args);
        }

        private void Send(String level, String message)
        {
            SendAsync(() => new LogEvent(level, message));
        }

        private void Send(String level, String message, Exception exception)
        {
            SendAsync(() => new LogEventWithStacktrace(level, message, exception));
        }

        /// <summary>
        /// String.Format runs inside the factory, so it executes on the background task; a format
        /// string that doesn't match args throws there, is swallowed, and nothing is sent.
        /// </summary>
        private void SendFormat(String level, String format, Object[] args)
        {
            SendAsync(() => new LogEvent(level, String.Format(format, args)));
        }

        /// <summary>
        /// The factory is invoked only inside the task, so the cost of building the body and any
        /// exception it throws stay off the caller's thread; the LogEvent constraint lets the
        /// subtype that carries an exception use the same path.
        /// </summary>
        private void SendAsync<T>(Func<T> createBody) where T : LogEvent
        {
            // Do this asynchronously so we don't block the caller
            // If any exception occurs (e.g. not being able to reach the server), 
            // we don't want to propagate it to the caller
            Task.Run(async () =>
            {
                try
                {
                    var request = CreateRequest(path, Method.POST);
                    request.AddBody(createBody());
                    // Task.Run is not awaited by the caller, so log calls return before the POST
                    // completes, and requests from separate calls may reach the server in any
                    // order.
                    await ExecuteAsync(request);
                }
                catch (Exception) { }
            });
        }
    }
}
