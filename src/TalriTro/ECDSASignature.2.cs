using System;
using System.Linq;
using iText.Kernel.Pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;

namespace TalriTro
{
    /// <summary>
    /// Signs with the certificate's ECDsa private key and hands iText a DER-encoded ECDSA signature
    /// rather than the raw form returned by .NET.
    /// </summary>
    public class ECDSASignature : iText.Signatures.IExternalSignature, pdf.ISignatureHash
    {
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
        private string hashAlgorithm;

        public ECDSASignature(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string hashAlgorithm = "SHA256")
        {
            this.certificate = certificate;
            // GetAllowedDigest maps the given name to its OID and GetDigest maps it back, so
            // differently written aliases end up as one canonical digest name.
            this.hashAlgorithm = iText.Signatures.DigestAlgorithms.GetDigest(iText.Signatures.DigestAlgorithms.GetAllowedDigest(hashAlgorithm));
            encryptionAlgorithm = Codec.StringPool.ReadString(3500);
        }




        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate
        {
            get
            {
                return this.certificate;
            }
            set
            {
                this.certificate = value;
            }
        }
        private string encryptionAlgorithm;
        public string GetEncryptionAlgorithm()
        {
            return this.encryptionAlgorithm;
        }

        public string GetHashAlgorithm()
        {
            return this.hashAlgorithm;
        }

        /// <summary>
        /// Hashes the message with the configured digest, then signs it. The private key is fetched
        /// for each call and disposed at the end.
        /// </summary>
        public byte[] Sign(byte[] message)
        {
            using (System.Security.Cryptography.ECDsa key = this.certificate.GetECDsaPrivateKey())
            {
                if (key == null)
                    throw new ArgumentException("Certificate does not contain an ECDsa private key");

                // The canonical name from the constructor is passed on as is, so it must also be a
                // name that ECDsa.SignData accepts.
                System.Security.Cryptography.HashAlgorithmName hashAlgorithmName = new System.Security.Cryptography.HashAlgorithmName(this.hashAlgorithm);

                byte[] signature = key.SignData(message, hashAlgorithmName);

                // O DSA do Windows retorna o documento com as suas partes inteiras concatenadas ||.

                // Não interessa para a CAdES ou no PDF. Exigem no formato ANS1 com as partes devidamente identificadas
                // Portanto, convertemos no formato ANS1.

                int bytesNeeded = signature.Length / 2;

                // Pegar apenas a parte R da assinatura.
                byte[] r = signature.Take(bytesNeeded).ToArray();
                // Pegar apenas a parte S da assinatura.
                byte[] s = signature.Skip(bytesNeeded).ToArray();

                // São inteiros com a respetiva assinatura.
                BigInteger rInt = new BigInteger(1, r);
                // Sign value 1 makes both halves read as unsigned big-endian numbers, so a leading
                // byte of 0x80 or above does not give a negative value.
                BigInteger sInt = new BigInteger(1, s);

                // DER SEQUENCE { INTEGER r, INTEGER s }. DerInteger adds a 0x00 pad or drops
                // leading zeros as needed, so the encoded length varies from signature to
                // signature.
                Asn1Encodable[] encodables = new Asn1Encodable[2];
                encodables[0] = new DerInteger(rInt);
                encodables[1] = new DerInteger(sInt);

                // Aaqui na ANS1 começa a ter a pinta da assinatura.
                return new DerSequence(encodables).GetDerEncoded();

            }
        }




        /// <summary>
        /// Takes an already computed digest, so no hash algorithm is applied here. The caller must
        /// pass a digest made with GetHashAlgorithm().
        /// </summary>
        public byte[] SignHash(byte[] hashvalue)
        {

            using (System.Security.Cryptography.ECDsa ecdsaKey = this.certificate.GetECDsaPrivateKey())
            {
                if (ecdsaKey == null)
                    throw new ArgumentException("Certificate does not contain an ECDsa private key");

                // Returns r||s with both halves of equal width. For P-256 that is 64 bytes, split
                // 32/32 below.
                byte[] signature = ecdsaKey.SignHash(hashvalue);

                // O DSA do Windows retorna o documento com as suas partes inteiras concatenadas ||

                // Não interessa para a CAdES ou no PDF. Exigem no formato ANS1 com as partes devidamente identificadas
                // Portanto, convertemos no formato ANS1.
                int bytesNeeded = signature.Length / 2;

                // Pegar apenas a parte R da assinatura.
                byte[] r = signature.Take(bytesNeeded).ToArray();

                // Pegar apenas a parte S da assinatura.
                byte[] s = signature.Skip(bytesNeeded).ToArray();

                // São inteiros com a respetiva assinatura.
                BigInteger rInt = new BigInteger(1, r);
                // Like Sign, both halves are read as unsigned.
                BigInteger sInt = new BigInteger(1, s);

                Asn1Encodable[] encodables = new Asn1Encodable[2];
                encodables[0] = new DerInteger(rInt);
                encodables[1] = new DerInteger(sInt);

                // Aaqui na ANS1 começa a ter a pinta da assinatura.
                return new DerSequence(encodables).GetDerEncoded();
            }
        }
    }
}
