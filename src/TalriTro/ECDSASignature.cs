/*
 * Signs data for iText's external-signature interface using the ECDSA private key of an X.509
 * certificate. Both signing methods get a fresh key from the certificate on each call and dispose
 * of it afterwards. They differ only in whether the input is hashed first. Both convert .NET's
 * fixed-length r‖s output into the DER SEQUENCE of two INTEGERs.
 */
using iText.Signatures;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalriTro
{
    public class ECDSASignature : IExternalSignature, pdf.ISignatureHash
    {
        private X509Certificate2 certificate;
        private String hashAlgorithm;
        private String encryptionAlgorithm;

        public ECDSASignature(X509Certificate2 certificate, String hashAlgorithm = "SHA256"){
            this.certificate = certificate;
            // Normalizes the requested digest name through iText's digest table; the stored name
            // is later reused as the .NET hash name in Sign.
            this.hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigest(hashAlgorithm));
            this.encryptionAlgorithm = "ECDSA";
        }

        public X509Certificate2 Certificate { get => this.certificate; set => this.certificate = value; }

        public string GetEncryptionAlgorithm()
        {
            return encryptionAlgorithm;
        }

        public string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        public byte[] Sign(byte[] message)
        {
            // The key is null when the certificate carries no ECDSA private key, hence the check
            // below.
            using (var csp = certificate.GetECDsaPrivateKey())
            {
                if (csp == null) throw new ArgumentException("Key not Valid");
                HashAlgorithmName hashName = new HashAlgorithmName(hashAlgorithm);
                byte[] signature = csp.SignData(message, hashName);

                // Splits r‖s in half; with P-256 the 64-byte output gives 32 bytes of r and 32 of
                // s.
                int length = signature.Length / 2;

                var rs = new Org.BouncyCastle.Asn1.Asn1Encodable[2];
                // Sign flag 1 keeps r positive even when its top bit is set.
                rs[0] = new Org.BouncyCastle.Asn1.DerInteger(new Org.BouncyCastle.Math.BigInteger(1, signature.Take(length).ToArray()));
                rs[1] = new Org.BouncyCastle.Asn1.DerInteger(new Org.BouncyCastle.Math.BigInteger(1, signature.Skip(length).ToArray()));

                return new Org.BouncyCastle.Asn1.DerSequence(rs).GetDerEncoded();
            }
        }

        public byte[] SignHash(byte[] hashvalue)
        {
            using (var csp = certificate.GetECDsaPrivateKey())
            {
                if (csp == null) throw new ArgumentException("Key not Valid");
                // Signs the supplied digest as-is, so the configured hash algorithm plays no part
                // here.
                byte[] signature = csp.SignHash(hashvalue);

                int length = signature.Length / 2;

                var rs = new Org.BouncyCastle.Asn1.Asn1Encodable[2];
                rs[0] = new Org.BouncyCastle.Asn1.DerInteger(new Org.BouncyCastle.Math.BigInteger(1, signature.Take(length).ToArray()));
                rs[1] = new Org.BouncyCastle.Asn1.DerInteger(new Org.BouncyCastle.Math.BigInteger(1, signature.Skip(length).ToArray()));

                return new Org.BouncyCastle.Asn1.DerSequence(rs).GetDerEncoded();
            }
        }
    }
}
