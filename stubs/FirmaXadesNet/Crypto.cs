// Part of our stand-in for FirmaXadesNet (not available here), written from its callers in
// TalriTro/XadesSigner.cs: digest and signature methods, the signer, and the SignatureDescriptions
// that System.Security.Cryptography.Xml lacks (RSA-PSS, ECDSA and the two-step "none").
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FirmaXadesNet.Crypto
{
    public class DigestMethod
    {
        internal static readonly DigestMethod SHA1 = new DigestMethod("http://www.w3.org/2000/09/xmldsig#sha1", "1.3.14.3.2.26", HashAlgorithmName.SHA1);
        public static readonly DigestMethod SHA256 = new DigestMethod("http://www.w3.org/2001/04/xmlenc#sha256", "2.16.840.1.101.3.4.2.1", HashAlgorithmName.SHA256);
        public static readonly DigestMethod SHA384 = new DigestMethod("http://www.w3.org/2001/04/xmldsig-more#sha384", "2.16.840.1.101.3.4.2.2", HashAlgorithmName.SHA384);
        public static readonly DigestMethod SHA512 = new DigestMethod("http://www.w3.org/2001/04/xmlenc#sha512", "2.16.840.1.101.3.4.2.3", HashAlgorithmName.SHA512);
        private static readonly DigestMethod[] All = { SHA1, SHA256, SHA384, SHA512 };

        private DigestMethod(string uri, string oid, HashAlgorithmName name)
        {
            URI = uri;
            Oid = oid;
            Name = name;
        }

        public string URI { get; }
        internal string Oid { get; }
        internal HashAlgorithmName Name { get; }

        public static DigestMethod GetByOid(string oid)
        {
            return All.FirstOrDefault(d => d.Oid == oid) ?? throw new NotSupportedException("Unsupported digest algorithm OID: " + oid);
        }

        internal static DigestMethod GetByUri(string uri)
        {
            return All.FirstOrDefault(d => d.URI == uri) ?? throw new NotSupportedException("Unsupported digest method: " + uri);
        }

        internal HashAlgorithm Create()
        {
            return Name == HashAlgorithmName.SHA1 ? System.Security.Cryptography.SHA1.Create()
                : Name == HashAlgorithmName.SHA384 ? System.Security.Cryptography.SHA384.Create()
                : Name == HashAlgorithmName.SHA512 ? System.Security.Cryptography.SHA512.Create()
                : System.Security.Cryptography.SHA256.Create();
        }
    }

    public class SignatureMethod
    {
        public static readonly SignatureMethod SHA256withNONE = new SignatureMethod("http://www.w3.org/2001/04/xmldsig-more#none-sha256", null);
        public static readonly SignatureMethod SHA256withRSA = new SignatureMethod("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", typeof(RSA));
        public static readonly SignatureMethod SHA512withRSA = new SignatureMethod("http://www.w3.org/2001/04/xmldsig-more#rsa-sha512", typeof(RSA));
        public static readonly SignatureMethod SHA256withRSAandMGF1 = new SignatureMethod("http://www.w3.org/2007/05/xmldsig-more#sha256-rsa-MGF1", typeof(RSA));
        public static readonly SignatureMethod SHA256withECDSA = new SignatureMethod("http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256", typeof(ECDsa));
        public static readonly SignatureMethod SHA384withECDSA = new SignatureMethod("http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384", typeof(ECDsa));
        public static readonly SignatureMethod SHA512withECDSA = new SignatureMethod("http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512", typeof(ECDsa));

        private SignatureMethod(string uri, Type keyType)
        {
            URI = uri;
            KeyType = keyType;
        }

        public string URI { get; }
        // The key type the method signs with; null for "none", whose key only stands for the certificate.
        internal Type KeyType { get; }
    }

    public class Signer : IDisposable
    {
        private readonly bool ownsKey;

        public Signer(X509Certificate2 certificate, AsymmetricAlgorithm signingKey)
        {
            Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate), "A signing certificate is required.");
            if (signingKey == null)
            {
                signingKey = (AsymmetricAlgorithm)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey()
                    ?? throw new CryptographicException("The certificate has no RSA or ECDSA private key.");
                ownsKey = true;
            }
            SigningKey = signingKey;
        }

        internal X509Certificate2 Certificate { get; }
        internal AsymmetricAlgorithm SigningKey { get; }

        public void Dispose()
        {
            if (ownsKey)
                SigningKey.Dispose();
        }
    }

    // Carries the signer's public key when a "none-sha256" signature is checked: SignedXml only hands a key
    // to a description whose KeyAlgorithm type it derives from, and "none" may stand for RSA or ECDSA.
    internal sealed class NoneVerifyKey : AsymmetricAlgorithm
    {
        public NoneVerifyKey(AsymmetricAlgorithm inner)
        {
            Inner = inner;
        }

        public AsymmetricAlgorithm Inner { get; }
    }

    // One description per method URI: kind 'R' is RSA PKCS#1 v1.5, 'P' RSA-PSS (salt = hash length), 'E' ECDSA
    // (r||s as XMLDSig writes it), 'N' none: signing yields the digest itself, to be signed outside, and
    // checking accepts an RSA PKCS#1 v1.5 or ECDSA signature of that digest.
    // Public because CryptoConfig.AddAlgorithm takes only visible types.
    public abstract class XmlSignatureDescription : SignatureDescription
    {
        private readonly HashAlgorithmName hash;
        private readonly char kind;

        private protected XmlSignatureDescription(HashAlgorithmName hash, char kind, Type keyType)
        {
            this.hash = hash;
            this.kind = kind;
            KeyAlgorithm = keyType.AssemblyQualifiedName;
        }

        internal static void Register()
        {
            CryptoConfig.AddAlgorithm(typeof(NoneSha256), SignatureMethod.SHA256withNONE.URI);
            CryptoConfig.AddAlgorithm(typeof(RsaPssSha256), SignatureMethod.SHA256withRSAandMGF1.URI);
            CryptoConfig.AddAlgorithm(typeof(EcdsaSha256), SignatureMethod.SHA256withECDSA.URI);
            CryptoConfig.AddAlgorithm(typeof(EcdsaSha384), SignatureMethod.SHA384withECDSA.URI);
            CryptoConfig.AddAlgorithm(typeof(EcdsaSha512), SignatureMethod.SHA512withECDSA.URI);
            // XadesSigner.Validate makes the time-stamp's C14N transform through CryptoConfig, which does not know it.
            CryptoConfig.AddAlgorithm(typeof(System.Security.Cryptography.Xml.XmlDsigC14NTransform), System.Security.Cryptography.Xml.SignedXml.XmlDsigC14NTransformUrl);
            CryptoConfig.AddAlgorithm(typeof(System.Security.Cryptography.Xml.XmlDsigExcC14NTransform), System.Security.Cryptography.Xml.SignedXml.XmlDsigExcC14NTransformUrl);
        }

        public override HashAlgorithm CreateDigest()
        {
            return (hash == HashAlgorithmName.SHA384 ? DigestMethod.SHA384 : hash == HashAlgorithmName.SHA512 ? DigestMethod.SHA512 : DigestMethod.SHA256).Create();
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            return new Formatter(this, key);
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            return new Deformatter(this, key);
        }

        private byte[] Sign(AsymmetricAlgorithm key, byte[] digest)
        {
            if (kind == 'N')
                return digest;
            if (kind == 'E')
                return ((ECDsa)key).SignHash(digest);
            return ((RSA)key).SignHash(digest, hash, kind == 'P' ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
        }

        private bool Verify(AsymmetricAlgorithm key, byte[] digest, byte[] signature)
        {
            if (key is NoneVerifyKey none)
                key = none.Inner;
            if (key is ECDsa ecdsa)
                return ecdsa.VerifyHash(digest, signature);
            return ((RSA)key).VerifyHash(digest, signature, hash, kind == 'P' ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
        }

        private sealed class Formatter : AsymmetricSignatureFormatter
        {
            private readonly XmlSignatureDescription owner;
            private AsymmetricAlgorithm key;

            public Formatter(XmlSignatureDescription owner, AsymmetricAlgorithm key)
            {
                this.owner = owner;
                this.key = key;
            }

            public override void SetKey(AsymmetricAlgorithm key) { this.key = key; }
            /// <summary>
            /// The hash name is ignored, so the hash is always the one the description was built
            /// with; .NET's RSAPKCS1SignatureFormatter instead signs with the hash named here.
            /// </summary>
            public override void SetHashAlgorithm(string strName) { }
            public override byte[] CreateSignature(byte[] rgbHash) { return owner.Sign(key, rgbHash); }
        }

        private sealed class Deformatter : AsymmetricSignatureDeformatter
        {
            private readonly XmlSignatureDescription owner;
            private AsymmetricAlgorithm key;

            public Deformatter(XmlSignatureDescription owner, AsymmetricAlgorithm key)
            {
                this.owner = owner;
                this.key = key;
            }

            public override void SetKey(AsymmetricAlgorithm key) { this.key = key; }
            /// <summary>
            /// The name is ignored here as well, whereas RSAPKCS1SignatureDeformatter checks
            /// against the hash named here.
            /// </summary>
            public override void SetHashAlgorithm(string strName) { }
            public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) { return owner.Verify(key, rgbHash, rgbSignature); }
        }
    }

    public sealed class NoneSha256 : XmlSignatureDescription
    {
        public NoneSha256() : base(HashAlgorithmName.SHA256, 'N', typeof(NoneVerifyKey)) { }
    }

    public sealed class RsaPssSha256 : XmlSignatureDescription
    {
        public RsaPssSha256() : base(HashAlgorithmName.SHA256, 'P', typeof(RSA)) { }
    }

    public sealed class EcdsaSha256 : XmlSignatureDescription
    {
        public EcdsaSha256() : base(HashAlgorithmName.SHA256, 'E', typeof(ECDsa)) { }
    }

    public sealed class EcdsaSha384 : XmlSignatureDescription
    {
        public EcdsaSha384() : base(HashAlgorithmName.SHA384, 'E', typeof(ECDsa)) { }
    }

    public sealed class EcdsaSha512 : XmlSignatureDescription
    {
        public EcdsaSha512() : base(HashAlgorithmName.SHA512, 'E', typeof(ECDsa)) { }
    }
}
