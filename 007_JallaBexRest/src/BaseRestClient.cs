/*
 * Base class for REST API clients built on RestSharp. Subclasses supply the base URL, the date
 * format, the authentication hooks and the certificate check, then call the protected Execute or
 * ExecuteAsync overloads. Each call builds a fresh client, attaches authentication, and logs the
 * request and response when verbose logging is on. It then sorts the response by status: transport
 * failures are thrown, a 200 is converted by a result delegate, a 204 yields default, and 404,
 * 401, handled errors and other codes go to overridable hooks that log or throw. A 401 may be
 * retried once after re-authenticating. The generic subclass deserializes handled error bodies
 * into TError for a callback.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using log4net;

using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Deserializers;
using RestSharp.Serializers;

using JallaBex.Rest.Support;

namespace JallaBex.Rest
{
    public abstract class BaseRestClient
    {
        /// <summary>
        /// Created from GetType(), so log entries carry the concrete subclass's name rather than
        /// this base class.
        /// </summary>
        protected readonly ILog logger;

        protected BaseRestClient() : this(LogFactory.CreateDefault())
        {
        }

        protected BaseRestClient(LogFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger(GetType());

            // The bitwise OR adds TLS 1.2 to the process-wide set and keeps protocols that are
            // already enabled. It runs on each construction, but repeating it changes nothing.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        protected abstract string BaseUrl { get; }

        /// <summary>
        /// Used both by the request serializer and by the response deserializer, so dates are
        /// written and read in one format.
        /// </summary>
        protected abstract string DateFormat { get; }

        /// <summary>
        /// Chooses the authentication path in Execute: false calls Authenticate on each new client,
        /// and true assigns the result of CreateAuthenticator instead.
        /// </summary>
        protected abstract bool HasAuthentication { get; }

        protected abstract void Authenticate(IRestClient client);

        /// <summary>
        /// Asked only on a 401 response, and only on the first attempt; true triggers Authenticate
        /// and one more send.
        /// </summary>
        protected abstract bool CanRetryAuthentication(IRestResponse response);

        protected abstract bool CheckCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);

        /// <summary>
        /// Called once per Execute call and once more on an authentication retry, so settings
        /// applied here don't carry over between calls. The server certificate is accepted or
        /// rejected by the subclass's CheckCertificate.
        /// </summary>
        protected virtual IRestClient CreateClient(string baseUrl)
        {
            var client = new RestClient(baseUrl);
            client.RemoteCertificateValidationCallback += CheckCertificate;
            client.Proxy = null;
            return client;
        }

        protected virtual RestRequest CreateRequest(string resource, Method method)
        {
            return new RestRequest(resource, method)
            {
                JsonSerializer = new DataContractJsonSerializer(DateFormat),
                RequestFormat = DataFormat.Json,
            };
        }

        protected IRestResponse Execute(IRestRequest request)
        {
            return Execute(request, response => response);
        }

        protected T Execute<T>(IRestRequest request) where T : new()
        {
            return Execute(request, response => Deserialize<T>(response));
        }

        protected Task<IRestResponse> ExecuteAsync(IRestRequest request)
        {
            return ExecuteAsync(request, CancellationToken.None);
        }

        protected Task<IRestResponse> ExecuteAsync(IRestRequest request, CancellationToken cancellationToken)
        {
            return ExecuteAsync(request, response => response, cancellationToken);
        }

        protected Task<T> ExecuteAsync<T>(IRestRequest request) where T : new()
        {
            return ExecuteAsync<T>(request, CancellationToken.None);
        }

        protected Task<T> ExecuteAsync<T>(IRestRequest request, CancellationToken cancellationToken) where T : new()
        {
            return ExecuteAsync(request, response => Deserialize<T>(response), cancellationToken);
        }

        /// <summary>
        /// A failure is wrapped in a SerializationException when throwOnError is set; otherwise it
        /// is logged and default(T) is returned. So an unreadable body on a 200 reaches the caller
        /// as null for reference types.
        /// </summary>
        protected virtual T Deserialize<T>(IRestResponse response, bool throwOnError = false)
        {
            try
            {
                var deserializer = new DataContractJsonDeserializer(DateFormat);
                return deserializer.Deserialize<T>(response);
            }
            catch (Exception ex)
            {
                if (throwOnError) throw new SerializationException("Error while deserializing json!", ex);
                logger.Error("Error while deserializing json!", ex);
            }
            return default(T);
        }

        protected virtual IAuthenticator CreateAuthenticator()
        {
            return null;
        }

        /// <summary>
        /// Only 200 counts as success. For example, a 201 Created falls through every check to
        /// UnhandledError, which logs "Unhandled error (code=Created)", and the call returns
        /// default.
        /// </summary>
        protected virtual bool IsSuccess(IRestResponse response)
        {
            return response.StatusCode == HttpStatusCode.OK;
        }

        protected virtual bool IsNotFound(IRestResponse response)
        {
            return response.StatusCode == HttpStatusCode.NotFound;
        }

        protected virtual bool IsUnauthorized(IRestResponse response)
        {
            return response.StatusCode == HttpStatusCode.Unauthorized;
        }

        /// <summary>
        /// 400, 403 and 500 go to the error callback or HandleError. Any other code not caught by
        /// the earlier checks goes to UnhandledError.
        /// </summary>
        protected virtual bool IsHandledError(IRestResponse response)
        {
            switch (response.StatusCode)
            {
            case HttpStatusCode.BadRequest:
            case HttpStatusCode.Forbidden:
            case HttpStatusCode.InternalServerError:
                return true;
            }
            return false;
        }

        protected virtual void HandleError(IRestResponse response)
        {
            logger.Warn("Server error:");
            logger.Warn(response.Content);
        }

        /// <summary>
        /// A 404 is treated like any unhandled code. Execute calls this without throwOnError, so by
        /// default it logs instead of throwing.
        /// </summary>
        protected virtual void HandleNotFound(IRestResponse response, bool throwOnError = false)
        {
            UnhandledError(response, throwOnError);
        }

        /// <summary>
        /// Empty by default, so a 401 that isn't retried ends with the default result and no log
        /// entry.
        /// </summary>
        protected virtual void HandleUnauthorized(IRestResponse response)
        {
        }

        /// <summary>
        /// With throwOnError the RestException carries the whole response, so callers can inspect
        /// its status and content.
        /// </summary>
        protected virtual void UnhandledError(IRestResponse response, bool throwOnError = false)
        {
            if (throwOnError) throw new RestException(response);
            logger.WarnFormat("Unhandled error (code={0})", response.StatusCode);
        }

        /// <summary>
        /// Turns a successful response into the caller's result: the identity for the raw-response
        /// overloads, and Deserialize&lt;T&gt; for the typed ones.
        /// </summary>
        protected delegate TResult ResultDelegate<in TResponse, out TResult>(TResponse response)
            where TResponse : IRestResponse;

        /// <summary>
        /// Synchronous pipeline in which every Execute overload ends. Checks run in this order:
        /// transport failure, 200, 204, 404, 401, handled error, anything else. Every branch after
        /// the 200 returns default(TResult) unless a hook or callback throws.
        /// </summary>
        protected TResult Execute<TResult>(IRestRequest request, ResultDelegate<IRestResponse, TResult> result, Action<TResult> successCallback = null, Action<IRestResponse> errorCallback = null, bool retryAuthentication = true)
        {
            var client = CreateClient(BaseUrl);

            // Exactly one of the next two branches runs. Without HasAuthentication, the subclass's
            // Authenticate configures the fresh client. With it, the client gets
            // CreateAuthenticator's result, which is null unless overridden.
            if (!HasAuthentication)
            {
                Authenticate(client);
            }

            if (HasAuthentication)
            {
                client.Authenticator = CreateAuthenticator();
            }

            if (logger.IsVerboseEnabled())
            {
                LogRequest(client, request);
            }

            var response = client.Execute(request);

            if (logger.IsVerboseEnabled())
            {
                LogResponse(response);
            }

            // ErrorException holds a failure RestSharp recorded instead of an HTTP answer. A
            // timeout is rethrown as TimeoutException with the same message; any other exception
            // is rethrown as is.
            if (response.ErrorException != null)
            {
                var exception = response.ErrorException;
                if (response.ResponseStatus == ResponseStatus.TimedOut)
                {
                    throw new TimeoutException(exception.Message);
                }
                throw exception;
            }

            if (IsSuccess(response))
            {
                // The success callback runs before the return, so an exception it throws
                // propagates out of Execute.
                var results = result(response);
                if (successCallback != null)
                {
                    successCallback(results);
                }
                return results;
            }

            // A 204 returns default without calling either the success callback or the error
            // callback.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return default(TResult);
            }
            
            if (IsNotFound(response))
            {
                HandleNotFound(response);
            }
            else if (IsUnauthorized(response))
            {
                // The recursive call passes retryAuthentication false, so there is at most one
                // retry. A second 401 goes to HandleUnauthorized. The retry builds its own client
                // through CreateClient.
                if (retryAuthentication && CanRetryAuthentication(response))
                {
                    Authenticate(client);
                    return Execute(request, result, successCallback, errorCallback, retryAuthentication: false);
                }

                HandleUnauthorized(response);
            }
            else if (IsHandledError(response))
            {
                // When given, errorCallback replaces the HandleError logging rather than adding to
                // it.
                if (errorCallback != null)
                {
                    errorCallback(response);
                }
                else
                {
                    HandleError(response);
                }
            }
            else
            {
                UnhandledError(response);
            }

            return default(TResult);
        }

        /// <summary>
        /// Asynchronous twin of Execute, with the same order of checks and the same outcomes. The
        /// cancellation token reaches RestSharp and the retry, and ConfigureAwait(false) keeps
        /// continuations off the caller's synchronization context.
        /// </summary>
        protected async Task<TResult> ExecuteAsync<TResult>(IRestRequest request, ResultDelegate<IRestResponse, TResult> result, CancellationToken cancellationToken, Action<TResult> successCallback = null, Action<IRestResponse> errorCallback = null, bool retryAuthentication = true)
        {
            var client = CreateClient(BaseUrl);

            if (!HasAuthentication)
            {
                Authenticate(client);
            }

            if (HasAuthentication)
            {
                client.Authenticator = CreateAuthenticator();
            }

            if (logger.IsVerboseEnabled())
            {
                LogRequest(client, request);
            }

            var response = await client.ExecuteTaskAsync(request, cancellationToken).ConfigureAwait(false);

            if (logger.IsVerboseEnabled())
            {
                LogResponse(response);
            }

            if (response.ErrorException != null)
            {
                var exception = response.ErrorException;
                if (response.ResponseStatus == ResponseStatus.TimedOut)
                {
                    throw new TimeoutException(exception.Message);
                }
                throw exception;
            }

            if (IsSuccess(response))
            {
                var results = result(response);
                if (successCallback != null)
                {
                    successCallback(results);
                }
                return results;
            }

            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return default(TResult);
            }
            
            if (IsNotFound(response))
            {
                HandleNotFound(response);
            }
            else if (IsUnauthorized(response))
            {
                if (retryAuthentication && CanRetryAuthentication(response))
                {
                    Authenticate(client);
                    return await ExecuteAsync(request, result, cancellationToken, successCallback, errorCallback, retryAuthentication: false).ConfigureAwait(false);
                }

                HandleUnauthorized(response);
            }
            else if (IsHandledError(response))
            {
                if (errorCallback != null)
                {
                    errorCallback(response);
                }
                else
                {
                    HandleError(response);
                }
            }
            else
            {
                UnhandledError(response);
            }

            return default(TResult);
        }

        private void LogRequest(IRestClient client, IRestRequest request)
        {
            var uri = client.BuildUri(request);
            logger.VerboseFormat(">> {0} {1}", request.Method, uri.PathAndQuery);
            // Only the first RequestBody parameter is logged, and only when its value is non-null.
            var body = request.Parameters.FirstOrDefault(param => param.Type == ParameterType.RequestBody);
            if (body != null && body.Value != null)
                logger.Verbose(body.Value.ToString());
        }

        private void LogResponse(IRestResponse response)
        {
            // Writes the status as a number with its description, followed by the raw body.
            logger.VerboseFormat("<< {0} {1}", ((int)response.StatusCode), response.StatusDescription);
            if (response.Content != null)
                logger.Verbose(response.Content);
        }

    }

    /// <summary>
    /// Variant whose error callbacks receive the response body deserialized into TError, for the
    /// codes IsHandledError accepts.
    /// </summary>
    public abstract class BaseRestClient<TError> : BaseRestClient
    {
        public delegate void ErrorCallback(TError error);

        protected BaseRestClient()
            : this(LogFactory.CreateDefault()) { }

        protected BaseRestClient(LogFactory loggerFactory)
            : base(loggerFactory) { }

        protected void Execute(IRestRequest request, ErrorCallback errorCallback)
        {
            // Runs without a success callback; only the error path is of interest to callers of
            // this overload.
            Execute(request, null, errorCallback);
        }

        protected void Execute(IRestRequest request, Action<IRestResponse> successCallback, ErrorCallback errorCallback)
        {
            Execute(
                request,
                response => response,
                successCallback,
                response => HandleError(response, errorCallback));
        }

        protected void Execute<T>(IRestRequest request, Action<T> successCallback, ErrorCallback errorCallback) where T : new()
        {
            Execute(
                request,
                response => Deserialize<T>(response),
                successCallback,
                response => HandleError(response, errorCallback));
        }

        protected async Task ExecuteAsync(IRestRequest request, ErrorCallback errorCallback)
        {
            await ExecuteAsync(request, null, errorCallback).ConfigureAwait(false);
        }

        protected async Task ExecuteAsync(IRestRequest request, Action<IRestResponse> successCallback, ErrorCallback errorCallback)
        {
            await ExecuteAsync(
                request,
                response => response,
                CancellationToken.None,
                successCallback,
                response => HandleError(response, errorCallback)).ConfigureAwait(false);
        }

        protected async Task ExecuteAsync<T>(IRestRequest request, Action<T> successCallback, ErrorCallback errorCallback) where T : new()
        {
            await ExecuteAsync(
                request,
                response => Deserialize<T>(response),
                CancellationToken.None,
                successCallback,
                response => HandleError(response, errorCallback)).ConfigureAwait(false);
        }

        /// <summary>
        /// Deserializes with throwOnError true, so an error body that can't be read as TError
        /// throws SerializationException out of Execute instead of reaching the callback. With no
        /// callback, the base HandleError logs the raw content.
        /// </summary>
        private void HandleError(IRestResponse response, ErrorCallback errorCallback)
        {
            var error = Deserialize<TError>(response, throwOnError: true);

            if (errorCallback != null)
            {
                errorCallback(error);
            }
            else
            {
                HandleError(response);
            }
        }
    }
}
