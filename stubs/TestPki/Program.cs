// Stand-in for the time-stamp authority, OCSP responder and CRL distribution point that the library
// reaches: runs PkiServer as a program for tries, writing its CA, TSA and signer certificates to a folder.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace TestPki
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string outDir = ".";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--out")
                    outDir = args[i + 1];
                else
                {
                    Console.Error.WriteLine("usage: TestPki [--port N] [--out DIR]");
                    return 2;
                }
            }

            using (var server = new PkiServer(port))
            {
                Directory.CreateDirectory(outDir);
                File.WriteAllBytes(Path.Combine(outDir, "ca.cer"), server.CaCertificate.RawData);
                File.WriteAllBytes(Path.Combine(outDir, "tsa.cer"), server.TsaCertificate.RawData);
                // All three PFX files share this fixed password. The CA and signer certificates
                // are new on every run, so files from an earlier run do not chain to the running
                // server.
                const string password = "123456";
                File.WriteAllBytes(Path.Combine(outDir, "rsa-signer.pfx"),
                    server.IssueRsa("CN=Nguyễn Văn A, E=a@example.vn, O=Công ty A, L=Hà Nội, C=VN").Export(X509ContentType.Pfx, password));
                File.WriteAllBytes(Path.Combine(outDir, "ec-signer.pfx"),
                    server.IssueEc("CN=Trần Thị B, O=Công ty A, C=VN").Export(X509ContentType.Pfx, password));
                var revoked = server.IssueRsa("CN=Lê Văn C (revoked), O=Công ty A, C=VN");
                server.Revoke(revoked);
                File.WriteAllBytes(Path.Combine(outDir, "revoked-signer.pfx"), revoked.Export(X509ContentType.Pfx, password));

                server.Start();
                Console.WriteLine("TSA:  " + server.TsaUrl);
                Console.WriteLine("OCSP: " + server.OcspUrl);
                Console.WriteLine("CRL:  " + server.CrlUrl);
                Console.WriteLine($"Wrote ca.cer, tsa.cer, rsa-signer.pfx, ec-signer.pfx, revoked-signer.pfx (password {password}) to {Path.GetFullPath(outDir)}. Ctrl+C stops.");

                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.Wait();
            }
            return 0;
        }
    }
}
