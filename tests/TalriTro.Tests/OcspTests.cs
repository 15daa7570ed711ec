/*
 * Runs VELTARAOcspClient and Utils.DownloadFile against a local test PKI that PkiFixture shares
 * across the class. The PKI issues RSA and EC certificates, revokes them and serves OCSP answers
 * and CRLs on a local port. .NET certificates are converted to BouncyCastle ones because the OCSP
 * and CRL types come from BouncyCastle. Before any status is examined, Check confirms that the CA
 * key signed the response and that the response answers exactly the serial that was asked for.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using iText.Signatures;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TestPki;
using Xunit;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using NetCertificate = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace TalriTro.Tests
{
    /// <summary>OCSP checks and CRL downloads against the local responder and CRL server.</summary>
    public class OcspTests : IClassFixture<PkiFixture>
    {
        private readonly PkiServer pki;

        public OcspTests(PkiFixture fixture)
        {
            pki = fixture.Server;
        }

        private static BcCertificate Bc(NetCertificate cert)
        {
            return DotNetUtilities.FromX509Certificate(cert);
        }

        private SingleResp Check(NetCertificate cert, string url)
        {
            // A null url makes the client use the responder named in the certificate, as
            // OcspClientTakesResponderFromCertificate relies on.
            var resp = new VELTARAOcspClient().GetBasicOCSPResp(Bc(cert), Bc(pki.CaCertificate), url);
            Assert.True(resp.Verify(Bc(pki.CaCertificate).GetPublicKey()));
            var single = Assert.Single(resp.Responses);
            Assert.Equal(Bc(cert).SerialNumber, single.GetCertID().SerialNumber);
            return single;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OcspClientGetsStatusFromGivenResponder(bool revoked)
        {
            var cert = pki.IssueRsa("CN=Nguyễn Văn A, E=a@example.vn, O=Công ty A, L=Hà Nội, C=VN");
            if (revoked)
                pki.Revoke(cert);

            var status = Check(cert, pki.OcspUrl).GetCertStatus();

            if (revoked)
                Assert.IsType<RevokedStatus>(status);
            else
                Assert.Null(status);
        }

        [Fact]
        public void OcspClientTakesResponderFromCertificate()
        {
            var cert = pki.IssueEc("CN=Trần Thị B, O=Công ty A, C=VN");
            pki.Revoke(cert);

            Assert.IsType<RevokedStatus>(Check(cert, null).GetCertStatus());
        }

        [Fact]
        public void OcspClientFailsOnResponderError()
        {
            var cert = pki.IssueRsa("CN=Lê Văn C, C=VN");

            // Without the issuer certificate the client returns null rather than throwing. A wrong
            // path on a live responder throws a WebException or a subclass of it.
            Assert.Null(new VELTARAOcspClient().GetBasicOCSPResp(Bc(cert), null, pki.OcspUrl));
            Assert.ThrowsAny<WebException>(() => new VELTARAOcspClient().GetBasicOCSPResp(
                Bc(cert), Bc(pki.CaCertificate), $"http://127.0.0.1:{pki.Port}/missing"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("application/pkix-crl")]
        public void DownloadFileWritesCrl(string contentType)
        {
            var cert = pki.IssueRsa("CN=Phạm Văn D, C=VN");
            pki.Revoke(cert);
            string path = Path.GetTempFileName();
            try
            {
                // 100000 zero bytes, longer than the CRL, are written first. Because the final
                // bytes must equal the CRL exactly, the download must truncate the old contents
                // and not overwrite them in place.
                File.WriteAllBytes(path, new byte[100000]);

                // Rows pass either no content type or the CRL media type, and the result must be
                // the same for both.
                Utils.DownloadFile(pki.CrlUrl, path, contentType);

                byte[] bytes = File.ReadAllBytes(path);
                var crl = new X509CrlParser().ReadCrl(bytes);
                crl.Verify(Bc(pki.CaCertificate).GetPublicKey());
                Assert.True(crl.IsRevoked(Bc(cert)));
                Assert.Equal(crl.GetEncoded(), bytes);

                // A 404 throws before the file is opened, so the earlier bytes stay.
                Assert.Throws<AggregateException>(() => Utils.DownloadFile(pki.CrlUrl + "/missing", path, contentType));
                Assert.Equal(bytes, File.ReadAllBytes(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
