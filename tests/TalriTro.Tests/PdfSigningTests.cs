/*
 * Signs freshly written two-page PDFs through PdfSigner and checks each result at byte level with
 * iText and BouncyCastle. The checks cover /ByteRange, the detached CMS verified over the covered
 * bytes, the subfilter, certification, timestamp and algorithm OIDs. Keys, certificates and a
 * timestamp server come from PkiFixture, which is shared by all tests in the class. Files live in
 * a per-test temporary directory that Dispose removes. The two-step case needs a fixed order:
 * SignDefferredStep1, then GetDataToBeSign signed outside, then SignDefferredFinal on a second
 * signer reading the prepared file with step 1's field name and hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Forms;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Signatures;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using TalriTro.pdf;
using TestPki;
using Xunit;
using RenderingMode = iText.Signatures.PdfSignatureAppearance.RenderingMode;
using Standard = iText.Signatures.PdfSigner.CryptoStandard;

namespace TalriTro.Tests
{
    /// <summary>PDF signing (visible, invisible, two-step) and the external signers; each signature is read back and verified.</summary>
    public class PdfSigningTests : IClassFixture<PkiFixture>, IDisposable
    {
        private readonly PkiFixture pki;
        private readonly string dir = Directory.CreateTempSubdirectory("pdfsign").FullName;

        public PdfSigningTests(PkiFixture pki)
        {
            this.pki = pki;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string NewPdf()
        {
            // The name is fixed, so each call overwrites in.pdf. Chained signings therefore write
            // their outputs under other names.
            string path = System.IO.Path.Combine(dir, "in.pdf");
            using (var doc = new PdfDocument(new PdfWriter(path)))
            {
                doc.AddNewPage(new Rectangle(595, 842));
                doc.AddNewPage(new Rectangle(595, 842));
            }
            return path;
        }

        private PdfSigner Signer(string input, string output, X509Certificate2 cert)
        {
            var signer = Licensed.Create<PdfSigner>(input, output, cert);
            // DESCRIPTION rendering draws text only. The non-ASCII Reason checks that it survives
            // as a Unicode PDF string.
            signer.RenderingMode = RenderingMode.DESCRIPTION;
            signer.Reason = "Phê duyệt";
            return signer;
        }

        private ITSAClient Tsa()
        {
            // User name and password are null. 4096 is the estimated token size, and SHA-256 is
            // the imprint digest that SignVisibleOnPageOne later recomputes.
            return new TSAClientBouncyCastle(pki.Server.TsaUrl, null, null, 4096, "SHA-256");
        }

        /// <summary>
        /// Reads every signature of the file back: its /ByteRange starts at 0 and leaves out exactly the /Contents
        /// hex string, the newest covers the whole file, and the CMS verifies over those bytes.
        /// </summary>
        private static List<(PdfDictionary Sig, PdfDictionary Widget, SignerInformation Signer)> Verify(string path, int count)
        {
            // The whole file is needed because each signature's ranges are sliced out of it.
            byte[] file = File.ReadAllBytes(path);
            var found = new List<(PdfDictionary, PdfDictionary, SignerInformation)>();
            using (var doc = new PdfDocument(new PdfReader(path)))
            {
                // Every form field is read as a signature field, since the signed inputs carry no
                // other fields.
                foreach (var field in PdfAcroForm.GetAcroForm(doc, false).GetFormFields().Values)
                {
                    PdfDictionary sig = field.GetPdfObject().GetAsDictionary(PdfName.V);
                    // /ByteRange is start1, length1, start2, length2.
                    long[] range = sig.GetAsArray(PdfName.ByteRange).Select(n => ((PdfNumber)n).LongValue()).ToArray();
                    // For example, with range 0, a, b, c the byte at a must be '<' and the byte at
                    // b-1 must be '>'. The gap from a to b is then exactly the hex /Contents
                    // string.
                    Assert.Equal(0, range[0]);
                    Assert.Equal((byte)'<', file[range[1]]);
                    Assert.Equal((byte)'>', file[range[2] - 1]);
                    // The second segment must lie inside the file. For older signatures it ends
                    // before the file does.
                    Assert.True(range[2] + range[3] <= file.Length);
                    // The two segments are joined as the detached content. The int casts keep this
                    // to files under 2 GB.
                    byte[] signed = file.Take((int)range[1]).Concat(file.Skip((int)range[2]).Take((int)range[3])).ToArray();
                    var cms = new CmsSignedData(new CmsProcessableByteArray(signed), sig.GetAsString(PdfName.Contents).GetValueBytes());
                    // Single requires exactly one SignerInfo per signature.
                    SignerInformation signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
                    // The signer's certificate must be embedded in the CMS and is found by
                    // SignerID.
                    var cert = cms.GetCertificates("Collection").GetMatches(signer.SignerID).Cast<Org.BouncyCastle.X509.X509Certificate>().Single();
                    // Verify checks the signature value and the message digest against the joined
                    // bytes.
                    Assert.True(signer.Verify(cert));
                    found.Add((sig, field.GetPdfObject(), signer));
                }
            }
            Assert.Equal(count, found.Count);
            // The largest end of a second segment belongs to the newest signature. It must equal
            // the file length, so no unsigned bytes follow it.
            var last = found.Select(s => s.Item1.GetAsArray(PdfName.ByteRange)).Max(r => r.GetAsNumber(2).LongValue() + r.GetAsNumber(3).LongValue());
            Assert.Equal(file.Length, last);
            return found;
        }

        [Theory]
        [InlineData("rsa", false, Standard.CMS, false)]
        [InlineData("rsa", true, Standard.CMS, false)]
        [InlineData("ec", false, Standard.CMS, false)]
        [InlineData("rsa", false, Standard.CADES, true)]
        public void SignVisibleOnPageOne(string key, bool pss, Standard standard, bool timeStamp)
        {
            string output = System.IO.Path.Combine(dir, "out.pdf");
            var signer = Signer(NewPdf(), output, key == "ec" ? pki.Ec : pki.Rsa);
            signer.RSAPSSMode = pss;
            signer.Standard = standard;
            // Arguments are page 1, x 50, y 600, width 200, height 80. A timestamp client is
            // passed only in the case that asks for one.
            signer.Sign(1, 50, 600, 200, 80, timeStamp ? Tsa() : null);

            var (sig, widget, info) = Verify(output, 1).Single();
            Assert.Equal(standard == Standard.CMS ? "adbe.pkcs7.detached" : "ETSI.CAdES.detached", sig.GetAsName(PdfName.SubFilter).GetValue());
            Assert.Equal("Phê duyệt", sig.GetAsString(PdfName.Reason).ToUnicodeString());
            Assert.NotNull(sig.GetAsString(PdfName.M));
            // /Rect holds corners: 50 + 200 = 250 and 600 + 80 = 680.
            Assert.Equal(new[] { 50f, 600f, 250f, 680f }, widget.GetAsArray(PdfName.Rect).Select(n => ((PdfNumber)n).FloatValue()));
            // The first signature certifies the document: DocMDP with P=2.
            Assert.Equal(2, sig.GetAsArray(PdfName.Reference).GetAsDictionary(0).GetAsDictionary(PdfName.TransformParams).GetAsNumber(PdfName.P).IntValue());
            // The PSS flag selects RSASSA-PSS. Otherwise the expected OID is the EC one or plain
            // rsaEncryption.
            Assert.Equal(pss ? PkcsObjectIdentifiers.IdRsassaPss.Id : key == "ec" ? "1.2.840.10045.4.3.2" : PkcsObjectIdentifiers.RsaEncryption.Id, info.EncryptionAlgOid);
            // Only CAdES adds signing-certificate-v2 as a signed attribute.
            Assert.Equal(standard == Standard.CADES, info.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificateV2] != null);
            // UnsignedAttributes can be null when nothing was added, hence the null-conditional
            // access.
            var token = info.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            Assert.Equal(timeStamp, token != null);
            if (timeStamp)
            {
                var tst = new TimeStampToken(new CmsSignedData(token.AttrValues[0].GetEncoded()));
                tst.Validate(DotNetUtilities.FromX509Certificate(pki.Server.TsaCertificate));
                // The token's imprint must be SHA-256 of this signature value, so it timestamps
                // this signature and not the document.
                Assert.Equal(SHA256.HashData(info.GetSignature()), tst.TimeStampInfo.GetMessageImprintDigest());
            }
        }

        [Fact]
        public void SecondSignKeepsFirstValidAndDoesNotCertify()
        {
            string first = System.IO.Path.Combine(dir, "first.pdf");
            string second = System.IO.Path.Combine(dir, "second.pdf");
            Signer(NewPdf(), first, pki.Rsa).Sign(1, 50, 600, 200, 80, null);
            // The second signer takes the first output as input, uses the EC key and places its
            // widget on page 2.
            Signer(first, second, pki.Ec).Sign(2, 50, 600, 200, 80, null);

            var sigs = Verify(second, 2);
            byte[] firstBytes = File.ReadAllBytes(first);
            // The first signed file must remain an exact prefix, so the second signature was
            // appended incrementally.
            Assert.Equal(firstBytes, File.ReadAllBytes(second).Take(firstBytes.Length));
            // Only the first signature has /Reference, so the second one does not certify.
            Assert.Single(sigs, s => s.Sig.ContainsKey(PdfName.Reference));
            // Field names are numbered in signing order.
            Assert.Equal(new[] { "Signature1", "Signature2" }, sigs.Select(s => s.Widget.GetAsString(PdfName.T).ToUnicodeString()).OrderBy(n => n));
        }

        [Fact]
        public void SignInvisibleHasNoVisibleWidget()
        {
            string output = System.IO.Path.Combine(dir, "invisible.pdf");
            var signer = Signer(NewPdf(), output, pki.Rsa);
            // No page or rectangle is given, and no timestamp.
            signer.SignInvisible(null);

            var (sig, widget, _) = Verify(output, 1).Single();
            // An all-zero /Rect means the widget takes no space on the page.
            Assert.Equal(new[] { 0f, 0f, 0f, 0f }, widget.GetAsArray(PdfName.Rect).Select(n => ((PdfNumber)n).FloatValue()));
            // The Signer helper sets no Location, so this checks the value PdfSigner fills in
            // itself.
            Assert.Equal("Công ty A - Hà Nội", sig.GetAsString(PdfName.Location).ToUnicodeString());
        }

        [Fact]
        public void SignInTwoStepsWithExternalSignature()
        {
            string prepared = System.IO.Path.Combine(dir, "prepared.pdf");
            string output = System.IO.Path.Combine(dir, "final.pdf");
            var step1 = Signer(NewPdf(), prepared, pki.Rsa);
            // Step 1 writes prepared.pdf with the signature field and keeps the data to sign on
            // step1.
            step1.SignDefferredStep1(1, 50, 600, 200, 80);
            // The signature is made outside PdfSigner, over the bytes from GetDataToBeSign.
            byte[] signature = new RSASignature(pki.Rsa, "SHA256").Sign(step1.GetDataToBeSign());

            // A new signer reads the prepared file and completes the field named by step1, using
            // step 1's document hash. The timestamp is added here.
            Signer(prepared, output, pki.Rsa).SignDefferredFinal(step1.FieldName, step1.GetDocBytesHash(), signature, "RSA", Tsa());

            var (sig, _, info) = Verify(output, 1).Single();
            Assert.Equal("adbe.pkcs7.detached", sig.GetAsName(PdfName.SubFilter).GetValue());
            Assert.NotNull(info.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken]);
            // Equal sizes show the final step filled the reserved /Contents in place rather than
            // appending.
            Assert.Equal(new FileInfo(prepared).Length, new FileInfo(output).Length);
        }

        [Fact]
        public void SignRefusesMissingInputAndUnsupportedKey()
        {
            string output = System.IO.Path.Combine(dir, "refused.pdf");
            // Assert.Throws matches the exact type, so the base Exception itself is expected here.
            var e = Assert.Throws<Exception>(() => Signer(System.IO.Path.Combine(dir, "none.pdf"), output, pki.Rsa).Sign(1, 50, 600, 200, 80, null));
            Assert.Equal("InputPdf file doesn't exists", e.Message);

            using var dsa = DSA.Create(2048);
            using var issuer = RSA.Create(2048);
            // The request holds only the DSA public key, so a separate RSA issuer signs it.
            // CopyWithPrivateKey then attaches the DSA key.
            var request = new CertificateRequest(new X500DistinguishedName("CN=DSA signer"), new PublicKey(dsa), HashAlgorithmName.SHA256);
            var dsaCert = request.Create(new X500DistinguishedName("CN=Issuer"), X509SignatureGenerator.CreateForRSA(issuer, RSASignaturePadding.Pkcs1),
                DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), new byte[] { 1, 2, 3 }).CopyWithPrivateKey(dsa);
            // Exception is matched exactly, so the unsupported key must also surface as the base
            // type.
            e = Assert.Throws<Exception>(() => Signer(NewPdf(), output, dsaCert).Sign(1, 50, 600, 200, 80, null));
            // For this key the message is carried by the inner exception.
            Assert.Equal("Không hỗ trợ thuật toán trên chứng thư số này", e.InnerException.Message);
            // No output file may remain after a refused signing.
            Assert.False(File.Exists(output));
        }

        [Theory]
        [InlineData("rsa")]
        [InlineData("pss")]
        [InlineData("ec")]
        public void ExternalSignersSignDataAndHash(string kind)
        {
            X509Certificate2 cert = kind == "ec" ? pki.Ec : pki.Rsa;
            ISignatureHash signer = kind == "rsa" ? new RSASignature(cert, "SHA256") : kind == "pss" ? new RSAPSSSignature(cert, "SHA256") : new ECDSASignature(cert, "SHA256");
            byte[] data = System.Text.Encoding.UTF8.GetBytes("dữ liệu cần ký");
            byte[] hash = SHA256.HashData(data);
            // Sign hashes the data itself, while SignHash takes the precomputed digest. Both
            // results must verify against the same SHA-256 hash.
            foreach (byte[] signature in new[] { signer.Sign(data), signer.SignHash(hash) })
            {
                // ECDSA output is checked as a DER sequence. RSA is checked with PSS or PKCS#1
                // v1.5 padding, depending on kind.
                bool ok = kind == "ec"
                    ? cert.GetECDsaPublicKey().VerifyHash(hash, signature, DSASignatureFormat.Rfc3279DerSequence)
                    : cert.GetRSAPublicKey().VerifyHash(hash, signature, HashAlgorithmName.SHA256, kind == "pss" ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
                Assert.True(ok);
            }
        }
    }
}
