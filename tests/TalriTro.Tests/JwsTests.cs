/*
 * Round-trips a JSON payload with Vietnamese text through JWSSigner. A signer built by
 * Licensed.Create from a certificate and the content encodes a compact token, and a reader built
 * without arguments decodes it and exposes the payload, alg, type, hash name and certificate. The
 * two-step path is covered too: PreEncode leaves an intermediate value in Signature,
 * JWSSigner.GetSignature pulls from it the hash to sign outside, and EncodeDeffered on a fresh
 * instance joins that value with the external signature. The failure cases check exact exception
 * messages for a changed payload, a wrong detached payload, an unsupported hash and a DSA key.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace TalriTro.Tests
{
    public class JwsTests
    {
        /// <summary>
        /// The non-ASCII text makes every round trip also check that the payload text survives
        /// encoding and decoding unchanged.
        /// </summary>
        private const string Content = "{\"văn bản\":\"hợp đồng số 1\"}";

        /// <summary>
        /// "EC" gives a fresh self-signed P-256 certificate valid from a day ago to a day ahead.
        /// Any other kind gives the RSA 2048 certificate from LicenceTests.
        /// </summary>
        private static X509Certificate2 Cert(string kind)
        {
            if (kind == "EC")
            {
                using (ECDsa ec = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                {
                    return new CertificateRequest("CN=EC", ec, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                }
            }
            return LicenceTests.SelfSigned("CN=RSA");
        }

        /// <summary>
        /// The options must be set before Encode, which takes the hash name and the type header
        /// value. The finished token is then read from Signature.
        /// </summary>
        private static JWSSigner Encoded(X509Certificate2 cert, string hash, bool pss, bool detach)
        {
            var signer = Licensed.Create<JWSSigner>(cert, Content);
            signer.RSAPSSPadding = pss;
            signer.DetachPayload = detach;
            signer.Encode(hash, "JWS");
            return signer;
        }

        /// <summary>
        /// Each row pairs a key kind, a hash name (with or without a dash) and the PSS flag with
        /// the alg expected: RSA with PKCS#1 v1.5 gives RS, RSA with PSS gives PS and EC gives ES,
        /// each followed by the hash size.
        /// </summary>
        [Theory]
        [InlineData("RSA", "SHA256", false, "RS256")]
        [InlineData("RSA", "SHA-384", true, "PS384")]
        [InlineData("EC", "SHA256", false, "ES256")]
        public void EncodeThenDecode(string kind, string hash, bool pss, string alg)
        {
            var cert = Cert(kind);
            string token = Encoded(cert, hash, pss, false).Signature;

            var reader = Licensed.Create<JWSSigner>();
            reader.Decode(token);
            Assert.Equal(Content, reader.Payload);
            Assert.Equal(alg, reader.JWSAlg);
            Assert.Equal("JWS", reader.JWSType);
            // The hash name the reader reports follows from alg, e.g. PS384 gives SHA384, so the
            // dashed input "SHA-384" comes back without its dash.
            Assert.Equal("SHA" + alg.Substring(2), reader.HashAlgorithm);
            Assert.Equal(pss, reader.RSAPSSPadding);
            Assert.Equal(cert.Thumbprint, reader.Certificate.Thumbprint);
            Assert.True(reader.Headers.ContainsKey("x5c"));
            // The protected header is the first dot-separated part, base64url-decoded. Its x5c
            // must be a one-element array holding the certificate's DER in standard base64.
            Assert.Equal(new JArray(Convert.ToBase64String(cert.RawData)), JObject.Parse(System.Text.Encoding.UTF8.GetString(Jose.Base64Url.Decode(token.Split('.')[0])))["x5c"]);
        }

        [Fact]
        public void TokensWithoutTypeDecode()
        {
            var cert = Cert("RSA");
            var signer = Licensed.Create<JWSSigner>(cert, Content);
            // An empty type string must leave JWSType null after decoding.
            signer.Encode("SHA256", "");
            var reader = Licensed.Create<JWSSigner>();
            reader.Decode(signer.Signature);
            Assert.Equal(Content, reader.Payload);
            Assert.Null(reader.JWSType);

            // PreEncode on the same signer replaces Signature with the intermediate value.
            // RSAPSSPadding was never set here, so the external signature uses PKCS#1 v1.5.
            signer.PreEncode("SHA256", "");
            byte[] signature = cert.GetRSAPrivateKey().SignHash(JWSSigner.GetSignature(signer.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var final = Licensed.Create<JWSSigner>();
            final.EncodeDeffered(signer.Signature, signature);
            // The same reader instance is reused, so Decode must overwrite what the earlier call
            // left in it.
            reader.Decode(final.Signature);
            Assert.Equal(Content, reader.Payload);
        }

        [Fact]
        public void DetachedTokenDecodesOnlyWithItsPayload()
        {
            string token = Encoded(Cert("RSA"), "SHA256", false, true).Signature;
            // With DetachPayload the middle part of the compact token is empty, so Decode needs
            // the payload passed separately.
            Assert.Equal("", token.Split('.')[1]);

            var reader = Licensed.Create<JWSSigner>();
            reader.Decode(token, Content);
            Assert.True(reader.DetachPayload);
            // A single added space changes the signed bytes. Assert.Throws matches the exact type,
            // so the failure must be a plain System.Exception and not a subclass.
            Assert.Throws<Exception>(() => reader.Decode(token, Content + " "));
        }

        [Fact]
        public void ChangedTokenIsRejected()
        {
            string[] parts = Encoded(Cert("EC"), "SHA256", false, false).Signature.Split('.');
            // Keeps the original header and signature but swaps in a payload one character longer,
            // so only the signature check can catch the change.
            string changed = parts[0] + "." + Jose.Base64Url.Encode(System.Text.Encoding.UTF8.GetBytes(Content + "x")) + "." + parts[2];
            var reader = Licensed.Create<JWSSigner>();
            var e = Assert.Throws<Exception>(() => reader.Decode(changed));
            // The prefix is matched exactly as JWSSigner writes it.
            Assert.StartsWith("Dignature invalid", e.Message);
        }

        [Theory]
        [InlineData("RSA", false)]
        [InlineData("RSA", true)]
        [InlineData("EC", false)]
        public void SignInTwoSteps(string kind, bool pss)
        {
            var cert = Cert(kind);
            var signer = Licensed.Create<JWSSigner>(cert, Content);
            signer.RSAPSSPadding = pss;
            signer.PreEncode("SHA256", "JWT");
            // For SHA256 the value to sign is the 32-byte digest, so the keys below use SignHash
            // and not SignData.
            byte[] hash = JWSSigner.GetSignature(signer.Signature);
            Assert.Equal(32, hash.Length);

            // For EC, .NET's SignHash returns the r||s (IEEE P1363) form, which is also the form
            // JWS ES256 uses.
            byte[] signature = kind == "EC"
                ? cert.GetECDsaPrivateKey().SignHash(hash)
                : cert.GetRSAPrivateKey().SignHash(hash, HashAlgorithmName.SHA256, pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
            // The finishing instance is given no certificate, so the x5c check below shows that
            // the certificate travels inside the intermediate Signature string.
            var final = Licensed.Create<JWSSigner>();
            final.EncodeDeffered(signer.Signature, signature);
            Assert.Equal(Convert.ToBase64String(cert.RawData), (string)JObject.Parse(System.Text.Encoding.UTF8.GetString(Jose.Base64Url.Decode(final.Signature.Split('.')[0])))["x5c"][0]);

            var reader = Licensed.Create<JWSSigner>();
            reader.Decode(final.Signature);
            Assert.Equal(Content, reader.Payload);
            Assert.Equal(signer.JWSAlg, reader.JWSAlg);
        }

        [Fact]
        public void UnsupportedHashAndKeyAreRefused()
        {
            // MD5 is refused when encoding.
            var e = Assert.Throws<Exception>(() => Encoded(Cert("RSA"), "MD5", false, false));
            Assert.StartsWith("Sig algoritm not supported", e.Message);

            var issuer = Cert("RSA");
            using (DSA dsa = DSA.Create(2048))
            {
                // This CertificateRequest constructor takes only a public key, so the certificate
                // must be signed by the RSA issuer through an explicit generator. The result has
                // no private key.
                var request = new CertificateRequest(new X500DistinguishedName("CN=DSA"), new PublicKey(dsa), HashAlgorithmName.SHA256);
                var dsaCert = request.Create(issuer.SubjectName, X509SignatureGenerator.CreateForRSA(issuer.GetRSAPrivateKey(), RSASignaturePadding.Pkcs1),
                    DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), new byte[] { 1 });
                e = Assert.Throws<Exception>(() => Encoded(dsaCert, "SHA256", false, false));
                // Encoding must fail on the DSA key type with exactly this message.
                Assert.Equal("Public key algorithm not supported", e.Message);
            }
        }
    }
}
