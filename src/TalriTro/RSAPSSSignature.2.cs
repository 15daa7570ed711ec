/*
 * Signs with the RSA private key of an X509Certificate2 using PSS padding, for iText's
 * external-signature interface and pdf.ISignatureHash. The constructor normalises the digest name
 * through iText's DigestAlgorithms and rejects certificates that have no private key or a
 * different key OID. Sign hashes and signs a whole message and remembers it; SignHash signs a
 * digest computed elsewhere.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Signatures;

namespace TalriTro
{
    public class RSAPSSSignature : IExternalSignature, pdf.ISignatureHash
    {
        /// <summary>
        /// Stays null until Sign has run; GetDataToBeSigned returns it.
        /// </summary>
        private byte[] toBeSigned;

        private X509Certificate2 certificate;
        private string encryptionAlgorithm;
        private string hashAlgorithm = "SHA256";

        public RSAPSSSignature(X509Certificate2 certificate, string hashAlgorithm = "SHA256")
        {
            if (!certificate.HasPrivateKey)
            {
                throw new ArgumentException("Se necesita acceso a la llave privada del certificado.");
            }
            this.certificate = certificate;
            // The name is mapped to its OID and back, so Sign and SignHash build HashAlgorithmName
            // from this normalised form.
            this.hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigest(hashAlgorithm));

            if (certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
            {
                // This builds the name from the normalised field, not the hashAlgorithm argument
                // as passed in. For the default, it gives "SHA256withRSAandMGF1".
                this.encryptionAlgorithm = this.hashAlgorithm + "withRSAandMGF1";
            }
            else
            {
                throw new ArgumentException("Certificado inválido para RSAPSSSignature " + certificate.GetKeyAlgorithm());
            }
        }

        public virtual byte[] Sign(byte[] message)
        {
            this.toBeSigned = message;
            // The key is fetched on each call and disposed afterwards; a certificate without an
            // RSA private key throws.
            using (RSA rsa = certificate.GetRSAPrivateKey())
            {
                if (rsa != null)
                {
                    HashAlgorithmName name = new HashAlgorithmName(hashAlgorithm);

                    return rsa.SignData(message, name, RSASignaturePadding.Pss);
                }
                else
                {
                    throw new Exception("Certificado inválido para RSAPSSSignature " + certificate.GetKeyAlgorithm());
                }
            }
        }
        public virtual string GetHashAlgorithm()
        {
            return this.hashAlgorithm;
        }

        public virtual string GetEncryptionAlgorithm()
        {
            return this.encryptionAlgorithm;
        }

        public byte[] GetDataToBeSigned()
        {
            return toBeSigned;
        }

        /// <summary>
        /// hashValue must already be a digest made with hashAlgorithm; unlike Sign, this leaves
        /// toBeSigned unchanged.
        /// </summary>
        public virtual byte[] SignHash(byte[] hashValue)
        {
            using (RSA rsa = certificate.GetRSAPrivateKey())
            {
                if (rsa != null)
                {
                    HashAlgorithmName name = new HashAlgorithmName(hashAlgorithm);
                    return rsa.SignHash(hashValue, name, RSASignaturePadding.Pss);
                }
                else
                {
                    throw new Exception("Certificado inválido para RSAPSSSignature " + certificate.GetKeyAlgorithm());
                }
            }
        }
    }
}
