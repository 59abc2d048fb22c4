/*
 * Checks RSA signatures over files or byte arrays. The content is hashed with the named algorithm,
 * and the digest is verified against the signature using a public key imported as a CSP blob. The
 * one algorithm name picks both the hash implementation and the OID passed to VerifyHash.
 */
using System.IO;
using System.Security.Cryptography;

namespace JallaBex.Support
{
    public static class HashUtils
    {
        public static bool VerifyFile(string path, byte[] signature, byte[] key, string algorithm = "SHA256")
        {
            return Verify(File.ReadAllBytes(path), signature, key, algorithm);
        }

        public static bool Verify(byte[] content, byte[] signature, byte[] key, string algorithm = "SHA256")
        {
            using(var rsaCsp = new RSACryptoServiceProvider())
            {
                rsaCsp.ImportCspBlob(key);

                var hash = ComputeHash(content, algorithm);
                return rsaCsp.VerifyHash(hash, CryptoConfig.MapNameToOID(algorithm), signature);
            }
        }

        private static byte[] ComputeHash(byte[] content, string algorithmName)
        {
            using(var hashProvider = HashAlgorithm.Create(algorithmName))
            {
                // HashAlgorithm.Create returns null for an unknown name, which becomes an
                // exception here.
                if(hashProvider == null) throw new System.InvalidOperationException("Algorithm " + algorithmName + " is not supported!");

                return hashProvider.ComputeHash(content);
            }
        }
    }
}
