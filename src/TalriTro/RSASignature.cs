/*
 * Signs data with the RSA private key of an X.509 certificate using PKCS#1 v1.5 padding. The
 * constructor fixes the certificate and a normalized digest name. Sign hashes and signs a whole
 * message and keeps it so GetDataToBeSigned can return it afterwards, while SignHash signs a
 * digest the caller already computed.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Signatures;
using Org.BouncyCastle.Asn1.Pkcs;
using TalriTro.pdf;

namespace TalriTro
{
	public class RSASignature: IExternalSignature, ISignatureHash
	{
		private byte[] _message;
		private readonly X509Certificate2 _certificate;
		private readonly string _hashAlgorithm;
		private readonly string _encryptionAlgorithm;

		public RSASignature(X509Certificate2 certificate,  string hashAlgorithm)
        {
	        if (!certificate.HasPrivateKey)
		        throw new ArgumentException("Nguồn cung cấp không có Private key");
	        _certificate = certificate;
            // The requested name is mapped to its OID and back, so an alias becomes the canonical
            // digest name that HashAlgorithmName is later built from.
            _hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigest(hashAlgorithm));
			// Only certificates whose public-key OID is rsaEncryption are accepted, so any other
			// key type fails here rather than at signing time.
			if (certificate.PublicKey.Oid.Value == PkcsObjectIdentifiers.RsaEncryption.Id)
            {
                _encryptionAlgorithm = "RSA";
            }
            else
            {
                throw new ArgumentException("Phương thức mã hoá không được hỗ trợ" + certificate.GetKeyAlgorithm());
            }
        }

		public virtual byte[] Sign(byte[] message)
		{
			// Kept before signing, so GetDataToBeSigned returns null until Sign has run once and
			// then returns the last message given.
			_message = message;
			using (var rsa = _certificate.GetRSAPrivateKey())
			{
				if (rsa != null)
				{
					var hashName = new HashAlgorithmName(_hashAlgorithm);
					return rsa.SignData(message, hashName, RSASignaturePadding.Pkcs1);
				}
				throw new Exception("Nguồn cung cấp sai định dạng" + _certificate.GetKeyAlgorithm());
			}
		}

		public virtual string GetHashAlgorithm()
		{
			return _hashAlgorithm;
		}

		public virtual string GetEncryptionAlgorithm()
		{
			return _encryptionAlgorithm;
		}

		public byte[] GetDataToBeSigned()
		{
			return _message;
		}

		/// <summary>
		/// hashValue must already be the digest for _hashAlgorithm, with that algorithm's output
		/// length, because it is wrapped and signed without being hashed again.
		/// </summary>
		public virtual byte[] SignHash(byte[] hashValue)
		{
			using (var rsa = _certificate.GetRSAPrivateKey())
			{
				if (rsa != null)
				{
					var hashName = new HashAlgorithmName(_hashAlgorithm);
					return rsa.SignHash(hashValue, hashName, RSASignaturePadding.Pkcs1);
				}
				throw new Exception("Nguồn cung cấp sai định dạng" + _certificate.GetKeyAlgorithm());
			}
		}
    }	
}
