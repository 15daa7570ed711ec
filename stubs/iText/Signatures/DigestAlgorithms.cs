// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace iText.Signatures
{
    public sealed class DigestAlgorithms
    {
        private static readonly Dictionary<string, string> names = new Dictionary<string, string>
        {
            { "1.3.14.3.2.26", "SHA1" },
            { "2.16.840.1.101.3.4.2.4", "SHA224" },
            { "2.16.840.1.101.3.4.2.1", "SHA256" },
            { "2.16.840.1.101.3.4.2.2", "SHA384" },
            { "2.16.840.1.101.3.4.2.3", "SHA512" },
        };

        /// <summary>
        /// Only SHA-1 and the SHA-2 sizes are known in this stub, so a name such as MD5 or
        /// RIPEMD160 gives null here, unlike iText, which maps those names too.
        /// </summary>
        private static readonly Dictionary<string, string> oids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SHA1", "1.3.14.3.2.26" }, { "SHA-1", "1.3.14.3.2.26" },
            { "SHA224", "2.16.840.1.101.3.4.2.4" }, { "SHA-224", "2.16.840.1.101.3.4.2.4" },
            { "SHA256", "2.16.840.1.101.3.4.2.1" }, { "SHA-256", "2.16.840.1.101.3.4.2.1" },
            { "SHA384", "2.16.840.1.101.3.4.2.2" }, { "SHA-384", "2.16.840.1.101.3.4.2.2" },
            { "SHA512", "2.16.840.1.101.3.4.2.3" }, { "SHA-512", "2.16.840.1.101.3.4.2.3" },
        };

        public static string GetDigest(string oid)
        {
            return names.TryGetValue(oid, out string name) ? name : oid;
        }

        public static string GetAllowedDigest(string name)
        {
            if (name == null)
            {
                throw new ArgumentException("The digest algorithm name is null.");
            }
            return oids.TryGetValue(name, out string oid) ? oid : null;
        }

        /// <summary>The digest of the whole stream.</summary>
        public static byte[] Digest(Stream data, string hashAlgorithm)
        {
            IDigest digest = GetMessageDigest(hashAlgorithm);
            byte[] buffer = new byte[8192];
            int n;
            while ((n = data.Read(buffer, 0, buffer.Length)) > 0)
            {
                digest.BlockUpdate(buffer, 0, n);
            }
            return DigestUtilities.DoFinal(digest);
        }

        /// <summary>A digest engine for a name such as "SHA-256" or "SHA256".</summary>
        internal static IDigest GetMessageDigest(string hashAlgorithm)
        {
            string oid = GetAllowedDigest(hashAlgorithm) ?? throw new ArgumentException("Unknown digest algorithm: " + hashAlgorithm);
            return DigestUtilities.GetDigest(oid);
        }
    }
}
