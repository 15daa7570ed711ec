// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
// This file is the building half of PdfPKCS7 (a detached CMS SignedData for an external signature, on BouncyCastle);
// PdfPKCS7.Verify.cs is the reading half.
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using RsassaPssParameters = Org.BouncyCastle.Asn1.Pkcs.RsassaPssParameters;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace iText.Signatures
{
    public partial class PdfPKCS7
    {
        private readonly X509Certificate[] buildChain;
        private readonly string buildDigestOid;
        private byte[] buildSignatureValue;
        private string buildEncryptionAlgorithm;

        /// <summary>For building: the key stays outside (privKey is null), the signature comes in by SetExternalDigest.</summary>
        public PdfPKCS7(ICipherParameters privKey, X509Certificate[] certChain, string hashAlgorithm, bool hasRSAdata)
        {
            buildChain = certChain;
            buildDigestOid = DigestAlgorithms.GetAllowedDigest(hashAlgorithm) ?? throw new ArgumentException("Unknown hash algorithm: " + hashAlgorithm);
        }

        /// <summary>The signature value over the authenticated attributes, and the key algorithm that made it.</summary>
        public void SetExternalDigest(byte[] digest, byte[] rsaData, string digestEncryptionAlgorithm)
        {
            buildSignatureValue = digest;
            buildEncryptionAlgorithm = digestEncryptionAlgorithm;
        }

        /// <summary>A detached SignedData: the chain, one SignerInfo with the signed attributes, and a time stamp over the signature when tsaClient is given.</summary>
        public byte[] GetEncodedPKCS7(byte[] secondDigest, PdfSigner.CryptoStandard sigtype, ITSAClient tsaClient, ICollection<byte[]> ocsp, ICollection<byte[]> crlBytes)
        {
            X509Certificate signer = buildChain[0];
            Asn1Set unsigned = null;
            if (tsaClient != null)
            {
                IDigest digest = tsaClient.GetMessageDigest();
                digest.BlockUpdate(buildSignatureValue, 0, buildSignatureValue.Length);
                byte[] token = tsaClient.GetTimeStampToken(DigestUtilities.DoFinal(digest));
                unsigned = new DerSet(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(token))));
            }
            AlgorithmIdentifier digestAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(buildDigestOid), DerNull.Instance);
            SignerInfo signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(signer.IssuerDN, signer.SerialNumber)),
                digestAlgorithm,
                SignedAttributes(secondDigest, sigtype),
                SignatureAlgorithm(),
                new DerOctetString(buildSignatureValue),
                unsigned);
            Asn1EncodableVector certificates = new Asn1EncodableVector();
            foreach (X509Certificate certificate in buildChain)
            {
                certificates.Add(certificate.CertificateStructure);
            }
            SignedData signedData = new SignedData(
                new DerSet(digestAlgorithm),
                new ContentInfo(CmsObjectIdentifiers.Data, null),
                new DerSet(certificates),
                null,
                new DerSet(signerInfo));
            return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
        }

        /// <summary>The DER signed attributes the external key signs; deterministic (no signing time), so they can be rebuilt.</summary>
        public byte[] GetAuthenticatedAttributeBytes(byte[] secondDigest, PdfSigner.CryptoStandard sigtype, ICollection<byte[]> ocsp, ICollection<byte[]> crlBytes)
        {
            return SignedAttributes(secondDigest, sigtype).GetEncoded(Asn1Encodable.Der);
        }

        /// <summary>Content type and message digest, and for CAdES the signing-certificate-v2 with the SHA-256 hash of the signer certificate.</summary>
        private Asn1Set SignedAttributes(byte[] secondDigest, PdfSigner.CryptoStandard sigtype)
        {
            Asn1EncodableVector attributes = new Asn1EncodableVector();
            attributes.Add(new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)));
            attributes.Add(new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(secondDigest))));
            if (sigtype == PdfSigner.CryptoStandard.CADES)
            {
                X509Certificate signer = buildChain[0];
                IssuerSerial issuerSerial = new IssuerSerial(new GeneralNames(new GeneralName(signer.IssuerDN)), new DerInteger(signer.SerialNumber));
                byte[] certHash = DigestUtilities.CalculateDigest(NistObjectIdentifiers.IdSha256, signer.GetEncoded());
                EssCertIDv2 id = new EssCertIDv2(new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256), certHash, issuerSerial);
                attributes.Add(new Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(new SigningCertificateV2(new[] { id }))));
            }
            return new DerSet(attributes);
        }

        /// <summary>
        /// The SignerInfo's signature algorithm from the key algorithm: rsaEncryption for "RSA", ecdsa-with-SHAx for
        /// "ECDSA", RSASSA-PSS (MGF1 with the same digest, salt of the digest's length) for "...withRSAandMGF1".
        /// </summary>
        private AlgorithmIdentifier SignatureAlgorithm()
        {
            string algorithm = buildEncryptionAlgorithm ?? "";
            if (algorithm.EndsWith("MGF1", StringComparison.OrdinalIgnoreCase) || algorithm.Equals("RSASSA-PSS", StringComparison.OrdinalIgnoreCase))
            {
                AlgorithmIdentifier hash = new AlgorithmIdentifier(new DerObjectIdentifier(buildDigestOid), DerNull.Instance);
                RsassaPssParameters parameters = new RsassaPssParameters(hash,
                    new AlgorithmIdentifier(PkcsObjectIdentifiers.IdMgf1, hash),
                    new DerInteger(DigestUtilities.GetDigest(buildDigestOid).GetDigestSize()),
                    RsassaPssParameters.DefaultTrailerField);
                return new AlgorithmIdentifier(PkcsObjectIdentifiers.IdRsassaPss, parameters);
            }
            if (algorithm.Equals("RSA", StringComparison.OrdinalIgnoreCase))
            {
                return new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance);
            }
            if (algorithm.Equals("ECDSA", StringComparison.OrdinalIgnoreCase))
            {
                string name = DigestAlgorithms.GetDigest(buildDigestOid);
                DerObjectIdentifier oid = name == "SHA1" ? X9ObjectIdentifiers.ECDsaWithSha1
                    : name == "SHA224" ? X9ObjectIdentifiers.ECDsaWithSha224
                    : name == "SHA384" ? X9ObjectIdentifiers.ECDsaWithSha384
                    : name == "SHA512" ? X9ObjectIdentifiers.ECDsaWithSha512
                    : X9ObjectIdentifiers.ECDsaWithSha256;
                return new AlgorithmIdentifier(oid);
            }
            throw new ArgumentException("Unsupported signature algorithm: " + buildEncryptionAlgorithm);
        }
    }
}
