/*
 * Covers helpers of the signing library: gating of PdfSigner by the licence key set through
 * Authorization.SetKey, the FingerPrint value, the log file that Utils.WriteLog appends to, and
 * how CertInfo reads subject fields. SelfSigned is shared with the other test classes as a quick
 * source of RSA certificates valid for a year.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace TalriTro.Tests
{
    public class LicenceTests
    {
        internal static X509Certificate2 SelfSigned(string subject)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            }
        }

        [Fact]
        public void PdfSignerRefusesWithoutAValidKey()
        {
            var cert = SelfSigned("CN=A");
            // The same certificate passes through Licensed.Create without throwing, so the
            // failures below are tied to the keys that are set.
            Licensed.Create<PdfSigner>("in.pdf", "out.pdf", cert);

            // Shaped like a key: base64 of "base64(id|DateTime.MaxValue ticks)|base64(256 zero
            // bytes)". It carries an expiry that never passes, but its signature part was not made
            // by any signer.
            string unsigned = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                Convert.ToBase64String(Encoding.UTF8.GetBytes("id|" + DateTime.MaxValue.Ticks)) + "|" + Convert.ToBase64String(new byte[256])));
            foreach (string key in new[] { "not a key", unsigned })
            {
                Authorization.SetKey(key);
                try
                {
                    Assert.ThrowsAny<Exception>(() => new PdfSigner("in.pdf", "out.pdf", cert));
                }
                finally
                {
                    // Runs even when the assertion fails, so a bad key cannot carry over into
                    // other tests.
                    Authorization.SetKey(null);
                }
            }
        }

        [Fact]
        public void FingerPrintIsTheSha1OfTheAssemblyGuid()
        {
            string guid = typeof(FingerPrint).Assembly.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>().Value;
            // Expected value: base64 of SHA-1 over the ASCII bytes of the assembly's GuidAttribute
            // value, lower-cased.
            Assert.Equal(Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(guid.ToLower()))), FingerPrint.Value());
        }

        [Fact]
        public void WriteLogAppendsTheException()
        {
            // The log file Utils.WriteLog is expected to write, under the roaming application-data
            // folder. The backslash in the relative part makes this a Windows path.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VELTARA", @"Logs\VELTARA.log");
            string mark = Guid.NewGuid().ToString();
            Utils.WriteLog(new InvalidOperationException("first " + mark));
            Utils.WriteLog(new InvalidOperationException("second " + mark));
            string text = File.ReadAllText(log);
            // The order shows appending. The Contains check that follows is still needed, because
            // a missing first entry gives IndexOf -1, which is also less than the second's index.
            Assert.True(text.IndexOf("first " + mark) < text.IndexOf("second " + mark));
            Assert.Contains("first " + mark, text);
        }

        [Fact]
        public void CertInfoReadsTheSubject()
        {
            // O, OU and L map to O, OU and Location. The Vietnamese values must come back intact.
            var info = new CertInfo(SelfSigned("CN=Nguyễn Văn A, E=a@example.vn, OU=Phòng B, O=Công ty C, L=Hà Nội, C=VN"));
            Assert.Equal("Nguyễn Văn A", info.CommonName);
            Assert.Equal("a@example.vn", info.Email);
            Assert.Equal("Công ty C", info.O);
            Assert.Equal("Phòng B", info.OU);
            Assert.Equal("Hà Nội", info.Location);
            // A subject without O gives an empty string rather than null, here also through the
            // constructor that takes raw bytes.
            Assert.Equal(string.Empty, new CertInfo(SelfSigned("CN=B").RawData).O);
        }
    }
}
