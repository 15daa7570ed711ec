// Part of our stand-in for FirmaXadesNet (not available here), written from its callers in
// TalriTro/XadesSigner.cs: the XAdES-T and XAdES-XL upgrade, with an RFC 3161 time-stamp client and
// OCSP requests over HTTP on BouncyCastle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using FirmaXadesNet.Clients;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature;
using FirmaXadesNet.Upgraders.Parameters;
using FirmaXadesNet.Utils;
using Microsoft.Xades;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace FirmaXadesNet.Clients
{
    public class TimeStampClient
    {
        private readonly string url;

        public TimeStampClient(string url)
        {
            this.url = url;
        }

        // Asks the TSA for a token over the digest (with its certificate) and returns the token's DER.
        internal byte[] GetTimeStamp(byte[] digest, DigestMethod digestMethod)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            TimeStampRequest request = generator.Generate(digestMethod.Oid, digest, BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            var response = new TimeStampResponse(Http.Post(url, "application/timestamp-query", request.GetEncoded()));
            response.Validate(request);
            if (response.TimeStampToken == null)
                throw new TspException("The TSA refused the request: " + response.GetStatusString());
            return response.TimeStampToken.GetEncoded();
        }
    }

    internal static class Http
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static byte[] Post(string url, string contentType, byte[] body)
        {
            var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using (HttpResponseMessage response = Client.PostAsync(url, content).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }
    }
}

namespace FirmaXadesNet.Upgraders.Parameters
{
    public class OcspServer
    {
        public OcspServer(string url)
        {
            Url = url;
        }

        internal string Url { get; }
    }

    public class UpgradeParameters
    {
        public List<OcspServer> OCSPServers { get; } = new List<OcspServer>();
        public TimeStampClient TimeStampClient { get; set; }
        // When set, the OCSP responder named in each certificate's AIA is asked, before OCSPServers.
        public bool GetOcspUrlFromCertificate { get; set; } = true;
    }
}

namespace FirmaXadesNet.Upgraders
{
    public enum SignatureFormat
    {
        XAdES_T,
        XAdES_XL
    }

    public class XadesUpgraderService
    {
        private const string OcspResponderOid = "1.3.6.1.5.5.7.48.1";

        // Changes the document in place: a fresh SignatureTimeStamp over the SignatureValue replaces any earlier
        // one (T); XL also writes the certificate values and the OCSP responses (replacing earlier ones).
        public void Upgrade(SignatureDocument sigDocument, SignatureFormat toFormat, UpgradeParameters parameters)
        {
            XadesSignedXml signature = sigDocument?.XadesSignature;
            if (signature == null || signature.QualifyingPropertiesElement == null)
                throw new ArgumentException("There is no XAdES signature to upgrade.");
            if (parameters.TimeStampClient == null)
                throw new ArgumentException("A time-stamp client is required.");
            var c14n = new XmlDsigC14NTransform();
            byte[] value = XMLUtil.ComputeValueOfElementList(signature, new ArrayList { ".//*[local-name()='SignatureValue']" }, c14n);
            byte[] token = parameters.TimeStampClient.GetTimeStamp(DigestUtil.ComputeHashValue(value, DigestMethod.SHA256), DigestMethod.SHA256);
            var certificates = new List<BcCertificate>();
            var responses = new List<byte[]>();
            if (toFormat == SignatureFormat.XAdES_XL)
            {
                var parser = new X509CertificateParser();
                BcCertificate signer = parser.ReadCertificate(signature.GetSigningCertificate().RawData);
                certificates.Add(signer);
                foreach (KeyInfoX509Data data in signature.KeyInfo.OfType<KeyInfoX509Data>())
                    certificates.AddRange(data.Certificates.Cast<X509Certificate2>().Select(c => parser.ReadCertificate(c.RawData)));
                certificates.AddRange(new TimeStampToken(new Org.BouncyCastle.Cms.CmsSignedData(token)).GetCertificates("Collection").GetMatches(null).Cast<BcCertificate>());
                // OCSP for the signer and for each issuer met on its way up, until a self-signed certificate.
                for (BcCertificate cert = signer; cert != null && !cert.SubjectDN.Equivalent(cert.IssuerDN);)
                {
                    BcCertificate issuer = certificates.FirstOrDefault(c => c.SubjectDN.Equivalent(cert.IssuerDN));
                    OcspResp response = Ocsp(cert, issuer, parameters);
                    responses.Add(response.GetEncoded());
                    certificates.AddRange(((BasicOcspResp)response.GetResponseObject()).GetCerts());
                    cert = issuer ?? certificates.FirstOrDefault(c => c.SubjectDN.Equivalent(cert.IssuerDN));
                }
            }

            XmlElement qp = signature.QualifyingPropertiesElement;
            XmlNamespaceManager ns = XadesSignedXml.Namespaces(qp.OwnerDocument);
            XmlElement unsigned = (XmlElement)qp.SelectSingleNode("xades:UnsignedProperties", ns) ?? XadesService.Add(qp, "UnsignedProperties");
            XmlElement properties = (XmlElement)unsigned.SelectSingleNode("xades:UnsignedSignatureProperties", ns) ?? XadesService.Add(unsigned, "UnsignedSignatureProperties");
            foreach (XmlNode old in properties.SelectNodes("xades:SignatureTimeStamp|xades:CertificateValues|xades:RevocationValues", ns).Cast<XmlNode>().ToList())
                properties.RemoveChild(old);
            XmlElement timeStamp = XadesService.Add(properties, "SignatureTimeStamp");
            timeStamp.SetAttribute("Id", "SignatureTimeStamp-" + Guid.NewGuid().ToString("N"));
            XadesService.Add(timeStamp, "CanonicalizationMethod", SignedXml.XmlDsigNamespaceUrl).SetAttribute("Algorithm", c14n.Algorithm);
            XadesService.Add(timeStamp, "EncapsulatedTimeStamp").InnerText = Convert.ToBase64String(token);
            if (toFormat == SignatureFormat.XAdES_XL)
            {
                XmlElement values = XadesService.Add(properties, "CertificateValues");
                foreach (BcCertificate cert in certificates.GroupBy(c => Convert.ToBase64String(c.GetEncoded())).Select(g => g.First()))
                    XadesService.Add(values, "EncapsulatedX509Certificate").InnerText = Convert.ToBase64String(cert.GetEncoded());
                XmlElement ocspValues = XadesService.Add(XadesService.Add(properties, "RevocationValues"), "OCSPValues");
                foreach (byte[] response in responses)
                    XadesService.Add(ocspValues, "EncapsulatedOCSPValue").InnerText = Convert.ToBase64String(response);
            }
            sigDocument.XadesSignature = XadesSignedXml.Load(qp.OwnerDocument, signature.Element);
        }

        // Asks the responders in turn (the certificate's own first when GetOcspUrlFromCertificate) and returns the
        // first successful answer. Without the issuer certificate the request is built from the issuer name and the
        // certificate's authority key identifier, which is the issuer key hash when the CA derives key ids that way.
        private static OcspResp Ocsp(BcCertificate cert, BcCertificate issuer, UpgradeParameters parameters)
        {
            CertificateID id;
            if (issuer != null)
            {
                id = new CertificateID(CertificateID.HashSha1, issuer, cert.SerialNumber);
            }
            else
            {
                Asn1OctetString aki = cert.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier)
                    ?? throw new OcspException("The issuer of " + cert.SubjectDN + " is unknown, so no OCSP request can be made.");
                byte[] keyHash = AuthorityKeyIdentifier.GetInstance(Asn1Object.FromByteArray(aki.GetOctets())).GetKeyIdentifier();
                byte[] nameHash = DigestUtil.ComputeHashValue(cert.IssuerDN.GetEncoded(), DigestMethod.SHA1);
                id = new CertificateID(new CertID(new AlgorithmIdentifier(new DerObjectIdentifier(CertificateID.HashSha1), DerNull.Instance),
                    new DerOctetString(nameHash), new DerOctetString(keyHash), new DerInteger(cert.SerialNumber)));
            }
            var generator = new OcspReqGenerator();
            generator.AddRequest(id);
            byte[] request = generator.Generate().GetEncoded();
            var urls = new List<string>();
            if (parameters.GetOcspUrlFromCertificate)
            {
                Asn1OctetString aia = cert.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
                if (aia != null)
                {
                    urls.AddRange(AuthorityInformationAccess.GetInstance(Asn1Object.FromByteArray(aia.GetOctets())).GetAccessDescriptions()
                        .Where(d => d.AccessMethod.Id == OcspResponderOid && d.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                        .Select(d => d.AccessLocation.Name.ToString()));
                }
            }
            urls.AddRange(parameters.OCSPServers.Select(s => s.Url));
            Exception last = new OcspException("No OCSP responder is known for " + cert.SubjectDN + ".");
            foreach (string url in urls)
            {
                try
                {
                    var response = new OcspResp(Http.Post(url, "application/ocsp-request", request));
                    if (response.Status == OcspRespStatus.Successful && response.GetResponseObject() is BasicOcspResp basic
                        && basic.Responses.Any(r => r.GetCertID().SerialNumber.Equals(cert.SerialNumber)))
                        return response;
                    last = new OcspException("The OCSP responder " + url + " gave no answer for the certificate (status " + response.Status + ").");
                }
                catch (Exception e) when (!(e is OcspException))
                {
                    last = new OcspException("The OCSP responder " + url + " could not be reached: " + e.Message, e);
                }
            }
            throw last;
        }
    }
}
