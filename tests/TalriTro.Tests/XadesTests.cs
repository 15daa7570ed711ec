/*
 * Drives XadesSigner end to end against a shared PkiFixture that supplies RSA and EC certificates
 * and a test server with TSA and OCSP endpoints. Each test signs a small invoice, saves the result
 * to a per-instance temporary directory, and reopens it through a fresh signer. That signer's
 * Validate returns a JSON array with one object per signature, and the tests read its fields by
 * name. The tests cover every packaging and signature method, two-step signing, T and XL
 * extension, tamper detection, plain XmlDsig input, and the argument errors raised for bad
 * settings.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509.Store;
using TestPki;
using Xunit;

namespace TalriTro.Tests
{
    /// <summary>XAdES signing, two-step signing, T and XL upgrades and validation through XadesSigner.</summary>
    public class XadesTests : IClassFixture<PkiFixture>, IDisposable
    {
        /// <summary>
        /// Namespace URIs bound to the ds and xades prefixes in Ns, so the XPath queries can
        /// address signature elements.
        /// </summary>
        private const string Ds = "http://www.w3.org/2000/09/xmldsig#";
        private const string Xades = "http://uri.etsi.org/01903/v1.3.2#";
        private readonly PkiFixture pki;
        private readonly string dir = Directory.CreateTempSubdirectory("xades-tests").FullName;

        public XadesTests(PkiFixture fixture)
        {
            pki = fixture;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Whitespace is preserved on load here and in Read, because the text nodes between
        /// elements are part of the signed data; dropping them on reload would change digests. The
        /// item carries Id item1 for ElementIdToSign, and its non-ASCII text checks that UTF-8
        /// content survives signing.
        /// </summary>
        private static XmlDocument Invoice()
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml("<Invoice xmlns:x=\"urn:x\">\n  <x:Item Id=\"item1\">Bút bi</x:Item>\n  <Total>10</Total>\n</Invoice>");
            return doc;
        }

        private static XmlDocument Read(string path)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(path);
            return doc;
        }

        private static XmlNamespaceManager Ns(XmlDocument doc)
        {
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ds", Ds);
            ns.AddNamespace("xades", Xades);
            return ns;
        }

        /// <summary>
        /// Every signer starts from a fresh invoice; a null method leaves the signer's default
        /// SignatureMethod in place.
        /// </summary>
        private XadesSigner NewSigner(X509Certificate2 cert, int packaging = XadesSigner.ENVELOPED, string method = null)
        {
            var signer = Licensed.Create<XadesSigner>(cert, Invoice());
            signer.SignaturePackaging = packaging;
            if (method != null)
                signer.SignatureMethod = method;
            return signer;
        }

        private string Save(XadesSigner signer)
        {
            string path = Path.Combine(dir, Guid.NewGuid() + ".xml");
            signer.Save(path);
            return path;
        }

        private static JObject ValidateOne(string path)
        {
            // Assert.Single fails unless Validate finds exactly one signature, and returns that
            // single entry.
            return (JObject)Assert.Single(JArray.Parse(Licensed.Create<XadesSigner>(path).Validate()));
        }

        private static void AssertValid(JObject info)
        {
            // ValidationDetails doubles as the failure message, and a valid Xades result must
            // leave it empty.
            Assert.True((bool)info["ValidationStatus"], (string)info["ValidationDetails"]);
            Assert.Equal("", (string)info["ValidationDetails"]);
            Assert.Equal("Xades", (string)info["SignatureFormat"]);
        }

        [Theory]
        [InlineData(XadesSigner.ENVELOPED, "Invoice", null, false)]
        [InlineData(XadesSigner.ENVELOPED, "Invoice", "item1", false)]
        [InlineData(XadesSigner.ENVELOPING, "Signature", null, false)]
        [InlineData(XadesSigner.INTERNALLY_DETACHED, "DOCFIRMA", null, false)]
        [InlineData(XadesSigner.INTERNALLY_DETACHED, "DOCFIRMA", null, true)]
        [InlineData(XadesSigner.HASH_INTERNALLY_DETACHED, "DOCFIRMA", null, false)]
        public void SignsEachPackagingAndValidates(int packaging, string root, string elementId, bool policy)
        {
            // The expected root depends on the packaging: enveloped keeps Invoice as the root,
            // enveloping puts the data under Signature, and both internally detached forms wrap
            // everything in DOCFIRMA.
            var signer = NewSigner(pki.Rsa, packaging);
            signer.ElementIdToSign = elementId;
            if (policy)
            {
                signer.PolicyIdentifier = "urn:oid:2.16.724.1.3.1.1.2.1.9";
                signer.PolicyHash = Convert.ToBase64String(SHA256.HashData(new byte[] { 1, 2, 3 }));
                signer.PolicyUri = "http://policy.example/policy.pdf";
            }
            signer.ComputeSignature();
            string path = Save(signer);

            XmlDocument doc = Read(path);
            var ns = Ns(doc);
            Assert.Equal(root, doc.DocumentElement.LocalName);
            var outer = new XmlDocument { PreserveWhitespace = true };
            outer.LoadXml(signer.GetOuterXml());
            // The saved file and GetOuterXml must produce the same root element.
            Assert.Equal(doc.DocumentElement.OuterXml, outer.DocumentElement.OuterXml);
            var references = doc.SelectNodes("//ds:SignedInfo/ds:Reference/@URI", ns).Cast<XmlNode>().Select(n => n.Value).ToList();
            // Exactly two references are expected; when an element id is given, the first must
            // target it as #item1.
            Assert.Equal(2, references.Count);
            if (elementId != null)
                Assert.Equal("#" + elementId, references[0]);
            Assert.NotNull(doc.SelectSingleNode("//xades:SignedSignatureProperties/xades:SigningCertificate/xades:Cert/xades:CertDigest", ns));
            Assert.Equal(policy, doc.SelectSingleNode("//xades:SigPolicyId/xades:Identifier[.='urn:oid:2.16.724.1.3.1.1.2.1.9']", ns) != null);
            // Hash-internally-detached packaging embeds only a digest, so the Id'd item disappears
            // and CONTENT holds 32 bytes, the size of a SHA-256 value.
            Assert.Equal(packaging != XadesSigner.HASH_INTERNALLY_DETACHED, doc.SelectSingleNode("//*[@Id='item1']") != null);
            if (packaging == XadesSigner.HASH_INTERNALLY_DETACHED)
                Assert.Equal(32, Convert.FromBase64String(doc.SelectSingleNode("//CONTENT").InnerText).Length);

            JObject info = ValidateOne(path);
            AssertValid(info);
            // The signing time read back is compared with a one-second tolerance.
            Assert.Equal(signer.SigningTime.Value, (DateTime)info["SigningTime"], TimeSpan.FromSeconds(1));
            Assert.Equal(Convert.ToBase64String(pki.Rsa.RawData), (string)info["SignerCertificate"]);
        }

        [Fact]
        public void SignsExternallyDetachedContent()
        {
            string content = Path.Combine(dir, "content.bin");
            File.WriteAllText(content, "dữ liệu ngoài");
            // Passing a URI string instead of a document makes the signer reference external
            // content, which is read again at validation time.
            var signer = Licensed.Create<XadesSigner>(pki.Rsa, new Uri(content).AbsoluteUri);
            signer.ComputeSignature();
            string path = Save(signer);
            XmlDocument signed = Read(path);
            Assert.Equal(new Uri(content).AbsoluteUri, signed.SelectSingleNode("//ds:Reference/@URI", Ns(signed)).Value);
            AssertValid(ValidateOne(path));

            // Rewriting the external file after signing must break validation, which proves the
            // digest is recomputed from the current bytes.
            File.WriteAllText(content, "dữ liệu khác");
            Assert.False((bool)ValidateOne(path)["ValidationStatus"]);
        }

        [Theory]
        [InlineData(XadesSigner.SHA256WITHRSA, false)]
        [InlineData(XadesSigner.SHA512WITHRSA, false)]
        [InlineData(XadesSigner.SHA256WITHRSAANDMGF1, false)]
        [InlineData(XadesSigner.SHA256WITHECDSA, true)]
        [InlineData(XadesSigner.SHA384WITHECDSA, true)]
        [InlineData(XadesSigner.SHA512WITHECDSA, true)]
        public void SignsWithEachSignatureMethod(string method, bool ec)
        {
            // ECDSA methods require the EC certificate; pairing them with the RSA key is rejected
            // in RaisesErrorsForBadSettings.
            var signer = NewSigner(ec ? pki.Ec : pki.Rsa, XadesSigner.ENVELOPED, method);
            signer.ComputeSignature();
            JObject info = ValidateOne(Save(signer));
            AssertValid(info);
            Assert.Equal(method, (string)info["SignatureMethod"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignsInTwoSteps(bool ec)
        {
            X509Certificate2 cert = ec ? pki.Ec : pki.Rsa;
            // With SHA256WITHNONE, ComputeSignature leaves the signature to be supplied later. The
            // saved file therefore fails validation, and GetSignatureValue returns the 32-byte
            // digest to sign.
            var first = NewSigner(cert, XadesSigner.ENVELOPED, XadesSigner.SHA256WITHNONE);
            first.ComputeSignature();
            string prepared = Save(first);
            byte[] toSign = first.GetSignatureValue();
            string id = first.GetSignatureValueId();
            Assert.Equal(32, toSign.Length);
            Assert.False((bool)ValidateOne(prepared)["ValidationStatus"]);

            // SignHash signs the given digest without hashing it again; RSA uses PKCS#1 v1.5
            // padding.
            byte[] signature = ec
                ? cert.GetECDsaPrivateKey().SignHash(toSign)
                : cert.GetRSAPrivateKey().SignHash(toSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            XmlDocument doc = Read(prepared);
            var second = Licensed.Create<XadesSigner>(cert, doc);
            // The second signer loads the prepared file and fills the SignatureValue element found
            // by the id saved from the first step.
            second.UpdateSignature(id, signature);
            Assert.Equal(signature, second.GetSignatureValue());
            Assert.True(second.GetSignedXml().CheckSignature());
            string final = Save(second);

            AssertValid(ValidateOne(final));
            JObject info = (JObject)Assert.Single(JArray.Parse(Licensed.Create<XadesSigner>(Read(final)).Validate()));
            AssertValid(info);
            // The reported method remains SHA256WITHNONE even after the real signature is
            // inserted.
            Assert.Equal(XadesSigner.SHA256WITHNONE, (string)info["SignatureMethod"]);

            // both steps on the first instance
            first.UpdateSignature(id, signature);
            Assert.Equal(signature, first.GetSignatureValue());
            Assert.True(first.GetSignedXml().CheckSignature());
            AssertValid(ValidateOne(Save(first)));
        }

        [Fact]
        public void ExtendsToXadesTAndDetectsChanges()
        {
            var signer = NewSigner(pki.Rsa);
            signer.ComputeSignature();
            // XADES_T adds a signature timestamp from the TSA, which validation reports as close
            // to now and attributes to the TSA certificate.
            signer.ExtendXades(pki.Server.TsaUrl, pki.Server.OcspUrl, XadesSigner.XADES_T);
            string path = Save(signer);

            JObject info = ValidateOne(path);
            AssertValid(info);
            Assert.Equal(DateTime.UtcNow, ((DateTime)info["TimeStampValue"]).ToUniversalTime(), TimeSpan.FromMinutes(1));
            Assert.Equal(Convert.ToBase64String(pki.Server.TsaCertificate.RawData), (string)info["TSACertificate"]);

            string changedData = Path.Combine(dir, "changed-data.xml");
            // Changing the Total text breaks the digest of the data reference.
            File.WriteAllText(changedData, File.ReadAllText(path).Replace("<Total>10</Total>", "<Total>19</Total>"));
            info = ValidateOne(changedData);
            Assert.False((bool)info["ValidationStatus"]);
            Assert.StartsWith("Verification failed (Reason: ", (string)info["ValidationDetails"]);

            XmlDocument doc = Read(path);
            XmlNode value = doc.SelectSingleNode("//ds:SignatureValue", Ns(doc));
            // Swapping the first base64 character between A and B keeps the text valid base64 but
            // changes the decoded bytes, so both the signature check and the timestamp's imprint
            // over SignatureValue must fail.
            value.InnerText = (value.InnerText[0] == 'A' ? "B" : "A") + value.InnerText.Substring(1);
            string changedValue = Path.Combine(dir, "changed-value.xml");
            doc.Save(changedValue);
            info = ValidateOne(changedValue);
            Assert.False((bool)info["ValidationStatus"]);
            Assert.Contains("Verification failed (Reason: ", (string)info["ValidationDetails"]);
            Assert.Contains("Timestamp digest value validation fail", (string)info["ValidationDetails"]);
        }

        [Fact]
        public void TimeStampWithoutTsaCertificateFailsItsCheck()
        {
            var signer = NewSigner(pki.Rsa);
            signer.ComputeSignature();
            signer.ExtendXades(pki.Server.TsaUrl, pki.Server.OcspUrl, XadesSigner.XADES_T);
            XmlDocument doc = Read(Save(signer));
            // the token as a TSA asked without certReq gives it: no certificates
            XmlNode token = doc.SelectSingleNode("//xades:EncapsulatedTimeStamp", Ns(doc));
            // An empty certificate store passed to ReplaceCertificatesAndCrls rebuilds the token
            // without certificates and leaves its signer info untouched. Validation then fails
            // only the timestamp check and reports no TSA certificate.
            var none = X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new ArrayList()));
            token.InnerText = Convert.ToBase64String(CmsSignedData.ReplaceCertificatesAndCrls(new CmsSignedData(Convert.FromBase64String(token.InnerText)), none, null, null).GetEncoded());
            string path = Path.Combine(dir, "no-tsa-certificate.xml");
            doc.Save(path);

            JObject info = ValidateOne(path);
            Assert.False((bool)info["ValidationStatus"]);
            Assert.Equal("Timestamp validation fail\n", (string)info["ValidationDetails"]);
            Assert.Null((string)info["TSACertificate"]);
        }

        [Fact]
        public void ExtendsToXadesXLWithOcspResponse()
        {
            var signer = NewSigner(pki.Ec);
            signer.ComputeSignature();
            // XL adds CertificateValues and RevocationValues, which are checked against the CA
            // certificate and the OCSP response below.
            signer.ExtendXades(pki.Server.TsaUrl, pki.Server.OcspUrl, XadesSigner.Xades_XL);
            string path = Save(signer);

            XmlDocument doc = Read(path);
            var ns = Ns(doc);
            var certificates = doc.SelectNodes("//xades:CertificateValues/xades:EncapsulatedX509Certificate", ns).Cast<XmlNode>().Select(n => n.InnerText).ToList();
            Assert.Contains(Convert.ToBase64String(pki.Server.CaCertificate.RawData), certificates);
            var ocsp = new OcspResp(Convert.FromBase64String(doc.SelectSingleNode("//xades:RevocationValues/xades:OCSPValues/xades:EncapsulatedOCSPValue", ns).InnerText));
            // BouncyCastle represents a good certificate status as null, so the OCSP response must
            // report the signer certificate as good.
            Assert.Null(((BasicOcspResp)ocsp.GetResponseObject()).Responses[0].GetCertStatus());
            AssertValid(ValidateOne(path));
        }

        [Fact]
        public void ValidatesPlainXmlDsigWithCheckSignature()
        {
            XmlDocument doc = Invoice();
            // Plain SignedXml with an enveloped transform over the whole document, carrying no
            // XAdES properties, must be reported as XmlDsig with its own success message.
            var signedXml = new SignedXml(doc) { SigningKey = pki.Rsa.GetRSAPrivateKey() };
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(pki.Rsa));
            signedXml.ComputeSignature();
            doc.DocumentElement.AppendChild(signedXml.GetXml());

            JObject info = (JObject)Assert.Single(JArray.Parse(Licensed.Create<XadesSigner>(doc).Validate()));
            Assert.Equal("XmlDsig", (string)info["SignatureFormat"]);
            Assert.True((bool)info["ValidationStatus"]);
            Assert.Equal("Signature verification succeeded!", (string)info["ValidationDetails"]);
        }

        [Fact]
        public void RaisesErrorsForBadSettings()
        {
            // Each misconfiguration must fail in ComputeSignature with its message: rsa-sha1 is
            // not accepted, 7 is not a defined packaging, externally detached needs a content URI,
            // and an ECDSA method refuses an RSA key.
            var signer = NewSigner(pki.Rsa, XadesSigner.ENVELOPED, "http://www.w3.org/2000/09/xmldsig#rsa-sha1");
            Assert.Equal("Signature Method is not supported.", Assert.Throws<ArgumentException>(() => signer.ComputeSignature()).Message);
            signer = NewSigner(pki.Rsa, 7);
            Assert.Equal("The SignaturePackaging parameter is invalid.", Assert.Throws<ArgumentException>(() => signer.ComputeSignature()).Message);
            signer = NewSigner(pki.Rsa, XadesSigner.EXTERNALLY_DETACHED);
            Assert.Contains("ExternalContentUri", Assert.Throws<ArgumentException>(() => signer.ComputeSignature()).Message);
            signer = NewSigner(pki.Rsa, XadesSigner.ENVELOPED, XadesSigner.SHA256WITHECDSA);
            Assert.Contains("needs a key of type ECDsa", Assert.Throws<ArgumentException>(() => signer.ComputeSignature()).Message);

            signer = NewSigner(pki.Rsa);
            // ExtendXades throws ArgumentNullException both before any signature exists and, after
            // signing, when given an empty TSA URL.
            Assert.Throws<ArgumentNullException>(() => signer.ExtendXades(pki.Server.TsaUrl));
            signer.ComputeSignature();
            Assert.Throws<ArgumentNullException>(() => signer.ExtendXades(""));
        }
    }
}
