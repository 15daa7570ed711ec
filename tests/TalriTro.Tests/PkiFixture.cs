using System;
using System.Security.Cryptography.X509Certificates;
using TestPki;

namespace TalriTro.Tests
{
    /// <summary>The local PKI of stubs/TestPki, started once per test class, with an RSA and an EC signer.</summary>
    public sealed class PkiFixture : IDisposable
    {
        public readonly PkiServer Server = new PkiServer();
        public readonly X509Certificate2 Rsa;
        public readonly X509Certificate2 Ec;

        public PkiFixture()
        {
            Server.Start();
            Rsa = Server.IssueRsa("CN=Nguyễn Văn A, O=Công ty A, L=Hà Nội, C=VN");
            Ec = Server.IssueEc("CN=Trần Thị B, O=Công ty B, C=VN");
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
