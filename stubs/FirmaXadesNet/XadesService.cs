// Part of our stand-in for FirmaXadesNet (not available here), written from its callers in
// TalriTro/XadesSigner.cs: XAdES-BES signing in the five packagings, on System.Security.Cryptography.Xml,
// and loading the signatures of a document.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature;
using FirmaXadesNet.Signature.Info;
using FirmaXadesNet.Signature.Parameters;
using FirmaXadesNet.Utils;
using Microsoft.Xades;

namespace FirmaXadesNet
{
    public class XadesService
    {
        public SignatureDocument Sign(Stream input, SignatureParameters parameters)
        {
            Signer signer = parameters.Signer ?? throw new ArgumentException("SignatureParameters.Signer is required.");
            SignatureMethod method = parameters.SignatureMethod
                ?? (signer.SigningKey is ECDsa ? SignatureMethod.SHA256withECDSA : SignatureMethod.SHA256withRSA);
            if (method.KeyType != null && !method.KeyType.IsInstanceOfType(signer.SigningKey))
                throw new ArgumentException("The signature method " + method.URI + " needs a key of type " + method.KeyType.Name + ".");
            string id = Guid.NewGuid().ToString("N");
            string elementId = string.IsNullOrEmpty(parameters.ElementIdToSign) ? null : parameters.ElementIdToSign;
            SignaturePackaging packaging = parameters.SignaturePackaging;

            byte[] data = null;
            XmlDocument source = null;
            if (packaging != SignaturePackaging.EXTERNALLY_DETACHED)
            {
                var buffer = new MemoryStream();
                (input ?? throw new ArgumentNullException(nameof(input), "No document to sign.")).CopyTo(buffer);
                data = buffer.ToArray();
                source = XMLUtil.LoadDocument(new MemoryStream(data));
            }

            // The document that will hold the signature, and the element the signature goes under (null: it is the root).
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            XmlElement parent = null;
            DataObject content = null;
            var reference = new Reference { Id = "Reference-" + id, DigestMethod = parameters.DigestMethod.URI };
            switch (packaging)
            {
                case SignaturePackaging.ENVELOPED:
                    document = source;
                    parent = document.DocumentElement;
                    reference.Uri = elementId == null ? "" : "#" + elementId;
                    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    break;
                case SignaturePackaging.ENVELOPING:
                    content = new DataObject { Id = "DataObject-" + id, Data = source.SelectNodes("/*") };
                    reference.Uri = "#" + (elementId ?? content.Id);
                    break;
                case SignaturePackaging.INTERNALLY_DETACHED when elementId != null:
                    document = source;
                    parent = document.DocumentElement;
                    reference.Uri = "#" + elementId;
                    break;
                case SignaturePackaging.INTERNALLY_DETACHED:
                case SignaturePackaging.HASH_INTERNALLY_DETACHED:
                    parent = (XmlElement)document.AppendChild(document.CreateElement("DOCFIRMA"));
                    XmlElement contentElement = (XmlElement)parent.AppendChild(document.CreateElement("CONTENT"));
                    contentElement.SetAttribute("Id", "CONTENT-" + id);
                    if (parameters.DataFormat?.MimeType != null)
                        contentElement.SetAttribute("MimeType", parameters.DataFormat.MimeType);
                    if (packaging == SignaturePackaging.HASH_INTERNALLY_DETACHED)
                    {
                        // The content is replaced by its Base64 SHA-256 digest; the reference decodes it back.
                        contentElement.SetAttribute("Encoding", XadesNames.Base64Encoding);
                        contentElement.InnerText = Convert.ToBase64String(SHA256.HashData(data));
                        reference.AddTransform(new XmlDsigBase64Transform());
                    }
                    else
                    {
                        contentElement.AppendChild(document.ImportNode(source.DocumentElement, true));
                    }
                    reference.Uri = "#CONTENT-" + id;
                    break;
                case SignaturePackaging.EXTERNALLY_DETACHED:
                    if (string.IsNullOrEmpty(parameters.ExternalContentUri))
                        throw new ArgumentException("An externally detached signature needs the URI of the content to sign (ExternalContentUri).");
                    if (!Uri.TryCreate(parameters.ExternalContentUri, UriKind.Absolute, out _))
                        throw new ArgumentException("ExternalContentUri must be an absolute URI: " + parameters.ExternalContentUri);
                    reference.Uri = parameters.ExternalContentUri;
                    break;
                default:
                    throw new ArgumentException("Unknown signature packaging: " + packaging);
            }

            // First the whole ds:Signature is built with empty values and put in place; then the digests and the
            // SignatureValue are computed over the document as it will be saved, and written in.
            var signedXml = new XadesSignedXml(document);
            signedXml.Signature.Id = "Signature-" + id;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = method.URI;
            signedXml.AddReference(reference);
            signedXml.AddReference(new Reference("#SignedProperties-" + id) { Type = XadesNames.SignedPropertiesType, DigestMethod = parameters.DigestMethod.URI });
            foreach (Reference r in signedXml.SignedInfo.References)
                r.DigestValue = new byte[0];
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(signer.Certificate));
            signedXml.KeyInfo = keyInfo;
            if (content != null)
                signedXml.AddObject(content);
            signedXml.AddObject(QualifyingProperties(document, id, reference.Id, signer.Certificate, parameters));
            signedXml.Signature.SignatureValue = new byte[0];
            // SignedXml builds in a document of its own when the target document is still empty.
            XmlElement signature = (XmlElement)document.ImportNode(signedXml.GetXml(), true);
            ((XmlElement)signature.SelectSingleNode("ds:SignatureValue", XadesSignedXml.Namespaces(document))).SetAttribute("Id", "SignatureValue-" + id);
            (parent ?? (XmlNode)document).AppendChild(signature);

            // Two rounds: the first fixes the reference digests, the second signs the SignedInfo as it then stands.
            for (int round = 0; round < 2; round++)
            {
                var reloaded = new XmlDocument { PreserveWhitespace = true };
                reloaded.LoadXml(document.OuterXml);
                document = reloaded;
                XmlNamespaceManager ns = XadesSignedXml.Namespaces(document);
                signature = (XmlElement)document.SelectSingleNode("//ds:Signature[@Id='Signature-" + id + "']", ns);
                XadesSignedXml computed = XadesSignedXml.Load(document, signature);
                computed.SigningKey = signer.SigningKey;
                computed.ComputeSignature();
                XmlNodeList digests = signature.SelectNodes("ds:SignedInfo/ds:Reference/ds:DigestValue", ns);
                for (int i = 0; i < digests.Count; i++)
                    digests[i].InnerText = Convert.ToBase64String(((Reference)computed.SignedInfo.References[i]).DigestValue);
                signature.SelectSingleNode("ds:SignatureValue", ns).InnerText = Convert.ToBase64String(computed.SignatureValue);
            }
            return new SignatureDocument(document, XadesSignedXml.Load(document, signature));
        }

        public SignatureDocument[] Load(string fileName)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(fileName);
            return Load(document);
        }

        // One entry per ds:Signature, in document order; an empty array when there is none.
        public SignatureDocument[] Load(XmlDocument xmlDocument)
        {
            return xmlDocument.SelectNodes("//ds:Signature", XadesSignedXml.Namespaces(xmlDocument)).Cast<XmlElement>()
                .Select(e => new SignatureDocument(xmlDocument, XadesSignedXml.Load(xmlDocument, e))).ToArray();
        }

        private static DataObject QualifyingProperties(XmlDocument document, string id, string referenceId, X509Certificate2 certificate, SignatureParameters parameters)
        {
            XmlElement wrapper = document.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);
            XmlElement qp = Add(wrapper, "QualifyingProperties");
            qp.SetAttribute("Target", "#Signature-" + id);
            XmlElement signedProperties = Add(qp, "SignedProperties");
            signedProperties.SetAttribute("Id", "SignedProperties-" + id);
            XmlElement ssp = Add(signedProperties, "SignedSignatureProperties");
            Add(ssp, "SigningTime").InnerText = XmlConvert.ToString(parameters.SigningDate ?? DateTime.Now, XmlDateTimeSerializationMode.Local);
            XmlElement cert = Add(Add(ssp, "SigningCertificate"), "Cert");
            AddDigest(Add(cert, "CertDigest"), parameters.DigestMethod, Convert.ToBase64String(DigestUtil.ComputeHashValue(certificate.RawData, parameters.DigestMethod)));
            XmlElement issuerSerial = Add(cert, "IssuerSerial");
            Add(issuerSerial, "X509IssuerName", SignedXml.XmlDsigNamespaceUrl).InnerText = certificate.Issuer;
            Add(issuerSerial, "X509SerialNumber", SignedXml.XmlDsigNamespaceUrl).InnerText = new Org.BouncyCastle.Math.BigInteger(certificate.SerialNumber, 16).ToString();
            SignaturePolicyInfo policy = parameters.SignaturePolicyInfo;
            if (policy != null)
            {
                XmlElement policyId = Add(Add(ssp, "SignaturePolicyIdentifier"), "SignaturePolicyId");
                Add(Add(policyId, "SigPolicyId"), "Identifier").InnerText = policy.PolicyIdentifier;
                if (!string.IsNullOrEmpty(policy.PolicyHash))
                    AddDigest(Add(policyId, "SigPolicyHash"), DigestMethod.SHA256, policy.PolicyHash);
                if (!string.IsNullOrEmpty(policy.PolicyUri))
                    Add(Add(Add(policyId, "SigPolicyQualifiers"), "SigPolicyQualifier"), "SPURI").InnerText = policy.PolicyUri;
            }
            if (parameters.DataFormat != null)
            {
                XmlElement format = Add(Add(signedProperties, "SignedDataObjectProperties"), "DataObjectFormat");
                format.SetAttribute("ObjectReference", "#" + referenceId);
                if (parameters.DataFormat.Description != null)
                    Add(format, "Description").InnerText = parameters.DataFormat.Description;
                if (parameters.DataFormat.MimeType != null)
                    Add(format, "MimeType").InnerText = parameters.DataFormat.MimeType;
            }
            var dataObject = new DataObject();
            dataObject.LoadXml(wrapper);
            return dataObject;
        }

        private static void AddDigest(XmlElement parent, DigestMethod method, string base64Value)
        {
            Add(parent, "DigestMethod", SignedXml.XmlDsigNamespaceUrl).SetAttribute("Algorithm", method.URI);
            Add(parent, "DigestValue", SignedXml.XmlDsigNamespaceUrl).InnerText = base64Value;
        }

        internal static XmlElement Add(XmlElement parent, string name, string namespaceUri = XadesNames.XadesNamespace)
        {
            string prefix = namespaceUri == XadesNames.XadesNamespace ? "xades" : "";
            return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(prefix, name, namespaceUri));
        }
    }
}
