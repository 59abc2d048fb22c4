/*
 * Base class for the REST services, whose error bodies are lists of ErrorResponse. The base URL
 * comes from the stored settings. Dates use a fixed UTC format with milliseconds. Not-found
 * responses are checked for tenant errors: a match becomes an AuthorizationException or a call to
 * HandleUnauthorized, and any other not-found goes to the generic UnhandledError path.
 */
using System.Collections.Generic;
using System.Linq;
using RestSharp;
using JallaBex.API.Authorization;
using JallaBex.Device.Manager;
using JallaBex.Rest;
using log4net;

namespace JallaBex.API
{
    public abstract class BaseService : BaseRestClient<List<ErrorResponse>>
    {
        public const long INVALID_ID = -1;
        public const string BAD_CREDENTIALS = "JallaBex.API.BAD_CREDENTIALS";
        public const string CREDENTIALS_CHANGED = "JallaBex.API.CREDENTIALS_CHANGED";
        protected readonly ISettingsService settingsService;

        protected BaseService(LogFactory loggerFactory, ISettingsService settingsService)
            : base(loggerFactory)
        {
            this.settingsService = settingsService;
        }

        protected override string BaseUrl
        {
            // Settings are loaded again on every read of BaseUrl, so it reflects the Domain stored
            // at that moment.
            get { return settingsService.Load().Domain; }
        }

        protected override string DateFormat
        {
            // Three-digit milliseconds followed by a literal Z.
            get { return "yyyy-MM-ddTHH:mm:ss.fff'Z'"; }
        }

        protected override void HandleNotFound(IRestResponse response, bool throwOnError = false)
        {
            // Picks the first error whose code is TenantInactive or TenantNotExists. If no body is
            // deserialized, the null-conditional operator yields null and the response is treated
            // as unhandled.
            var error = Deserialize<List<ErrorResponse>>(response, false)?.FirstOrDefault(e => IsUnauthorized(e));
            if (error == null)
            {
                UnhandledError(response, throwOnError);
            }
            else
            {
                // With throwOnError the caller gets the tenant message as an exception; otherwise
                // the unauthorized handling runs and nothing is thrown.
                if (throwOnError)
                {
                    throw new AuthorizationException(error.Message);
                }
                else
                {
                    HandleUnauthorized(response);
                }
            }
        }

        private bool IsUnauthorized(ErrorResponse error)
        {
            // TenantLocked is not included, so a locked tenant falls through to UnhandledError.
            return error.Code == MessageCode.TenantInactive || error.Code == MessageCode.TenantNotExists;
        }
    }
}
