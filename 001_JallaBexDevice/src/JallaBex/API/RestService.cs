/*
 * Base class for REST services that sign requests with an OAuth2 token held in a static property
 * shared by every instance and loaded from settings on construction. A token is obtained either by
 * the client-credentials request or by VerifyToken. Each of these, on success, saves the id,
 * domain and token to settings and raises CredentialsChanged. Rejected credentials and
 * unauthorized responses raise BadCredentials through the event broker the constructor registers
 * with. Clients get a User-Agent built once from application, OS, code-signing and .NET details,
 * and requests get an Accept-Language header from settings. TLS chains that fail normal building
 * are accepted only when their last element matches a fixed thumbprint list.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Deserializers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using JallaBex.API.Authorization;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.Support;
using StringWriter = System.IO.StringWriter;

namespace JallaBex.API
{
    public abstract class RestService : BaseService
    {
        /// <summary>
        /// Raised from HandleUnauthorized and when the credential request throws an
        /// AuthorizationException.
        /// </summary>
        [EventPublication("JallaBex.API.BAD_CREDENTIALS")]
        public event EventHandler BadCredentials;
        /// <summary>
        /// Raised only after a new token and its details have been written to settings, so handlers
        /// read the new values.
        /// </summary>
        [EventPublication("JallaBex.API.CREDENTIALS_CHANGED")]
        public event EventHandler CredentialsChanged;

        protected RestService(ISettingsService settingsService, EventBroker eventBroker)
            : this(LogFactory.CreateDefault(), settingsService, eventBroker)
        {
        }

        /// <summary>
        /// Thumbprints accepted for the last element of a chain that fails normal building;
        /// Contains compares them case-sensitively with the uppercase hex that Thumbprint returns.
        /// </summary>
        private readonly string[] VALID_CA_FINGERPRINTS = {
            "DC88D337CC13998F5AF1C5BDDDB56298DF08D3B1",
            "066770BED0B57F26678BFDD8B25720DEF5812600",
            "AD7E1C28B064EF8F6003402014C3D0E3370EB58A",
            "951FA7AB9932C60375394007E9F92A8450251E34",
            "066770BED0B57F26678BFDD8B25720DEF5812600"
        };

        /// <summary>
        /// Builds the User-Agent once, when the static fields are first initialized, and every
        /// client reuses that string.
        /// </summary>
        private static class UserAgent
        {
            /// <summary>
            /// Gives, for example, App/1.0 (Windows 10 Pro Release 22H2 (Build 19045); Code Signing
            /// supported; .NET 6.0.5). The .NET part is left out when GetDotnetInfo returns null or
            /// an empty string.
            /// </summary>
            private static string GetUserAgent()
            {
                string dotnetInfo = GetDotnetInfo();

                var platformDescription = new List<string>
                {
                    GetOSVersion(),
                    GetAzureCodeSigningSupport()
                };
                if (!string.IsNullOrEmpty(dotnetInfo))
                {
                    platformDescription.Add(dotnetInfo);
                }

                return $"{ApplicationInfo.AssemblyName}/{ApplicationInfo.Version} ({string.Join("; ", platformDescription)})";
            }

            /// <summary>
            /// Picks the highest version-named folder under Program Files\dotnet\host\fxr. Only
            /// when none is found does it read the .NET Framework 4 registry value, and it returns
            /// null when both lookups fail.
            /// </summary>
            private static string GetDotnetInfo()
            {
                // IsMatch is unanchored, so a folder like 7.0.0-rc.1 passes and then throws in the
                // Version constructor; the inner catch absorbs that and the loop moves on.
                var versionRegex = new Regex(@"\d+(\.\d+)+");
                Version newestVersion = null;
                string dotnetVersion = null;

                try
                {
                    var programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    var dotnetRootPath = PathUtils.Combine(programFilesPath, "dotnet", "host", "fxr");

                    if (Directory.Exists(dotnetRootPath))
                    {

                        var subdirs = Directory.GetDirectories(dotnetRootPath).Select(path => Path.GetFileName(path)).ToList();
                        foreach (var item in subdirs)
                        {
                            try
                            {
                                if (versionRegex.IsMatch(item))
                                {
                                    var version = new Version(item);
                                    if (newestVersion == null || version > newestVersion)
                                    {
                                        newestVersion = version;
                                        // Majors below 5 are labelled .NET Core: folder 3.1.32
                                        // gives .NET Core 3.1.32, while folder 8.0.1 gives .NET
                                        // 8.0.1.
                                        dotnetVersion = (newestVersion.Major < 5 ? $".NET Core {newestVersion}" : $".NET {newestVersion}");
                                    }
                                }
                            }
                            catch (Exception e)    // invalid version string
                            {
                                if (logger.IsVerboseEnabled())
                                {
                                    logger.Warn($"Unable to parse version! (input={item})", e);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Warn($"Unable to determine .NET (Core) version!", e);
                }

                if (dotnetVersion == null)
                {
                    try
                    {
                        // A missing key makes ndpKey null, and the ?. chain then yields no version
                        // and so no label.
                        using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                        {
                            var version = ndpKey?.GetValue("Version")?.ToString();
                            // Version drops leading zeros, so a value of 4.8.04084 becomes .NET
                            // Framework 4.8.4084.
                            dotnetVersion = !string.IsNullOrEmpty(version) && versionRegex.IsMatch(version) ? $".NET Framework {new Version(version)}" : null;
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Warn($"Unable to determine .NET Framework version!", e);
                    }
                }

                return dotnetVersion;
            }

            private static string GetOSVersion()
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                    {
                        // DisplayVersion is preferred over ReleaseId. If neither is present, the
                        // Release part is dropped and the result is product (Build n). A key that
                        // can't be opened or a non-string value throws into the catch, which falls
                        // back to Environment.OSVersion.
                        var releaseId = (string)key.GetValue("DisplayVersion") ?? (string)key.GetValue("ReleaseId");
                        var build = (string)key.GetValue("CurrentBuild");
                        var product = (string)key.GetValue("ProductName");
                        return !string.IsNullOrEmpty(releaseId) ? $"{product} Release {releaseId} (Build {build})" : $"{product} (Build {build})";
                    }
                }
                catch (Exception e)
                {
                    logger.Warn($"Unable to determine OS version!", e);
                    return Environment.OSVersion.ToString();
                }
            }

            private static string GetAzureCodeSigningSupport()
            {
                try
                {
                    // Maps the check to one of three fixed phrases, and any exception gives the
                    // third, unknown.
                    return SystemChecks.AzureCodeSigning() == SystemChecks.Result.Supported ? "Code Signing supported" : "Code Signing not supported";
                }
                catch (Exception e)
                {
                    logger.Warn($"Unable to determine Azure Code Signing support!", e);
                    return "Code Signing support unknown";
                }
            }

            /// <summary>
            /// Declared before Value because static initializers run in textual order, and
            /// GetUserAgent logs through this field.
            /// </summary>
            private static readonly ILog logger = LogManager.GetLogger(typeof(UserAgent));

            public static readonly string Value = GetUserAgent();
        }

        protected RestService(LogFactory loggerFactory, ISettingsService settingsService, EventBroker eventBroker)
            : base(loggerFactory, settingsService)
        {
            eventBroker.Register(this);
            // Writes the static token, so each new instance replaces the token shared by all
            // instances with what settings hold now, possibly null.
            AccessToken = LoadToken();
        }

        /// <summary>
        /// Null means no token, which HasAuthentication reports; it is set by the constructor,
        /// Authenticate, RefreshToken and VerifyToken.
        /// </summary>
        private static IAuthorizationToken AccessToken { get; set; }

        protected override IRestClient CreateClient(string baseUrl)
        {
            var restClient = base.CreateClient(baseUrl);
            restClient.UserAgent = UserAgent.Value;
            return restClient;
        }

        protected override RestRequest CreateRequest(string resource, Method method)
        {
            // Settings are loaded on every request, so a culture change applies to the next
            // request without recreating the service.
            var settings = settingsService.Load();
            var request = base.CreateRequest(resource, method);
            request.AddHeader("Accept-Language", settings.Culture);
            return request;
        }

        protected override bool HasAuthentication => AccessToken != null;

        /// <summary>
        /// Returns early, keeping the current token, unless both label and password are stored.
        /// Otherwise it replaces the token with the result of the credential request, which is null
        /// when the server rejects the credentials.
        /// </summary>
        protected override void Authenticate(IRestClient client)
        {
            var settings = settingsService.Load();
            if (settings.Label == null || settings.Password == null)
            {
                return;
            }
            AccessToken = RefreshToken(client);
        }

        protected override IAuthenticator CreateAuthenticator()
        {
            // Dereferences the static token, so it needs the non-null AccessToken that
            // HasAuthentication reports.
            return AccessToken.CreateAuthenticator();
        }

        /// <summary>
        /// Only an invalid_token error code allows a retry. The code comes from the JSON body when
        /// there is one, otherwise from the WWW-Authenticate header.
        /// </summary>
        protected override bool CanRetryAuthentication(IRestResponse response)
        {
            logger.Warn("Authorization error:");

            AuthorizationError error = null;
            if (!string.IsNullOrEmpty(response.Content))
            {
                error = Deserialize<AuthorizationError>(response, false);
                logger.Warn(response.Content);
            }
            else
            {
                var header = response
                            .Headers
                            .Where(p => p.Type == ParameterType.HttpHeader && p.Name.Equals("WWW-Authenticate", StringComparison.OrdinalIgnoreCase))
                            .Select(p => p.Value as string)
                            .First();
                error = AuthorizationError.FromHeader(header);
                logger.Warn($"WWW-Authenticate: {header}");
            }

            return error.Error == "invalid_token";
        }

        [Obsolete("Will be removed when username/password is removed")]
        protected async Task<IAuthorizationToken> RefreshToken(IRestClient client, long id, string username, SecureString password)
        {
            // Sends a client-credentials grant with the password as client_secret and, as
            // client_id, the Base64 of the username's UTF-8 bytes.
            var request = new RestRequest("/oauth/token", Method.POST);
            request.AddParameter("client_secret", password.Unwrap());
            request.AddParameter("client_id", username.ToBase64String(Encoding.UTF8));
            request.AddParameter("grant_type", "client_credentials");
            request.Timeout = 3000;

            // Clears the authenticator so the token request carries no Authorization header from a
            // current token.
            client.Authenticator = null;
            var response = await client.ExecuteTaskAsync(request);
            // Network-level failures are rethrown as exceptions instead of being mapped to a
            // status code.
            if (response.ErrorException != null)
            {
                throw response.ErrorException;
            }
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var oAuth2Response = Deserialize<OAuth2Token>(response, false);

                var settings = settingsService.Load();
                AccessToken = oAuth2Response;
                if (settings.Id != id)
                {
                    settings.Id = id;
                }
                settings.Domain = client.BaseUrl.AbsoluteUri;
                settings.AccessToken = oAuth2Response.AccessToken;
                settings.TokenType = oAuth2Response.TokenType;
                // A positive expires_in keeps label and password, so Authenticate can request a
                // fresh token later. Otherwise they are cleared and Authenticate returns early
                // from then on.
                if (oAuth2Response.Expires > 0)
                {
                    settings.Password = password.Unwrap();
                    settings.Label = username;
                }
                else
                {
                    settings.Password = null;
                    settings.Label = null;
                }
                settingsService.Save(settings);

                CredentialsChanged.Raise(this, EventArgs.Empty);
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // A 400 response carries an OAuth error body, and its description becomes the
                // AuthorizationException message.
                var authError = Deserialize<AuthorizationError>(response, false);
                logger.Warn($"Authorization error: {authError.ErrorDescription}");
                throw new AuthorizationException(authError.ErrorDescription);
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // If HandleNotFound returns, control falls through and the current static token is
                // returned unchanged.
                HandleNotFound(response, true);
            }
            else
            {
                throw new AuthorizationException($"Unknown error (code={response.StatusCode})");
            }

            return AccessToken;
        }

        [Obsolete("Will be removed when username/password is removed")]
        private IAuthorizationToken RefreshToken(IRestClient client)
        {
            try
            {
                var settings = settingsService.Load();
                return RefreshToken(client, settings.Id, settings.Label, settings.Password.ToSecureString()).WaitForResult();
            }
            catch (AuthorizationException)
            {
                BadCredentials.Raise(this, EventArgs.Empty);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds a token from stored values with Expires left at 0, and returns null unless both
        /// the token and its type are stored.
        /// </summary>
        private IAuthorizationToken LoadToken()
        {
            var settings = settingsService.Load();
            if (settings.AccessToken == null || settings.TokenType == null)
            {
                return null;
            }

            return new OAuth2Token { AccessToken = settings.AccessToken, TokenType = settings.TokenType };
        }

        /// <summary>
        /// Tests a token the caller already holds by sending the caller's request with it. Only a
        /// success status adopts the token, stores it with id and domain, and clears label and
        /// password, so Authenticate will not refresh it later.
        /// </summary>
        protected async Task<IAuthorizationToken> VerifyToken(IRestClient client, RestRequest request, long id, OAuth2Token accessToken)
        {
            request.Timeout = 3000;
            client.Authenticator = accessToken.CreateAuthenticator();

            var response = await client.ExecuteTaskAsync(request);
            if (response.ErrorException != null)
            {
                throw response.ErrorException;
            }

            if (IsSuccess(response))
            {
                AccessToken = accessToken;
                var settings = settingsService.Load();
                if (settings.Id != id)
                {
                    settings.Id = id;
                }
                settings.Domain = client.BaseUrl.AbsoluteUri;
                settings.AccessToken = accessToken.AccessToken;
                settings.TokenType = accessToken.TokenType;
                settings.Password = null;
                settings.Label = null;
                settingsService.Save(settings);

                CredentialsChanged.Raise(this, EventArgs.Empty);
            }
            else if (IsNotFound(response))
            {
                HandleNotFound(response, true);
            }
            else if (IsUnauthorized(response))
            {
                // An unauthorized response rejects the token and leaves the static token and
                // settings untouched.
                throw new AuthorizationException("Invalid access token!");
            }
            else
            {
                throw new AuthorizationException($"Unknown error (code={response.StatusCode})");
            }

            return AccessToken;
        }

        /// <summary>
        /// Only raises the event; the static token stays set.
        /// </summary>
        protected override void HandleUnauthorized(IRestResponse response)
        {
            BadCredentials.Raise(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rejects outright on a name mismatch or a missing certificate. A chain that builds is
        /// accepted. Otherwise every status must be NoError, UntrustedRoot or PartialChain, and the
        /// last chain element must be in VALID_CA_FINGERPRINTS.
        /// </summary>
        protected override bool CheckCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // RemoteCertificateChainErrors is not in this mask, so chain problems fall through to
            // the checks below instead of failing here.
            if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
            {
                return false;
            }
            bool isValid = true;
            // Build repopulates the passed chain, so the ChainStatus read below reflects this
            // call.
            if (chain.Build(new X509Certificate2(certificate)))
            {
                return true;
            }

            // Returns at the first status that clears isValid, so later statuses are not examined
            // or logged.
            foreach (var status in chain.ChainStatus)
            {
                switch (status.Status)
                {
                    case X509ChainStatusFlags.NoError:
                        break;

                    case X509ChainStatusFlags.UntrustedRoot:
                    case X509ChainStatusFlags.PartialChain:
                        {
                            isValid &= CheckRoot(chain.ChainElements);
                            break;
                        }
                    default:
                        {
                            logger.Warn($"Unhandled X509ChainStatus: {status.Status.ToString()}");
                            isValid = false;
                            break;
                        }
                }

                if (!isValid)
                {
                    return false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Treats the last element as the root. With a partial chain, that is the topmost
        /// certificate the build reached. An empty collection is rejected.
        /// </summary>
        private bool CheckRoot(X509ChainElementCollection elements)
        {
            if (elements.Count == 0)
            {
                return false;
            }

            var root = elements[elements.Count - 1];
            return VALID_CA_FINGERPRINTS.Contains(root.Certificate.Thumbprint);
        }
    }
}
