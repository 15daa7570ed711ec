/*
 * Builds and verifies JWS compact tokens signed with the key of an X.509 certificate, always
 * embedding that certificate in the x5c header. Encode signs in one step with the certificate's
 * private key. PreEncode, GetSignature and EncodeDeffered split signing into stages: PreEncode
 * puts the digest of the signing input where the signature belongs, GetSignature reads that third
 * segment back, and EncodeDeffered swaps in signature bytes supplied by the caller. Decode takes
 * the certificate from x5c, derives the algorithm, hash and type from the header, and verifies the
 * token. The public properties hold the results of the most recent call, and RSAPSSPadding and
 * DetachPayload must be set before encoding.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Jose;
using Newtonsoft.Json;

namespace TalriTro
{
    /// <summary>
    /// Class for create a JSON Web Signature format
    /// </summary>
    public class JWSSigner
    {
        /// <summary>
        /// A x509 public key certificate to dignature 
        /// </summary>
        public X509Certificate2 Certificate { get; private set; }
        /// <summary>
        /// Bool parameter with RSAPSS padding modifier (only RSASSPSS algorithm)
        /// </summary>
        public bool RSAPSSPadding { get; set; }
        /// <summary>
        /// Bool parameter with indicate the dignature is attachated
        /// </summary>
        public bool DetachPayload { get; set; }
        /// <summary>
        /// Signature document
        /// </summary>
        public string Payload { get; private set; }
        /// <summary>
        /// Signature Value
        /// </summary>
        public string Signature { get; private set; }
        /// <summary>
        /// Signature algoritme used
        /// jwt headers parameter(alg)
        /// </summary>
        public string JWSAlg { get; private set; }
        /// <summary>
        /// Type of JWS 
        /// Type of token
        /// </summary>
        public string JWSType { get; private set; }   
        /// <summary>
        /// Digest Algorithm used
        /// </summary>
        public string HashAlgorithm { get; private set; }
        /// <summary>
        /// Headers JWS
        /// </summary>
        public IDictionary<string, object> Headers { get; private set; }
        /// <summary>
        /// Default Constructor
        /// </summary>
        public JWSSigner()
        {
            // Certificate and Payload have private setters, so an instance built here gets them
            // only from Decode or EncodeDeffered; calling Encode first would dereference a null
            // Certificate.
            Certificate = null;
            Payload = null;
            Signature = null;
            Authorization.ValidateLicense();
        }
        /// <summary>
        /// Constructo with values to signature
        /// </summary>
        /// <param name="cert">Public key certificate</param>
        /// <param name="content">Content to dignature</param>
        public JWSSigner(X509Certificate2 cert, string content)
        {
            // Encode needs a certificate that carries a private key, while PreEncode reads only
            // RawData and the public key OID.
            Certificate = cert;
            Payload = content;
            Authorization.ValidateLicense();
        }
        /// <summary>
        /// Create a JWS Compact Serialization JSON document
        /// </summary>
        /// <param name="hashAlg">String parameter to select Digest Algorithm (SHA256, SHA384, SHA512)</param>
        /// <param name="jwsType">String parameter to select JWS Type (JWT, JWS)</param>
        public void Encode(string hashAlg = "SHA256", string jwsType = "JWT")
        {
            //https://www.rfc-editor.org/rfc/rfc7515#section-4.1.6
            //https://tools.ietf.org/id/draft-ietf-jose-x509-sha256-thumbprint-00.html#rfc.section.3.3
            string[] b64cert = { System.Convert.ToBase64String(Certificate.RawData) };
            // x5c holds a one-element array with only this certificate, in standard base64 of its
            // DER bytes as RFC 7515 requires, not base64url.
            IDictionary<string, object> extraHeaders = new Dictionary<string, object>
            {
                //X509 Certificate Chain header parameter (RFC7515 - 4.1.6)
                { "x5c", b64cert }
            };
            // With a null or empty jwsType no typ header is written and JWSType keeps whatever an
            // earlier call left in it.
            if (!string.IsNullOrEmpty(jwsType))
            {
                extraHeaders.Add(new KeyValuePair<string, object>("typ", jwsType));
                JWSType = jwsType;
            }
            // Stored exactly as passed, before validation, so it keeps the caller's spelling such
            // as "sha-256" and stays set even if the switch below throws.
            HashAlgorithm = hashAlg;
            AsymmetricAlgorithm privateKey;
            JwsAlgorithm SigAlg;

            // The key type comes from the public key algorithm OID; this branch is the one that
            // reads an RSA private key and the next reads an ECDsa one, and any other key type
            // throws.
            if (Certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
            {
                //RSA Algorithm
                privateKey = Certificate.GetRSAPrivateKey();
                // ToUpper makes the match case-insensitive and accepts both spellings; for example
                // "sha-384" with RSAPSSPadding true gives PS384, and with it false gives RS384. A
                // null hashAlg throws NullReferenceException here.
                switch (hashAlg.ToUpper())
                {
                    case "SHA256":
                    case "SHA-256":
                        // RSAPSSPadding picks PSS (PS*) over PKCS#1 v1.5 (RS*) and must be set
                        // before calling Encode.
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS256";
                            SigAlg = JwsAlgorithm.PS256;
                        }
                        else
                        {
                            JWSAlg = "RS256";
                            SigAlg = JwsAlgorithm.RS256;
                        }
                        break;
                    case "SHA384":
                    case "SHA-384":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS384";
                            SigAlg = JwsAlgorithm.PS384;
                        }
                        else
                        {
                            JWSAlg = "RS384";
                            SigAlg = JwsAlgorithm.RS384;
                        }
                        break;
                    case "SHA512":
                    case "SHA-512":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS512";
                            SigAlg = JwsAlgorithm.PS512;
                        }
                        else
                        {
                            JWSAlg = "RS512";
                            SigAlg = JwsAlgorithm.RS512;
                        }
                        break;
                    default:
                        throw new Exception("Sig algoritm not supported or not match with public key");
                }
            }
            else if (Certificate.PublicKey.Oid.Value == "1.2.840.10045.2.1")
            {
                //ECDSA Algorithm
                privateKey = Certificate.GetECDsaPrivateKey();

                // For EC keys RSAPSSPadding is ignored and only the hash name chooses ES256, ES384
                // or ES512.
                switch (hashAlg.ToUpper())
                {
                    case "SHA256":
                    case "SHA-256":
                        JWSAlg = "ES256";
                        SigAlg = JwsAlgorithm.ES256;
                        break;
                    case "SHA384":
                    case "SHA-384":
                        JWSAlg = "ES384";
                        SigAlg = JwsAlgorithm.ES384;
                        break;
                    case "SHA512":
                    case "SHA-512":
                        JWSAlg = "ES512";
                        SigAlg = JwsAlgorithm.ES512;
                        break;
                    default:
                        throw new Exception("Sig algoritm not supported or not match with public key");
                }
            }
            else
            {
                throw new Exception("Public key algorithm not supported");
            }

            // Signature receives the whole compact token, not raw signature bytes. With
            // DetachPayload true the middle segment is left empty, so a verifier must be given the
            // payload separately, as Decode's payload argument does.
            Signature = JWT.Encode(Payload, privateKey, SigAlg, extraHeaders, settings: null,
                options: new JwtOptions()
                {
                    DetachPayload = DetachPayload,
                    EncodePayload = true,
                });
        }
        /// <summary>
        /// Decode a JWS Compact Serialization format and validate
        /// </summary>
        /// <param name="jwsEncoded">String with JWS Compact Serialization</param>
        /// <param name="payload">String with the document to validate dignature</param>
        public void Decode(string jwsEncoded, string payload = null)
        {
            // JWT.Headers only parses the first segment; nothing is verified until JWT.Decode
            // below.
            IDictionary<string, object> headers = JWT.Headers(jwsEncoded);

            // Tokens without x5c are rejected up front because the verification key comes only
            // from that header.
            if (!headers.TryGetValue("x5c", out object x5c) || x5c == null)
            {
                throw new Exception("Error on signature JWS - x5c header not found");
            }

            // A missing alg throws KeyNotFoundException. The PS prefix test restores
            // RSAPSSPadding: "PS512" sets it true, while "RS512" or "ES512" set it false.
            string alg = (string)headers["alg"];
            JWSAlg = alg;
            RSAPSSPadding = alg.IndexOf("PS") == 0;
            // Maps the algorithm back to the hash name Encode accepts, for example "ES384" gives
            // "SHA384"; any other alg throws before any key is loaded.
            switch (alg)
            {
                case "PS256":
                case "RS256":
                case "ES256":
                    HashAlgorithm = "SHA256";
                    break;
                case "PS384":
                case "RS384":
                case "ES384":
                    HashAlgorithm = "SHA384";
                    break;
                case "PS512":
                case "RS512":
                case "ES512":
                    HashAlgorithm = "SHA512";
                    break;
                default:
                    throw new Exception("Algorithm not supported");
            }

            // typ is optional, so JWSType becomes null when the header has none.
            headers.TryGetValue("typ", out object typ);
            JWSType = (string)typ;

            // x5c may arrive as a JSON string or as an already parsed array object; serializing
            // the object back to JSON lets a single string[] deserialization handle both. Only the
            // first entry is used as the verification certificate.
            X509Certificate2 cert = new X509Certificate2(System.Convert.FromBase64String(JsonConvert.DeserializeObject<string[]>(x5c as string ?? JsonConvert.SerializeObject(x5c))[0]));
            AsymmetricAlgorithm publicKey = null;

            if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
            {
                publicKey = cert.GetRSAPublicKey();
            }
            else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1")
            {
                publicKey = cert.GetECDsaPublicKey();
            }
            else
            {
                throw new Exception("Public key algorithm not supported");
            }
            // Headers and Certificate are set before verification, so they hold the token's values
            // even when the signature check below throws.
            Headers = headers;
            Certificate = cert;

            try
            {
                // JWT.Decode verifies against the x5c public key and returns the payload. A
                // non-null payload argument supplies the detached content, and DetachPayload then
                // records whether the caller passed one.
                Payload = JWT.Decode(jwsEncoded, publicKey, null, payload);
                if (payload != null)
                {
                    DetachPayload = true;
                }
                else
                {
                    DetachPayload = false;
                }
            }
            catch (Exception e)
            {
                // Any library failure, a bad signature included, is rethrown as one Exception type
                // with the original kept as the inner exception.
                throw new Exception("Dignature invalid -->" + e.Message, e);
            }

        }

        /// <summary>
        /// Create a JWS Compact Serialization with the digest of the signing input in place of the signature
        /// </summary>
        /// <param name="hashAlg">String parameter to select Digest Algorithm (SHA256, SHA384, SHA512)</param>
        /// <param name="jwsType">String parameter to select JWS Type (JWT, JWS)</param>
        public void PreEncode(string hashAlg = "SHA256", string jwsType = "JWT")
        {

            // Header and algorithm selection repeat Encode's rules, but no private key is read, so
            // a certificate holding only a public key is enough here.
            string[] b64cert = { System.Convert.ToBase64String(Certificate.RawData) };
            IDictionary<string, object> extraHeaders = new Dictionary<string, object>
            {
                //X509 Certificate Chain header parameter (RFC7515 - 4.1.6)
                { "x5c", b64cert }
            };
            if (!string.IsNullOrEmpty(jwsType))
            {
                extraHeaders.Add(new KeyValuePair<string, object>("typ", jwsType));
                JWSType = jwsType;
            }
            JwsAlgorithm SigAlg;

            if (Certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
            {
                //RSA Algorithm

                switch (hashAlg.ToUpper())
                {
                    case "SHA256":
                    case "SHA-256":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS256";
                            SigAlg = JwsAlgorithm.PS256;
                        }
                        else
                        {
                            JWSAlg = "RS256";
                            SigAlg = JwsAlgorithm.RS256;
                        }
                        break;
                    case "SHA384":
                    case "SHA-384":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS384";
                            SigAlg = JwsAlgorithm.PS384;
                        }
                        else
                        {
                            JWSAlg = "RS384";
                            SigAlg = JwsAlgorithm.RS384;
                        }
                        break;
                    case "SHA512":
                    case "SHA-512":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS512";
                            SigAlg = JwsAlgorithm.PS512;
                        }
                        else
                        {
                            JWSAlg = "RS512";
                            SigAlg = JwsAlgorithm.RS512;
                        }
                        break;
                    default:
                        throw new Exception("Sig algoritm not supported or not match with public key");
                }
            }
            else if (Certificate.PublicKey.Oid.Value == "1.2.840.10045.2.1")
            {
                //ECDSA Algorithm


                switch (hashAlg.ToUpper())
                {
                    case "SHA256":
                    case "SHA-256":
                        JWSAlg = "ES256";
                        SigAlg = JwsAlgorithm.ES256;
                        break;
                    case "SHA384":
                    case "SHA-384":
                        JWSAlg = "ES384";
                        SigAlg = JwsAlgorithm.ES384;
                        break;
                    case "SHA512":
                    case "SHA-512":
                        JWSAlg = "ES512";
                        SigAlg = JwsAlgorithm.ES512;
                        break;
                    default:
                        throw new Exception("Sig algoritm not supported or not match with public key");
                }
            }
            else
            {
                throw new Exception("Public key algorithm not supported");
            }
            // Checked after algorithm selection, so an unsupported key or hash is reported before
            // a missing payload.
            if (Payload == null)
            {
                throw new ArgumentNullException("Payload");
            }
            // Serializing with the library's own JSON mapper keeps the header bytes in the same
            // form JWT.Encode would produce.
            JwtSettings jwtSettings = JWT.DefaultSettings;

            // alg goes in first and x5c and typ are appended after it; these exact bytes are both
            // digested and written into the token, so they must not be rebuilt between those two
            // steps.
            Dictionary<string, object> header = new Dictionary<string, object>() { { "alg", JWSAlg } };
            Dictionaries.Append(header, extraHeaders);

            byte[] header_bytes = System.Text.Encoding.UTF8.GetBytes(jwtSettings.JsonMapper.Serialize(header));
            byte[] payload_bytes = Encoding.UTF8.GetBytes(Payload);
            // Passing true makes the signing input base64url(header) "." base64url(payload).
            // DetachPayload is not consulted, so the payload is always embedded.
            byte[] toBeSigned = ConstructSigningInput(header_bytes, payload_bytes, true);
            // BouncyCastle looks up the digest by name, so hashAlg is used as the caller gave it.
            // HashAlgorithm is not updated here, unlike in Encode.
            var digest = Org.BouncyCastle.Security.DigestUtilities.CalculateDigest(hashAlg, toBeSigned);
            // The third segment carries the digest instead of a signature; for SHA256 that is 32
            // bytes, which becomes 43 base64url characters.
            Signature = Compact.Serialize(header_bytes, payload_bytes, digest);
        }
        /// <summary>
        /// Get Signature value
        /// </summary>
        /// <param name="token">Jose Token</param>
        /// <returns>Byte array with signature value</returns>
        public static byte[] GetSignature(string token)
        {
            // A compact JWS must split into exactly three dot-separated parts; anything else
            // throws before any decoding.
            Compact.Iterator iter = Compact.Iterate(token);

            if (iter.Count != 3)
            {
                throw new Exception("Signature is invalid");
            }
            // Header and payload are read only to move the iterator to the third segment.
            // Next(true) base64url-decodes, so for a PreEncode token this returns the raw digest.
            byte[] header = iter.Next(true);
            byte[] payload = iter.Next(true);
            return iter.Next(true);
        }
        /// <summary>
        /// Replace the signature value in a Jose token
        /// </summary>
        /// <param name="token">Original token to change signature</param>
        /// <param name="signature">signature</param>
        public void EncodeDeffered(string token, byte[] signature)
        {
            // Reusing the token's header and payload bytes unchanged keeps the signing input
            // identical to the one PreEncode digested.
            Compact.Iterator iter = Compact.Iterate(token);

            if (iter.Count != 3)
            {
                throw new Exception("Signature is invalid");
            }
            byte[] header = iter.Next(true);
            byte[] payload = iter.Next(true);
            // Parses header properties the same way Decode does, but never checks the signature.
            IDictionary<string, object> headers = JWT.Headers(token);

            if (!headers.TryGetValue("x5c", out object x5c) || x5c == null)
            {
                throw new Exception("Error on signature JWS - x5c header not found");
            }

            string alg = (string)headers["alg"];
            JWSAlg = alg;
            RSAPSSPadding = alg.IndexOf("PS") == 0;
            switch (alg)
            {
                case "PS256":
                case "RS256":
                case "ES256":
                    HashAlgorithm = "SHA256";
                    break;
                case "PS384":
                case "RS384":
                case "ES384":
                    HashAlgorithm = "SHA384";
                    break;
                case "PS512":
                case "RS512":
                case "ES512":
                    HashAlgorithm = "SHA512";
                    break;
                default:
                    throw new Exception("Algorithm not supported");
            }
            headers.TryGetValue("typ", out object typ);
            JWSType = (string)typ;
            Headers = headers;

            // Same x5c normalization as in Decode; the first entry becomes Certificate.
            string[] certs = JsonConvert.DeserializeObject<string[]>(x5c as string ?? JsonConvert.SerializeObject(x5c));
            Certificate = new X509Certificate2(System.Convert.FromBase64String(certs[0]));
            // The payload segment is assumed to be UTF-8 text.
            Payload = Encoding.UTF8.GetString(payload);
            // The bytes are placed as given. For ES algorithms JWS expects the fixed-length R||S
            // concatenation of RFC 7518, and for RS and PS algorithms the plain RSA signature.
            Signature = Compact.Serialize(header, payload, signature);
        }
        /// <summary>
        /// Create the signing input from header and payload
        /// </summary>
        /// <param name="header">Header to concatenate</param>
        /// <param name="payload">Payload to concatenate</param>
        /// <param name="encodePayload">True to serialize header and payload together, false to append the raw payload to the serialized header</param>
        /// <returns></returns>
        static private byte[] ConstructSigningInput(byte[] header, byte[] payload, bool encodePayload)
        {
            // The false branch builds the unencoded-payload input: base64url(header), then ".",
            // then the raw payload bytes. PreEncode passes true.
            if (!encodePayload)
            {
                byte[][] dataBytes =
                {
                    Encoding.UTF8.GetBytes(Compact.Serialize(header)),
                    Encoding.UTF8.GetBytes("."),
                    payload
                };

                return Arrays.Concat(dataBytes);

            }

            // With two parts, Compact.Serialize base64url-encodes each one and joins them with a
            // dot, which is the standard JWS signing input.
            return Encoding.UTF8.GetBytes(Compact.Serialize(header, payload));
        }
    }
}
