using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Cms;
using iText.Kernel.Pdf;
using iText.Signatures;
using Org.BouncyCastle.Security;
using TalriTro.pdf;
using Org.BouncyCastle.X509;
using System.Security.Cryptography.X509Certificates;
namespace TalriTro
{
    /// <summary>
    /// Implementation of signature private key with PSS algorithm.
    /// </summary>
    public class RSAPSSSignature : IExternalSignature, ISignatureHash
    {
        /// <summary>
        /// Saving data to be signed
        /// </summary>
        private byte[] message;

        /// <summary>
        /// Private key and chain of client.
        /// </summary>
        private X509Certificate2 cert;

        /// <summary>
        /// Hash algorithm to hash PDF
        /// </summary>
        private string hashAlgorithm;

        /// <summary>
        /// Encrption algorithm.
        /// </summary>
        private string encAlgorithm;

        /// <summary>
        /// Creates a RSAPSSSignature instance using a certificate.
        /// </summary>
        /// <param name="certificate">The X509Certificate2 with the associated private key. The key can be obtained by certificate.GetRSAPrivateKey().</param>
        /// <param name="hashAlgorithm">The hash algorithm to be used for signing, for example <i>SHA256</i></param>
        public RSAPSSSignature(X509Certificate2 certificate, string hashAlgorithm = "SHA256")
        {
            // Fails at construction rather than at signing time when the certificate has no
            // private key.
            if (!certificate.HasPrivateKey)
            {
                throw new ArgumentException(Constant.PKI_Private_Key_Required);
            }
            this.cert = certificate;
            // The requested name goes through iText's allowed-digest lookup and back to a digest
            // name. This value is the one later passed to HashAlgorithmName.
            this.hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigest(hashAlgorithm));

            // Only keys whose public key OID equals Constant.RSA_OID are accepted; any other key
            // type throws.
            if (certificate.PublicKey.Oid.Value == Constant.RSA_OID)
            {
                // Built from the normalised digest name above, followed by the PSS suffix
                // constant.
                this.encAlgorithm = this.hashAlgorithm + Constant.RSA_SSA_PSS;
            }
            else
            {
                throw new ArgumentException(Constant.Invalid_Cert_Type + certificate.GetKeyAlgorithm());
            }
            

        }

        /// <summary>
        /// User for signing blocked by PSS padding.
        /// </summary>
        /// <param name="message">Content to be signed</param>
        public virtual byte[] Sign(byte[] message)
        {
            // Kept so that GetDataToBeSigned returns the content of the most recent Sign call.
            this.message = message;

            // prepare key
            using (RSA rsa = cert.GetRSAPrivateKey())
            {
                if (rsa != null)
                {
                    var algName = new HashAlgorithmName(hashAlgorithm);
                    // SignData hashes the message itself with the stored algorithm before applying
                    // PSS padding.
                    return rsa.SignData(message, algName, RSASignaturePadding.Pss);
                }
                else
                {
                    throw new Exception(Constant.Sign_Invalid_Cert + cert.GetKeyAlgorithm());
                }
            }
        }

        /// <summary>
        /// Returns hash algorithm name
        /// </summary>
        public virtual string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        /// <summary>
        /// Returns encryption algorithm name
        /// </summary>
        public virtual string GetEncryptionAlgorithm()
        {
            return this.encAlgorithm;
        }

        /// <summary>
        /// Get block content signed
        /// </summary>
        public byte[] GetDataToBeSigned()
        {
            // Null until Sign has been called at least once.
            return this.message;
        }

        /// <summary>
        /// Use for signing blocked by PSS padding.
        /// </summary>
        /// <param name="hashValue">Hash value</param>
        public virtual byte[] SignHash(byte[] hashValue)
        {
            // prepare key
            using (RSA rsa = cert.GetRSAPrivateKey())
            {
                if (rsa != null)
                {
                    var algName = new HashAlgorithmName(hashAlgorithm);
                    // hashValue must already be a digest made with the stored algorithm. Unlike
                    // Sign, nothing is hashed here.
                    return rsa.SignHash(hashValue, algName, RSASignaturePadding.Pss);
                }
                else
                {
                    throw new Exception(Constant.Sign_Invalid_Cert + cert.GetKeyAlgorithm());
                }
            }
        }
    }
}
