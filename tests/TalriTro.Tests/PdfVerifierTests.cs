/*
 * Runs PdfVerifier.VerifySignature on files signed by PdfSigner and checks the PdfSignatureInfo it
 * reports. The input is a one-page PDF written by hand with an uncompressed content stream, so
 * page text can be changed byte by byte after signing. Trust comes only from ExtraStore, which
 * holds the fixture CA by default. Passing other anchors, or using a separate PkiServer, yields
 * untrusted chains. SignatureValidity maps each failed check to a message and stays empty for a
 * good signature, while OnlineCheckingAllowed and OCSPCheckingAllowed decide which revocation
 * sources are consulted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using iText.Kernel.Pdf;
using iText.Signatures;
using Org.BouncyCastle.Security;
using TestPki;
using Xunit;

namespace TalriTro.Tests
{
    /// <summary>PdfVerifier.VerifySignature on PDFs signed by PdfSigner, with certificates, TSA, OCSP and CRL from TestPki.</summary>
    public class PdfVerifierTests : IClassFixture<PkiFixture>, IDisposable
    {
        private readonly PkiFixture pki;
        private readonly string dir = Directory.CreateTempSubdirectory("pdfverify").FullName;

        public PdfVerifierTests(PkiFixture pki)
        {
            this.pki = pki;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>A one-page PDF written by hand, its content stream uncompressed.</summary>
        private string NewPdf()
        {
            // The text stays uncompressed, so "(Hello)" appears literally in the file for the
            // tamper test.
            string content = "BT /F1 24 Tf 72 700 Td (Hello) Tj ET";
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.7\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // The offset is taken before each object is written. Object numbers are index + 1,
                // and with ASCII text the string length equals the byte count.
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            // The subsection starts at object 0 and has Size entries. Entry 0 is the head of the
            // free list.
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            // Each entry is exactly 20 bytes. For example, offset 9 becomes "0000000009 00000 n "
            // plus a newline.
            offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
            // startxref holds the byte offset of the "xref" keyword recorded above.
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            string path = Path.Combine(dir, "in.pdf");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }

        private PdfSigner Signer(string input, string output, X509Certificate2 cert)
        {
            var signer = Licensed.Create<PdfSigner>(input, output, cert);
            // Reason and Location are set so the verifier can be checked to report them back.
            signer.Reason = "Phê duyệt";
            signer.Location = "Hà Nội";
            return signer;
        }

        private string SignInvisible(X509Certificate2 cert)
        {
            string output = Path.Combine(dir, "signed.pdf");
            Signer(NewPdf(), output, cert).SignInvisible(null);
            return output;
        }

        private List<PdfSignatureInfo> Verify(string path, bool online = true, bool ocsp = true, params X509Certificate2[] anchors)
        {
            var verifier = Licensed.Create<PdfVerifier>(path);
            // The anchors are converted to BouncyCastle certificates. The fixture CA is used only
            // when none are passed.
            verifier.ExtraStore = (anchors.Length == 0 ? new[] { pki.Server.CaCertificate } : anchors).Select(DotNetUtilities.FromX509Certificate).ToArray();
            verifier.OnlineCheckingAllowed = online;
            // online allows network revocation checks at all. ocsp only chooses OCSP or CRL.
            verifier.OCSPCheckingAllowed = ocsp;
            return verifier.VerifySignature();
        }

        [Fact]
        public void VisibleTimeStampedSignatureIsReportedInFull()
        {
            string output = Path.Combine(dir, "signed.pdf");
            PdfSigner signer = Signer(NewPdf(), output, pki.Rsa);
            signer.RenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
            signer.Sign(1, 50, 600, 200, 80, new TSAClientBouncyCastle(pki.Server.TsaUrl, null, null, 4096, "SHA-256"));

            PdfSignatureInfo info = Assert.Single(Verify(output));

            // An empty map means every check passed.
            Assert.Empty(info.SignatureValidity);
            Assert.Equal(new CertInfo(pki.Rsa).ToString(), info.SignerName);
            Assert.Equal(pki.Rsa.RawData, info.SignerCertificate);
            Assert.Equal(pki.Server.TsaCertificate.RawData, info.TSACertificate);
            Assert.Equal("SHA256withRSA", info.DigestAlgorithm);
            Assert.Equal("/adbe.pkcs7.detached", info.FilterSubtype);
            Assert.Equal(1, info.Page);
            // Position comes back as x, top y, width, height: 680 = 600 + 80, unlike the signer's
            // bottom-left input.
            Assert.Equal(new float[] { 50, 680, 200, 80 }, info.Position);
            Assert.Equal("Phê duyệt", info.Reason);
            Assert.Equal("Hà Nội", info.Location);
            Assert.InRange(DateTime.Now - info.TimestampDate, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            // With a timestamp present, SignDate equals the timestamp date.
            Assert.Equal(info.TimestampDate, info.SignDate);
            Assert.Contains(DotNetUtilities.FromX509Certificate(pki.Server.TsaCertificate).SubjectDN.ToString(), info.TimestampService);
            Assert.True(info.CoverWholeDocument);
            Assert.True(info.IsCertification);
            // The first signature certifies the document, and this permission level allows form
            // fill-in but not annotations.
            Assert.True(info.IsFillInAllowed);
            Assert.False(info.IsAnnotationsAllowed);
        }

        [Fact]
        public void TwoSignaturesAreReportedNewestFirst()
        {
            string first = Path.Combine(dir, "first.pdf"), second = Path.Combine(dir, "second.pdf");
            PdfSigner signer = Signer(NewPdf(), first, pki.Rsa);
            signer.RSAPSSMode = true;
            signer.SignInvisible(null);
            // The second signer gets an EC certificate issued by the same fixture CA, and signs
            // with CAdES.
            X509Certificate2 other = pki.Server.IssueEc("CN=Trần Thị B, O=Công ty B, C=VN");
            signer = Signer(first, second, other);
            signer.Standard = iText.Signatures.PdfSigner.CryptoStandard.CADES;
            signer.SignInvisible(null);

            List<PdfSignatureInfo> infos = Verify(second);

            Assert.Equal(2, infos.Count);
            Assert.All(infos, info => Assert.Empty(info.SignatureValidity));
            // The list is ordered newest first.
            Assert.Equal(new[] { new CertInfo(other).ToString(), new CertInfo(pki.Rsa).ToString() }, infos.Select(i => i.SignerName));
            // Only the newest signature covers the whole file.
            Assert.Equal(new[] { true, false }, infos.Select(i => i.CoverWholeDocument));
            Assert.Equal(new[] { false, true }, infos.Select(i => i.IsCertification));
            Assert.Equal(new[] { "SHA256withECDSA", "SHA256withRSAandMGF1" }, infos.Select(i => i.DigestAlgorithm));
            Assert.Equal(new[] { "/ETSI.CAdES.detached", "/adbe.pkcs7.detached" }, infos.Select(i => i.FilterSubtype));
            // Without a timestamp the date is the library's undefined value, while SignDate still
            // reports the signing time.
            Assert.Equal(TimestampConstants.UNDEFINED_TIMESTAMP_DATE, infos[0].TimestampDate);
            Assert.InRange(DateTime.Now - infos[0].SignDate, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void ThreeSignaturesUseTheNewestDssOffline()
        {
            string[] files = Enumerable.Range(0, 5).Select(i => Path.Combine(dir, i + ".pdf")).ToArray();
            File.Copy(NewPdf(), files[0]);
            Signer(files[0], files[1], pki.Rsa).SignInvisible(null);
            Signer(files[1], files[2], pki.Ec).SignInvisible(null);
            // The CA's CRL is appended in a DSS after the second signature, before the third.
            byte[] crl = new System.Net.Http.HttpClient().GetByteArrayAsync(pki.Server.CrlUrl).Result;
            // The append-mode update adds a DSS whose CRL array holds the downloaded list.
            using (var doc = new PdfDocument(new PdfReader(files[2]), new PdfWriter(files[3]), new StampingProperties().UseAppendMode()))
            {
                PdfDictionary dss = new PdfDictionary();
                dss.Put(PdfName.CRLs, new PdfArray(new PdfObject[] { new PdfStream(crl).MakeIndirect(doc) }));
                doc.GetCatalog().GetPdfObject().Put(PdfName.DSS, dss);
                // The catalog is marked as modified so that append mode writes it into the update.
                doc.GetCatalog().GetPdfObject().SetModified();
            }
            Signer(files[3], files[4], pki.Rsa).SignInvisible(null);

            // Offline, revocation data can come only from what the file embeds.
            List<PdfSignatureInfo> infos = Verify(files[4], online: false);

            // Names come back in reverse signing order.
            Assert.Equal(new[] { "Signature3", "Signature2", "Signature1" }, infos.Select(i => i.SignatureName));
            Assert.All(infos, info => Assert.Empty(info.SignatureValidity));
        }

        [Fact]
        public void OneByteChangedInContentStreamFailsIntegrity()
        {
            string output = SignInvisible(pki.Rsa);
            Assert.Empty(Assert.Single(Verify(output)).SignatureValidity);

            byte[] bytes = File.ReadAllBytes(output);
            // This overwrites the 'H' after the opening parenthesis in the page content stream,
            // which lies inside the signed ranges.
            bytes[Encoding.ASCII.GetString(bytes).IndexOf("(Hello)") + 1] = (byte)'J';
            File.WriteAllBytes(output, bytes);

            PdfSignatureInfo info = Assert.Single(Verify(output));
            Assert.Contains("Existen alteraciones", info.SignatureValidity[PdfSignatureValidity.Integrity]);
            // Once integrity fails, no signer-validity entry is reported.
            Assert.False(info.SignatureValidity.ContainsKey(PdfSignatureValidity.SignerValidity));
        }

        [Fact]
        public void UntrustedSignerAndTsaAreReportedApart()
        {
            string output = Path.Combine(dir, "signed.pdf");
            Signer(NewPdf(), output, pki.Rsa).SignInvisible(new TSAClientBouncyCastle(pki.Server.TsaUrl, null, null, 4096, "SHA-256"));
            // A separate PKI whose CA is unrelated to the one that issued the signer and TSA
            // certificates.
            using var foreign = new PkiServer();

            // With only the foreign CA as anchor, neither the signer nor the TSA chains to trust.
            PdfSignatureInfo info = Assert.Single(Verify(output, true, true, foreign.CaCertificate));

            // The bytes are untouched, so integrity is not reported.
            Assert.False(info.SignatureValidity.ContainsKey(PdfSignatureValidity.Integrity));
            Assert.Contains("not issued by a trusted certificate", info.SignatureValidity[PdfSignatureValidity.SignerValidity]);
            Assert.Contains("TestPki TSA", info.SignatureValidity[PdfSignatureValidity.TSAValidity]);
        }

        [Theory]
        [InlineData("expired", "expired on")]
        [InlineData("revoked", "(OCSP)")]
        [InlineData("revoked, OCSP off", "(CRL)")]
        [InlineData("online off", "was not checked")]
        public void SignerCertificateProblemIsReported(string problem, string error)
        {
            // The expired certificate's validity ended a day before signing.
            X509Certificate2 cert = problem == "expired"
                ? pki.Server.IssueRsa("CN=Lê Văn C, C=VN", DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddDays(-1))
                : pki.Server.IssueRsa("CN=Lê Văn C, C=VN");
            // Revocation is registered before signing.
            if (problem.StartsWith("revoked"))
                pki.Server.Revoke(cert);
            string output = SignInvisible(cert);

            // "online off" disables online checks, and "revoked, OCSP off" disables OCSP so the
            // CRL is used.
            PdfSignatureInfo info = Assert.Single(Verify(output, problem != "online off", problem != "revoked, OCSP off"));

            // Only the signer check fails in each case.
            Assert.Equal(new[] { PdfSignatureValidity.SignerValidity }, info.SignatureValidity.Keys);
            Assert.Contains(error, info.SignatureValidity[PdfSignatureValidity.SignerValidity]);
        }

        [Fact]
        public void UnreachableRevocationServicesAreReported()
        {
            using var offline = new PkiServer();
            // The signer is issued by a second PkiServer, and that server's CA is the only anchor.
            string output = SignInvisible(offline.IssueRsa("CN=Lê Văn C, C=VN"));

            PdfSignatureInfo info = Assert.Single(Verify(output, true, true, offline.CaCertificate));

            Assert.Contains("could not be downloaded", info.SignatureValidity[PdfSignatureValidity.SignerValidity]);
        }

        [Fact]
        public void UnsignedPdfGivesEmptyList()
        {
            // A file without signatures gives an empty list rather than an exception.
            Assert.Empty(Verify(NewPdf()));
        }
    }
}
