// Part of our stand-in for FirmaXadesNet (not available here), written from its callers in
// TalriTro/XadesSigner.cs: what XadesService.Sign takes and what it gives back.
using System;
using System.Xml;
using FirmaXadesNet.Crypto;
using Microsoft.Xades;

namespace FirmaXadesNet.Signature.Parameters
{
    public enum SignaturePackaging
    {
        INTERNALLY_DETACHED,
        HASH_INTERNALLY_DETACHED,
        EXTERNALLY_DETACHED,
        ENVELOPED,
        ENVELOPING
    }

    public class SignaturePolicyInfo
    {
        public string PolicyIdentifier { get; set; }
        // Base64 SHA-256 digest of the policy document; written only when given.
        public string PolicyHash { get; set; }
        public string PolicyUri { get; set; }
    }

    public class DataFormat
    {
        public string MimeType { get; set; }
        public string Description { get; set; }
    }

    public class SignatureParameters
    {
        // Left null, the method follows the key: SHA-256 with RSA or with ECDSA.
        public SignatureMethod SignatureMethod { get; set; }
        public DigestMethod DigestMethod { get; set; } = DigestMethod.SHA256;
        public DateTime? SigningDate { get; set; }
        public SignaturePolicyInfo SignaturePolicyInfo { get; set; }
        public SignaturePackaging SignaturePackaging { get; set; }
        public DataFormat DataFormat { get; set; }
        public string ElementIdToSign { get; set; }
        public string ExternalContentUri { get; set; }
        public Signer Signer { get; set; }
    }
}

namespace FirmaXadesNet.Signature
{
    public class SignatureDocument
    {
        public SignatureDocument()
        {
        }

        internal SignatureDocument(XmlDocument document, XadesSignedXml signature)
        {
            Document = document;
            XadesSignature = signature;
        }

        public XmlDocument Document { get; }
        public XadesSignedXml XadesSignature { get; internal set; }

        public void Save(string fileName)
        {
            if (Document == null)
                throw new InvalidOperationException("The signature document is empty: nothing was signed or no signature matched.");
            Document.Save(fileName);
        }
    }
}

namespace FirmaXadesNet.Signature.Info
{
    // XadesSigner.cs imports this namespace; it holds the names the stand-in shares.
    public static class XadesNames
    {
        public const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";
        public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";
        public const string Base64Encoding = "http://www.w3.org/2000/09/xmldsig#base64";
    }
}
