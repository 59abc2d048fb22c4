/*
 * Configures the REST client used for the API. It overrides the BaseRestClient hooks to supply a
 * fixed base URL, an optional RestSharp authenticator passed in by the caller, a product user
 * agent and a millisecond date format. CheckCertificate accepts a certificate chain the local
 * machine trusts. Otherwise it accepts an untrusted root only when CheckRoot finds the root's
 * thumbprint in a fixed list. CanRetryAuthentication always returns false.
 */
using RestSharp;
using RestSharp.Authenticators;
using JallaBex.Rest;
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace JallaBex.API
{
    public class RestService : BaseRestClient
    {
        private readonly String baseUrl;
        private readonly IAuthenticator authenticator;
        /// <summary>
        /// Starts false and becomes true the first time Authenticate is called; nothing resets it.
        /// </summary>
        private Boolean hasAuthentication;

        /// <summary>
        /// Built once per process as AssemblyName/Version (OS version string).
        /// </summary>
        private static readonly String UserAgent = String.Format("{0}/{1} ({2})", ApplicationInfo.AssemblyName, ApplicationInfo.Version, Environment.OSVersion);

        /// <summary>
        /// SHA-1 thumbprints in uppercase hex, the same form X509Certificate.Thumbprint returns, so
        /// the ordinal Contains in CheckRoot can match them.
        /// </summary>
        private readonly String[] VALID_CA_FINGERPRINTS = new[]
        {
            "DC88D337CC13998F5AF1C5BDDDB56298DF08D3B1",
            "066770BED0B57F26678BFDD8B25720DEF5812600"
        };

        protected RestService(String baseUrl)
            : this(baseUrl, null) { }

        protected RestService(String baseUrl, IAuthenticator authenticator)
        {
            this.authenticator = authenticator;
            this.baseUrl = baseUrl;
        }

        protected override String BaseUrl { get { return baseUrl; } }
        /// <summary>
        /// The Z is quoted literal text, so this format appends it without converting the value to
        /// UTC.
        /// </summary>
        protected override String DateFormat { get { return "yyyy-MM-ddTHH:mm:ss.fff'Z'"; } }

        protected override IRestClient CreateClient(String baseUrl)
        {
            var client = base.CreateClient(baseUrl);
            client.UserAgent = UserAgent;
            return client;
        }

        protected override Boolean HasAuthentication { get { return hasAuthentication; } }

        /// <summary>
        /// No credentials are applied here, because the IAuthenticator given to the constructor is
        /// returned from CreateAuthenticator; this call only flips HasAuthentication.
        /// </summary>
        protected override void Authenticate(IRestClient client)
        {
            // We don't do anything here because we are using a 3rd party IAuthenticator
            this.hasAuthentication = true;
        }

        protected override IAuthenticator CreateAuthenticator()
        {
            return authenticator;
        }

        /// <summary>
        /// Returning false means an authorization failure is only logged, with the raw response
        /// body written as a second warning.
        /// </summary>
        protected override Boolean CanRetryAuthentication(IRestResponse response)
        {
            logger.Warn("Authorization error:");
            logger.Warn(response.Content);
            return false;
        }

        /// <summary>
        /// A name mismatch or a missing certificate is rejected at once.
        /// RemoteCertificateChainErrors is not in that mask, so chain problems go on to a fresh
        /// chain.Build, and a successful build accepts the certificate. Otherwise each chain status
        /// is inspected: UntrustedRoot passes only if CheckRoot finds the root thumbprint in the
        /// list, NoError is ignored, and any other status, such as an expired certificate, rejects.
        /// </summary>
        protected override Boolean CheckCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            var isOk = true;

            if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != SslPolicyErrors.None)
            {
                logger.Warn("Certificate rejected: " + sslPolicyErrors);
                return false;
            }

            if (chain.Build(new X509Certificate2(certificate)))
                return true;

            // Check if the errors are ok
            foreach (var status in chain.ChainStatus)
            {
                switch (status.Status)
                {
                    case X509ChainStatusFlags.UntrustedRoot:
                        if (!(isOk &= CheckRoot(chain.ChainElements)))
                            return false;
                        break;

                    case X509ChainStatusFlags.NoError:
                        break;

                    default:
                        logger.Warn("Unhandled X509ChainStatus: " + status.Status);
                        return false;
                }
            }

            return isOk;
        }

        private Boolean CheckRoot(X509ChainElementCollection elements)
        {
            // Finds what is the root CA of the cert and validates if it is one we consider as valid
            if (elements.Count == 0)
                return false;

            // X509Chain orders its elements from the end certificate upward, so the last element
            // is the root.
            var root = elements[elements.Count - 1];
            return VALID_CA_FINGERPRINTS.Contains(root.Certificate.Thumbprint);
        }
    }
}
