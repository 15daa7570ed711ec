// Stand-in for the time-stamp authority, OCSP responder and CRL distribution point that the library
// reaches over the network: a test CA made in memory, serving RFC 3161 time stamps, OCSP answers and
// its current CRL over HTTP on 127.0.0.1, all with BouncyCastle 1.9 generators.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.X509.Store;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace TestPki
{
    /// <summary>
    /// All keys and the record of issued certificates live only in memory and are made anew for
    /// each instance. Certificates saved from one instance chain to a CA that a later instance does
    /// not have.
    /// </summary>
    public sealed class PkiServer : IDisposable
    {
        private readonly SecureRandom random = new SecureRandom();
        private readonly AsymmetricCipherKeyPair caKey;
        private readonly BcCertificate caCert;
        private readonly AsymmetricCipherKeyPair tsaKey;
        private readonly BcCertificate tsaCert;
        private readonly object sync = new object();
        // Serial of every certificate issued -> revocation time (null while good).
        private readonly Dictionary<BigInteger, DateTime?> issued = new Dictionary<BigInteger, DateTime?>();
        private long lastSerial;
        private long crlNumber;
        private HttpListener listener;
        private Thread thread;

        public PkiServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            // Certificate serials and time-stamp serials all come from this one counter. It is
            // seeded with the current time in milliseconds and raised by one on each use, so each
            // instance starts from a different base.
            lastSerial = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

            caKey = NewRsaKey();
            var now = DateTime.UtcNow;
            var caName = new X509Name("CN=TestPki Root CA, O=TestPki, C=VN");
            var gen = NewGenerator(caName, caName, caKey.Public, now.AddDays(-2), now.AddYears(10));
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            caCert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private, random));
            CaCertificate = X509CertificateLoader.LoadCertificate(caCert.GetEncoded());

            tsaKey = NewRsaKey();
            gen = NewGenerator(caCert.SubjectDN, new X509Name("CN=TestPki TSA, O=TestPki, C=VN"), tsaKey.Public, now.AddDays(-1), now.AddYears(5));
            gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature));
            gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            tsaCert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private, random));
            TsaCertificate = X509CertificateLoader.LoadCertificate(tsaCert.GetEncoded());
        }

        public int Port { get; }
        public string TsaUrl => $"http://127.0.0.1:{Port}/tsa";
        public string OcspUrl => $"http://127.0.0.1:{Port}/ocsp";
        public string CrlUrl => $"http://127.0.0.1:{Port}/crl";
        public X509Certificate2 CaCertificate { get; }
        public X509Certificate2 TsaCertificate { get; }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true, Name = "TestPki" };
            thread.Start();
        }

        public void Stop()
        {
            if (listener == null)
                return;
            listener.Close();
            thread.Join();
            listener = null;
        }

        public void Dispose()
        {
            Stop();
        }

        public X509Certificate2 IssueRsa(string subject, DateTime? notBefore = null, DateTime? notAfter = null)
        {
            var key = NewRsaKey();
            var cert = IssueSigner(subject, key.Public, notBefore, notAfter);
            var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(PrivateKeyInfoFactory.CreatePrivateKeyInfo(key.Private).GetDerEncoded(), out _);
            return cert.CopyWithPrivateKey(rsa);
        }

        public X509Certificate2 IssueEc(string subject, DateTime? notBefore = null, DateTime? notAfter = null)
        {
            var kpg = new ECKeyPairGenerator();
            kpg.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, random));
            var key = kpg.GenerateKeyPair();
            var cert = IssueSigner(subject, key.Public, notBefore, notAfter);
            var ec = ECDsa.Create();
            ec.ImportPkcs8PrivateKey(PrivateKeyInfoFactory.CreatePrivateKeyInfo(key.Private).GetDerEncoded(), out _);
            return cert.CopyWithPrivateKey(ec);
        }

        public void Revoke(X509Certificate2 cert)
        {
            var serial = new BigInteger(cert.SerialNumber, 16);
            lock (sync)
            {
                if (cert.Issuer != CaCertificate.Subject || !issued.ContainsKey(serial))
                    throw new ArgumentException("Certificate was not issued by this CA.", nameof(cert));
                // The revocation time is the moment Revoke is called. The reason given later in
                // OCSP and CRL answers is always Unspecified.
                issued[serial] = DateTime.UtcNow;
            }
        }

        private AsymmetricCipherKeyPair NewRsaKey()
        {
            var kpg = new RsaKeyPairGenerator();
            kpg.Init(new KeyGenerationParameters(random, 2048));
            return kpg.GenerateKeyPair();
        }

        private BigInteger NextSerial()
        {
            return BigInteger.ValueOf(Interlocked.Increment(ref lastSerial));
        }

        private X509V3CertificateGenerator NewGenerator(X509Name issuer, X509Name subject, AsymmetricKeyParameter publicKey, DateTime notBefore, DateTime notAfter)
        {
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(NextSerial());
            gen.SetIssuerDN(issuer);
            gen.SetSubjectDN(subject);
            gen.SetNotBefore(notBefore.ToUniversalTime());
            gen.SetNotAfter(notAfter.ToUniversalTime());
            gen.SetPublicKey(publicKey);
            gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(publicKey));
            if (caCert != null)
                gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(caCert));
            return gen;
        }

        private X509Certificate2 IssueSigner(string subject, AsymmetricKeyParameter publicKey, DateTime? notBefore, DateTime? notAfter)
        {
            // X509Name's default converter writes UTF8String values (IA5String for E, PrintableString for C).
            var gen = NewGenerator(caCert.SubjectDN, new X509Name(subject), publicKey,
                notBefore ?? DateTime.UtcNow.AddDays(-1), notAfter ?? DateTime.UtcNow.AddYears(1));
            gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            gen.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(
                AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, OcspUrl)));
            var crlName = new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, CrlUrl));
            gen.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[]
            {
                new DistributionPoint(new DistributionPointName(crlName), null, null)
            }));
            var cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private, random));
            lock (sync)
            {
                issued[cert.SerialNumber] = null;
            }
            return X509CertificateLoader.LoadCertificate(cert.GetEncoded());
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = context.Request;
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                string path = request.Url.AbsolutePath.TrimEnd('/');
                byte[] answer;
                if (path == "/tsa" && request.HttpMethod == "POST")
                {
                    answer = TimeStamp(body.ToArray());
                    response.ContentType = "application/timestamp-reply";
                }
                else if (path == "/ocsp" && request.HttpMethod == "POST")
                {
                    answer = Ocsp(body.ToArray());
                    response.ContentType = "application/ocsp-response";
                }
                else if (path == "/crl" && request.HttpMethod == "GET")
                {
                    answer = Crl();
                    response.ContentType = "application/pkix-crl";
                }
                else
                {
                    response.StatusCode = 404;
                    answer = new byte[0];
                }
                response.ContentLength64 = answer.Length;
                response.OutputStream.Write(answer, 0, answer.Length);
            }
            catch (Exception e) when (e is IOException || e is TspException || e is OcspException || e is ArgumentException)
            {
                // A request that does not parse is answered 400.
                response.StatusCode = 400;
            }
            finally
            {
                response.Close();
            }
        }

        private byte[] TimeStamp(byte[] body)
        {
            var request = new TimeStampRequest(body);
            // The policy OID passed here is fixed, and every token is signed with SHA-256 whatever
            // hash the request names. Only the four message-imprint hash algorithms listed below
            // are accepted.
            var tokens = new TimeStampTokenGenerator(tsaKey.Private, tsaCert, TspAlgorithms.Sha256, "1.2.3.4.1");
            tokens.SetTsa(new GeneralName(tsaCert.SubjectDN));
            if (request.CertReq)
            {
                tokens.SetCertificates(X509StoreFactory.Create("Certificate/Collection",
                    new X509CollectionStoreParameters(new[] { tsaCert })));
            }
            var accepted = new ArrayList { TspAlgorithms.Sha1, TspAlgorithms.Sha256, TspAlgorithms.Sha384, TspAlgorithms.Sha512 };
            var generator = new TimeStampResponseGenerator(tokens, accepted);
            return generator.Generate(request, NextSerial(), DateTime.UtcNow).GetEncoded();
        }

        private byte[] Ocsp(byte[] body)
        {
            var request = new OcspReq(body);
            // Responses are signed directly with the CA key, with the CA certificate as the only
            // certificate sent. No nextUpdate is set, and a signature on the request, if any, is
            // not checked.
            var generator = new BasicOcspRespGenerator(caKey.Public);
            foreach (Req one in request.GetRequestList())
            {
                var id = one.GetCertID();
                CertificateStatus status;
                lock (sync)
                {
                    // A serial this instance never issued, or a certificate from another issuer,
                    // is answered Unknown rather than Good.
                    if (!id.MatchesIssuer(caCert) || !issued.TryGetValue(id.SerialNumber, out var revoked))
                        status = new UnknownStatus();
                    else if (revoked.HasValue)
                        status = new RevokedStatus(revoked.Value, CrlReason.Unspecified);
                    else
                        status = CertificateStatus.Good;
                }
                generator.AddResponse(id, status);
            }
            var nonce = request.RequestExtensions?.GetExtension(OcspObjectIdentifiers.PkixOcspNonce);
            if (nonce != null)
            {
                generator.SetResponseExtensions(new X509Extensions((IDictionary)new Hashtable { [OcspObjectIdentifiers.PkixOcspNonce] = nonce }));
            }
            var basic = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private, random), new[] { caCert }, DateTime.UtcNow);
            return new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic).GetEncoded();
        }

        private byte[] Crl()
        {
            var now = DateTime.UtcNow;
            // A new CRL is built and signed on each GET. It lists every revoked serial, carries a
            // CRL number raised by one per request, and has a nextUpdate one day ahead.
            var generator = new X509V2CrlGenerator();
            generator.SetIssuerDN(caCert.SubjectDN);
            generator.SetThisUpdate(now);
            generator.SetNextUpdate(now.AddDays(1));
            lock (sync)
            {
                foreach (var entry in issued)
                {
                    if (entry.Value.HasValue)
                        generator.AddCrlEntry(entry.Key, entry.Value.Value, CrlReason.Unspecified);
                }
            }
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(caCert));
            generator.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.ValueOf(Interlocked.Increment(ref crlNumber))));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private, random)).GetEncoded();
        }
    }
}
