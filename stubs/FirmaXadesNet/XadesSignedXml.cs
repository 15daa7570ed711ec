// Part of our stand-in for FirmaXadesNet's Microsoft.Xades namespace (not available here), written from
// its callers in TalriTro/XadesSigner.cs: a SignedXml that also reads and checks the XAdES properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature.Info;
using FirmaXadesNet.Utils;

namespace Microsoft.Xades
{
    public enum KnownSignatureStandard
    {
        XmlDsig,
        Xades
    }

    /// <summary>
    /// Only AllChecks is defined here, and it has the value 0. XadesCheckSignature ignores the mask
    /// it is given. The library's XadesCheckSignatureMasks is a flags enum whose members select
    /// single checks.
    /// </summary>
    public enum XadesCheckSignatureMasks
    {
        AllChecks
    }

    public class EncapsulatedPKIData
    {
        internal EncapsulatedPKIData(byte[] pkiData) { PkiData = pkiData; }
        public byte[] PkiData { get; }
    }

    public class CanonicalizationMethod
    {
        internal CanonicalizationMethod(string algorithm) { Algorithm = algorithm; }
        public string Algorithm { get; }
    }

    public class TimeStamp
    {
        internal TimeStamp(EncapsulatedPKIData token, CanonicalizationMethod method)
        {
            EncapsulatedTimeStamp = token;
            CanonicalizationMethod = method;
        }

        public EncapsulatedPKIData EncapsulatedTimeStamp { get; }
        public CanonicalizationMethod CanonicalizationMethod { get; }
    }

    public class SignatureTimeStampCollection : List<TimeStamp>
    {
    }

    public class UnsignedSignatureProperties
    {
        public SignatureTimeStampCollection SignatureTimeStampCollection { get; } = new SignatureTimeStampCollection();
    }

    public class UnsignedProperties
    {
        public UnsignedSignatureProperties UnsignedSignatureProperties { get; } = new UnsignedSignatureProperties();
    }

    public class SignedSignatureProperties
    {
        public DateTime SigningTime { get; internal set; }
    }

    public class SignedProperties
    {
        public SignedSignatureProperties SignedSignatureProperties { get; } = new SignedSignatureProperties();
    }

    public class QualifyingProperties
    {
        public SignedProperties SignedProperties { get; } = new SignedProperties();
    }

    public class XadesObject
    {
        public QualifyingProperties QualifyingProperties { get; } = new QualifyingProperties();
    }

    public class XadesSignedXml : SignedXml
    {
        static XadesSignedXml()
        {
            XmlSignatureDescription.Register();
        }

        /// <summary>
        /// This is the only constructor, it is internal and it takes a document, while the
        /// library's XadesSignedXml has public constructors. Here a signature is made only through
        /// Load.
        /// </summary>
        internal XadesSignedXml(XmlDocument document) : base(document)
        {
        }

        public KnownSignatureStandard SignatureStandard { get; private set; }
        public XadesObject XadesObject { get; } = new XadesObject();
        public string SignatureValueId { get; private set; }
        public UnsignedProperties UnsignedProperties { get; } = new UnsignedProperties();
        // The ds:Signature element in its document, and its xades:QualifyingProperties (null for plain XMLDSig).
        internal XmlElement Element { get; private set; }
        internal XmlElement QualifyingPropertiesElement { get; private set; }

        internal static XmlNamespaceManager Namespaces(XmlDocument document)
        {
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("ds", XmlDsigNamespaceUrl);
            ns.AddNamespace("xades", XadesNames.XadesNamespace);
            return ns;
        }

        /// <summary>
        /// LoadXml below is the plain SignedXml one, so the standard, SignatureValue Id,
        /// SigningTime and time-stamp tokens are filled only by this method. The library's
        /// XadesSignedXml reads its XAdES object in its own LoadXml. Only SigningTime and the
        /// SignatureTimeStamp tokens, with their canonicalization, are read here.
        /// </summary>
        internal static XadesSignedXml Load(XmlDocument document, XmlElement element)
        {
            var signature = new XadesSignedXml(document);
            signature.LoadXml(element);
            signature.Element = element;
            signature.ResolveExternalReferences();
            XmlNamespaceManager ns = Namespaces(document);
            signature.SignatureValueId = (element.SelectSingleNode("ds:SignatureValue/@Id", ns))?.Value;
            XmlElement qp = (XmlElement)element.SelectSingleNode("ds:Object/xades:QualifyingProperties", ns);
            signature.QualifyingPropertiesElement = qp;
            signature.SignatureStandard = qp == null ? KnownSignatureStandard.XmlDsig : KnownSignatureStandard.Xades;
            if (qp == null)
                return signature;
            XmlNode time = qp.SelectSingleNode("xades:SignedProperties/xades:SignedSignatureProperties/xades:SigningTime", ns);
            if (time != null)
                signature.XadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime = XmlConvert.ToDateTime(time.InnerText, XmlDateTimeSerializationMode.Local);
            foreach (XmlElement ts in qp.SelectNodes("xades:UnsignedProperties/xades:UnsignedSignatureProperties/xades:SignatureTimeStamp", ns))
            {
                string c14n = (ts.SelectSingleNode("ds:CanonicalizationMethod/@Algorithm", ns))?.Value;
                byte[] token = Convert.FromBase64String(ts.SelectSingleNode("xades:EncapsulatedTimeStamp", ns).InnerText);
                signature.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Add(
                    new TimeStamp(new EncapsulatedPKIData(token), c14n == null ? null : new CanonicalizationMethod(c14n)));
            }
            return signature;
        }

        // SignedXml on .NET refuses references to outside content, so each one that can be fetched (file or http URI)
        // is replaced by the same reference over the fetched bytes; one that cannot stays and fails the check.
        private void ResolveExternalReferences()
        {
            var references = new ArrayList(SignedInfo.References);
            if (!references.Cast<Reference>().Any(r => !string.IsNullOrEmpty(r.Uri) && r.Uri[0] != '#'))
                return;
            SignedInfo.References.Clear();
            foreach (Reference reference in references)
            {
                Reference added = reference;
                if (!string.IsNullOrEmpty(reference.Uri) && reference.Uri[0] != '#')
                {
                    try
                    {
                        var content = new MemoryStream();
                        using (var stream = (Stream)new XmlUrlResolver().GetEntity(new Uri(reference.Uri), null, typeof(Stream)))
                            stream.CopyTo(content);
                        content.Position = 0;
                        added = new Reference(content)
                        {
                            Uri = reference.Uri, Id = reference.Id, Type = reference.Type, DigestMethod = reference.DigestMethod,
                            DigestValue = reference.DigestValue, TransformChain = reference.TransformChain
                        };
                    }
                    catch (Exception)
                    {
                        // Left unresolved: CheckSignature then reports that the URI cannot be resolved.
                    }
                }
                SignedInfo.AddReference(added);
            }
        }

        public X509Certificate2 GetSigningCertificate()
        {
            foreach (KeyInfoClause clause in KeyInfo)
            {
                if (clause is KeyInfoX509Data data && data.Certificates != null && data.Certificates.Count > 0)
                    return (X509Certificate2)data.Certificates[0];
            }
            return null;
        }

        // Checks every reference digest and the SignatureValue with the KeyInfo key; throws on failure.
        public bool CheckXmldsigSignature()
        {
            if (GetSigningCertificate() == null)
                throw new CryptographicException("The signature has no signing certificate in its KeyInfo.");
            if (!CheckSignature())
                throw new CryptographicException("The signed data or the SignatureValue does not match the signature.");
            return true;
        }

        // A "none-sha256" signature is checked through its own description, which takes the key wrapped.
        protected override AsymmetricAlgorithm GetPublicKey()
        {
            AsymmetricAlgorithm key = base.GetPublicKey();
            return key != null && SignedInfo.SignatureMethod == FirmaXadesNet.Crypto.SignatureMethod.SHA256withNONE.URI ? new NoneVerifyKey(key) : key;
        }

        // The XAdES rules: the properties target this signature, SignedInfo references the SignedProperties,
        // the SigningCertificate digest and serial match the KeyInfo certificate, and XL values need a time-stamp.
        // Returns false rather than throwing.
        public bool XadesCheckSignature(XadesCheckSignatureMasks xadesCheckSignatureMasks)
        {
            try
            {
                XmlElement qp = QualifyingPropertiesElement;
                if (qp == null || qp.GetAttribute("Target") != "#" + Signature.Id)
                    return false;
                XmlNamespaceManager ns = Namespaces(qp.OwnerDocument);
                var signedProperties = (XmlElement)qp.SelectSingleNode("xades:SignedProperties", ns);
                if (signedProperties == null || !SignedInfo.References.Cast<Reference>().Any(r =>
                        r.Type == XadesNames.SignedPropertiesType && r.Uri == "#" + signedProperties.GetAttribute("Id")))
                    return false;
                X509Certificate2 certificate = GetSigningCertificate();
                XmlNode cert = signedProperties.SelectSingleNode("xades:SignedSignatureProperties/xades:SigningCertificate/xades:Cert", ns);
                DigestMethod digest = DigestMethod.GetByUri(cert.SelectSingleNode("xades:CertDigest/ds:DigestMethod/@Algorithm", ns).Value);
                byte[] expected = Convert.FromBase64String(cert.SelectSingleNode("xades:CertDigest/ds:DigestValue", ns).InnerText);
                if (!expected.SequenceEqual(DigestUtil.ComputeHashValue(certificate.RawData, digest)))
                    return false;
                string serial = cert.SelectSingleNode("xades:IssuerSerial/ds:X509SerialNumber", ns).InnerText;
                if (serial != new Org.BouncyCastle.Math.BigInteger(certificate.SerialNumber, 16).ToString())
                    return false;
                bool hasValues = qp.SelectSingleNode("xades:UnsignedProperties/xades:UnsignedSignatureProperties/*[local-name()='CertificateValues' or local-name()='RevocationValues']", ns) != null;
                return !hasValues || UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
