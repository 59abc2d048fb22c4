using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace JallaBex.Support
{
    public static class SystemChecks
    {
        public enum Result
        {
            Supported,
            NotSupported
        }

        /// <summary>
        /// Files signed through Azure code signing chain up to this root, which older systems lack.
        /// </summary>
        private const string AzureCodeSigningRoot = "Microsoft Identity Verification Root Certificate Authority 2020";

        public static Result AzureCodeSigning()
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);

                return store.Certificates.Cast<X509Certificate2>().Any(certificate => certificate.Subject.Contains(AzureCodeSigningRoot))
                    ? Result.Supported
                    : Result.NotSupported;
            }
        }
    }
}
