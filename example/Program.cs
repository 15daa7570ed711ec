/*
 * Command-line sample that picks one of three library calls from its first argument. "check"
 * prints each suspect finding of a PDF. "sign" signs a PDF with a PKCS#12 certificate and an
 * optional time-stamp server, then verifies the output. "verify" prints the verification result as
 * indented JSON, optionally trusting one extra CA certificate. The license key is set from the
 * environment before anything else. Every branch catches and prints its own exceptions, so any
 * recognised command exits with 0 and only the usage message gives 1.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Org.BouncyCastle.X509;
using TalriTro;

namespace Example
{
    /// <summary>
    /// Uses the library as its users do: check, sign and verify a PDF.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Authorization.SetKey(Environment.GetEnvironmentVariable("TALRITRO_LICENSE_KEY"));
            if (args.Length == 2 && args[0] == "check")
            {
                try
                {
                    foreach (var finding in PdfSuspectFinder.SuspectCheck(args[1]))
                    {
                        Console.WriteLine(finding.Key + ": " + finding.Value);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                return 0;
            }
            // With five arguments no time-stamp server is used; a sixth argument gives its URL.
            if ((args.Length == 5 || args.Length == 6) && args[0] == "sign")
            {
                try
                {
                    var cert = X509CertificateLoader.LoadPkcs12FromFile(args[3], args[4], X509KeyStorageFlags.Exportable);
                    var signer = new PdfSigner(args[1], args[2], cert);
                    signer.RenderingMode = iText.Signatures.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                    // iText's client gets no user name or password, a 4096-byte estimate of the
                    // token size and SHA-256 for the imprint.
                    var tsa = args.Length == 6 ? new iText.Signatures.TSAClientBouncyCastle(args[5], null, null, 4096, "SHA-256") : null;
                    signer.Sign(1, 36, 36, 250, 80, tsa);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                // This runs even when signing threw, and checks the output file without an extra
                // CA certificate; any failure there is printed inside Verify.
                return Verify(args[2], null);
            }
            if (args.Length == 3 && args[0] == "verify")
            {
                return Verify(args[1], args[2]);
            }
            Console.WriteLine("usage: check <file.pdf> | sign <in.pdf> <out.pdf> <cert.pfx> <password> [tsaUrl] | verify <file.pdf> <ca.cer>");
            return 1;
        }

        private static int Verify(string pdf, string caFile)
        {
            try
            {
                var verifier = new PdfVerifier(pdf);
                if (caFile != null)
                {
                    // The CA file's bytes are parsed with BouncyCastle and passed on as the only
                    // extra certificate.
                    verifier.ExtraStore = new[] { new X509CertificateParser().ReadCertificate(File.ReadAllBytes(caFile)) };
                }
                Console.WriteLine(JsonConvert.SerializeObject(verifier.VerifySignature(), Formatting.Indented));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return 0;
        }
    }
}
