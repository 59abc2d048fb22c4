/*
 * Checks and performs logins to the server with the credentials kept in settings, building on the
 * RestService helpers RefreshToken and VerifyToken. IsAuthenticated tries the stored label and
 * password first and falls back to the stored access token, blocking on the async helpers. The
 * retrying Login wraps it and calls HandleUnauthorized after each refused attempt. The
 * domain-based Login and VerifyToken overloads check credentials given by the caller instead, with
 * id -1.
 */
using RestSharp;
using JallaBex.API.Authorization;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Threading.Tasks;

namespace JallaBex.API
{
    public class AuthenticationService : RestService, IAuthenticationService
    {
        public AuthenticationService(ISettingsService settingsService, EventBroker eventBroker) : base(settingsService, eventBroker)
        {
        }

        public bool IsAuthenticated()
        {
            var settings = settingsService.Load();

            // Without a stored domain there is no server to ask, so the device counts as logged
            // out.
            if (settings.Domain == null)
                return false;

            string baseUrl = settings.Domain;

            // Check using username/password
            if (settings.Label != null && settings.Password != null)
            {
                var client = CreateClient(baseUrl);
                // WaitForResult blocks the calling thread until the refresh completes; any
                // non-null result counts as success.
                var result = RefreshToken(client, settings.Id, settings.Label, settings.Password.ToSecureString()).WaitForResult();
                return result != null;
            }
            // Username/password doesn't exist, check via accessToken (exchange for label/password)
            if (settings.AccessToken != null)
            {
                var client = CreateClient(baseUrl);
                return VerifyToken(client, settings.Id, new OAuth2Token()
                    {
                        AccessToken = settings.AccessToken,
                        TokenType = settings.TokenType
                    }).WaitForResult();
            }
            return false;
        }

        /// <summary>
        /// This method will be removed when username/password is removed
        /// </summary>
        [System.Obsolete("Will be removed when username/password is removed")]
        public async Task<bool> Login(string username, string password, string domain)
        {
            var client = CreateClient(domain);
            // Uses id -1, the value the other services treat as not configured.
            var result = await RefreshToken(client, -1, username, password.ToSecureString());
            return result != null;
        }

        public async Task<bool> VerifyToken(string domain, string accessToken)
        {
            var client = CreateClient(domain);
            // The token type is fixed to Bearer here, while IsAuthenticated uses the stored
            // TokenType.
            return await VerifyToken(client, -1, new OAuth2Token() {AccessToken = accessToken, TokenType = "Bearer"});
        }

        /// <summary>
        /// Logs in with the stored label and password, else with the stored token, trying again
        /// as the policy says. Each refused attempt raises BAD_CREDENTIALS. Returns whether the
        /// login succeeded; deferred, the attempts run in the background and this returns false.
        /// </summary>
        public bool Login(RetryPolicy retryPolicy, Authentication.Request request, bool defer)
        {
            // Deferred calls run the same method non-deferred on the thread pool and discard its
            // result, so false here says nothing about the outcome.
            if (defer)
            {
                Task.Run(() => Login(retryPolicy, request, false));
                return false;
            }

            logger.InfoFormat("Logging in as '{0}'...", request.Device?.Name);
            try
            {
                retryPolicy.Retry(() =>
                {
                    try
                    {
                        if (!IsAuthenticated())
                            throw new AuthorizationException("No credentials stored!");
                    }
                    catch (AuthorizationException)
                    {
                        // Rethrowing lets the retry policy count the attempt; exceptions of other
                        // types skip HandleUnauthorized.
                        HandleUnauthorized(null);
                        throw;
                    }
                });
                return true;
            }
            catch (Exception e)
            {
                // Reached when the policy gives up; the last exception is logged and the login
                // reported as failed.
                logger.Error("Login failed!", e);
                return false;
            }
        }

        private async Task<bool> VerifyToken(IRestClient client, long id, OAuth2Token accessToken)
        {
            // A token is accepted when the authenticated device manager endpoint answers with a
            // non-null result.
            var verifyRequest = CreateRequest("/rest-api/devicemanager/authenticated", Method.GET);
            var result = await VerifyToken(client, verifyRequest, id, accessToken);
            return result != null;
        }
    }
}
