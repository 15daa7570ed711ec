using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalriTro
{
    /// <summary>
    /// The key of XadesSigner's two-step signing (SHA256WITHNONE): it stands for the certificate's key,
    /// which is held elsewhere. Signing with it leaves the SHA-256 digest of the canonical SignedInfo as
    /// the signature value (GetSignatureValue); the signature made outside goes in with UpdateSignature.
    /// </summary>
    public class PreSignKey : AsymmetricAlgorithm
    {
        public PreSignKey(X509Certificate2 certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate), "Two-step signing needs the signer's certificate.");
            using (AsymmetricAlgorithm publicKey = (AsymmetricAlgorithm)certificate.GetRSAPublicKey() ?? certificate.GetECDsaPublicKey())
            {
                if (publicKey == null)
                    throw new ArgumentException("The certificate has no RSA or ECDSA key.", nameof(certificate));
                KeySizeValue = publicKey.KeySize;
            }
        }
    }
}
