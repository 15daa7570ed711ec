/*
 * Produces and reads compact JWS tokens whose header carries the signing X.509 certificate in x5c,
 * with the JWS algorithm chosen from the certificate's key type, an optional PSS flag and a hash
 * name. Encode signs in one step with the certificate's private key. Decode verifies a token
 * against the first certificate in its own x5c header and fills the same properties. A split path
 * also exists: PreEncode writes a hash of the signing input where the signature goes, GetSignature
 * reads that third segment back, and EncodeDeffered rebuilds the token with caller-supplied
 * signature bytes. Every instance method reports through the properties rather than a return
 * value.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Jose;
using Newtonsoft.Json;
using Org.BouncyCastle.Security;

namespace TalriTro
{
    /// <summary>
    /// Holds one token's state; Certificate, Payload and the header-derived properties have private
    /// setters, so they change only through the constructors, Decode and EncodeDeffered.
    /// </summary>
    public class JWSSigner
    {
        /// <summary>
        /// Crear un nuevo objeto de JWS firmador
        /// </summary>
        public JWSSigner()
        {
            // Encode and PreEncode read Certificate and Payload, which stay null after this
            // constructor, so an instance built this way is only ready for Decode or
            // EncodeDeffered.
            Certificate = null;
            Payload = null;
            Signature = null;
            Authorization.ValidateLicense();
        }
        /// <summary>
        /// Sets the two inputs that Encode and PreEncode require; neither is checked for null here.
        /// </summary>
        public JWSSigner(X509Certificate2 cert, string content)
        {
            Certificate = cert;
            Payload = content;
            Authorization.ValidateLicense();
        }

        /// <summary>
        /// Certificado que firmó el documento
        /// </summary>
        public X509Certificate2 Certificate { get; private set; }

        /// <summary>
        /// En caso de utilizar un certificado RSA, esta propiedad determina si la función de padding debe ser RSAPSSPadding
        /// </summary>
        public bool RSAPSSPadding { get; set; }

        /// <summary>
        /// Determina si el payload debe ser incluido o no en la firma del JWS
        /// </summary>
        public bool DetachPayload { get; set; }

        public string Payload { get; private set; }

        /// <summary>
        /// Firma JWT del mensaje.
        /// </summary>
        public string Signature { get; private set; }
        /// <summary>
        /// Set by the encode methods from the hash name and key type, and by the decode paths from
        /// the token's alg header, e.g. "PS384".
        /// </summary>
        public string JWSAlg { get; private set; }
        public string JWSType { get; private set; }
        /// <summary>
        /// Always stored as given by the caller in the encode methods (for example "sha-256"), but
        /// normalized to "SHA256", "SHA384" or "SHA512" by the decode paths.
        /// </summary>
        public string HashAlgorithm { get; private set; }
        /// <summary>
        /// Filled only by Decode and EncodeDeffered with the token's full header; the encode
        /// methods leave it untouched.
        /// </summary>
        public IDictionary<string,object> Headers { get; private set; }

        /// <summary>
        /// Codificar firma JWS en formato compacto
        /// </summary>
        /// <param name="hashAlg">Algoritmo de hash utilizado</param>
        /// <param name="jwsType">Cabecera JWS</param>
        public void Encode(string hashAlg = "SHA256", string jwsType = "JWT")
        {
            // x5c uses standard Base64 of the DER certificate, not base64url, and holds a single
            // entry, so no chain is included.
            var x5c = new[]{Convert.ToBase64String(Certificate.RawData)};
            var jwsHeaders = new Dictionary<string, object>();
            jwsHeaders.Add("x5c", x5c);
            // A null or empty jwsType omits the typ header entirely and leaves JWSType at its
            // previous value.
            if (!string.IsNullOrEmpty(jwsType))
            {
                jwsHeaders.Add("typ", jwsType);
                JWSType = jwsType;
            }

            HashAlgorithm = hashAlg;
            AsymmetricAlgorithm key;
            JwsAlgorithm algorithm;
            // The first OID branch is the RSA path, as the GetRSAPrivateKey call shows; any other
            // key type falls through to the ECDSA check or the exception below.
            if (Certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
            {
                key = Certificate.GetRSAPrivateKey();

                // The match is case-insensitive and accepts both spellings, so "sha-384" with
                // RSAPSSPadding false yields RS384, and with it true yields PS384.
                switch (hashAlg.ToUpper())
                {
                    case "SHA256":
                    case "SHA-256":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS256";
                            algorithm = JwsAlgorithm.PS256;
                        }
                        else
                        {
                            JWSAlg = "RS256";
                            algorithm = JwsAlgorithm.RS256;
                        }
                        break;
                    case "SHA384":
                    case "SHA-384":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS384";
                            algorithm = JwsAlgorithm.PS384;
                        }
                        else
                        {
                            JWSAlg = "RS384";
                            algorithm = JwsAlgorithm.RS384;
                        }
                        break;
                    case "SHA512":
                    case "SHA-512":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS512";
                            algorithm = JwsAlgorithm.PS512;
                        }
                        else
                        {
                            JWSAlg = "RS512";
                            algorithm = JwsAlgorithm.RS512;
                        }
                        break;
                    default:
                        throw new Exception("Unsupported hash algorithm. Use SHA256, SHA384 or SHA512.");
                }
            }
            else if (Certificate.PublicKey.Oid.Value == "1.2.840.10045.2.1")
            {
                key = Certificate.GetECDsaPrivateKey();

                switch (hashAlg.ToUpper())
                {
                    case "SHA256":
                    case "SHA-256":
                        JWSAlg = "ES256";
                        algorithm = JwsAlgorithm.ES256;
                        break;
                    case "SHA384":
                    case "SHA-384":
                        JWSAlg = "ES384";
                        algorithm = JwsAlgorithm.ES384;
                        break;
                    case "SHA512":
                    case "SHA-512":
                        JWSAlg = "ES512";
                        algorithm = JwsAlgorithm.ES512;
                        break;
                    default:
                        throw new Exception("Unsupported hash algorithm. Use SHA256, SHA384 or SHA512.");
                }
            }
            else
            {
                throw new Exception("Unsupported certificate type, only RSA or ECDSA are supported.");
            }

            // EncodePayload true means the payload is base64url-encoded in the signing input; with
            // DetachPayload set, the middle segment of Signature is left empty and the verifier
            // must supply the payload.
            Signature = JWT.Encode(Payload, key, algorithm, jwsHeaders, null, new JwtOptions
            {
                DetachPayload = DetachPayload, EncodePayload = true
            });
        }

        /// <summary>
        /// Decodificar y validar una firma JWS en formato compacto
        /// </summary>
        /// <param name="jwsEncoded">JWS en formato compacto</param>
        /// <param name="payload">Payload separado en formato JSON para validar la firma.</param>
        public void Decode(string jwsEncoded, string payload = null)
        {
            // Headers are read before any verification, since the verifying key itself comes from
            // the x5c entry.
            IDictionary<string,object> headers = JWT.Headers(jwsEncoded);
            headers.TryGetValue("x5c", out object x5cB64);
            if (x5cB64 == null) throw new Exception("Certificate is not found in JWS");

            var jwsAlg = (string)headers["alg"];
            JWSAlg = jwsAlg;
            // PSS is inferred from the alg prefix, so "PS256" sets RSAPSSPadding true, while
            // "RS256" and "ES256" set it false.
            RSAPSSPadding = jwsAlg.IndexOf("PS") == 0;
            switch (jwsAlg)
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
                    throw new Exception("Unsupported JWS algorithm.");
            }

            headers.TryGetValue("typ", out object jwsType);
            JWSType = (string)jwsType;

            // Depending on the JSON mapper, x5c may arrive as a string or as a parsed array
            // object; a non-string is serialized back to JSON so both shapes end up as a string
            // array.
            var x5cArray = JsonConvert.DeserializeObject<string[]>(x5cB64 as string ?? JsonConvert.SerializeObject(x5cB64));
            // Only the first x5c entry is used to build the certificate and key.
            var cert = new X509Certificate2(Convert.FromBase64String(x5cArray[0]));
            AsymmetricAlgorithm key = null;
            if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
            {
                key = cert.GetRSAPublicKey();
            }
            else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1")
            {
                key = cert.GetECDsaPublicKey();
            }
            else 
            {
                throw new Exception("Unsupported certificate type, only RSA or ECDSA are supported.");
            }

            // Headers and Certificate are assigned before verification, so they hold the token's
            // values even when the decode below throws.
            Headers = headers;
            Certificate = cert;

            try
            {
                // A non-null payload is passed as the detached content to check against; the
                // returned string becomes Payload.
                Payload = JWT.Decode(jwsEncoded, key, null, payload);
                // Records whether the token was checked against a supplied payload, not whether
                // its middle segment was actually empty.
                DetachPayload = payload != null;
                
            }
            catch (Exception ex)
            {
                // Any failure from the library, including a bad signature, is rethrown as a plain
                // Exception with the original as InnerException.
                throw new Exception("Can not decode Jose object: " + ex.Message, ex);
            }
        }

        public void PreEncode(string hashAlg = "SHA256", string jwsType = "JWT")
        {
            var x5c = new[] { Convert.ToBase64String(Certificate.RawData) };
            var jwsHeaders = new Dictionary<string, object>();
            jwsHeaders.Add("x5c", x5c);
            if (!string.IsNullOrEmpty(jwsType))
            {
                jwsHeaders.Add("typ", jwsType);
                JWSType = jwsType;
            }

            JwsAlgorithm algorithm;
            // Mirrors Encode's algorithm choice but never loads a private key, so it works with a
            // certificate that has only a public key.
            if (Certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
            {
                switch (hashAlg.ToUpper())
                {
                    case "SHA256":
                    case "SHA-256":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS256";
                            algorithm = JwsAlgorithm.PS256;
                        }
                        else
                        {
                            JWSAlg = "RS256";
                            algorithm = JwsAlgorithm.RS256;
                        }
                        break;
                    case "SHA384":
                    case "SHA-384":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS384";
                            algorithm = JwsAlgorithm.PS384;
                        }
                        else
                        {
                            JWSAlg = "RS384";
                            algorithm = JwsAlgorithm.RS384;
                        }
                        break;
                    case "SHA512":
                    case "SHA-512":
                        if (RSAPSSPadding)
                        {
                            JWSAlg = "PS512";
                            algorithm = JwsAlgorithm.PS512;
                        }
                        else
                        {
                            JWSAlg = "RS512";
                            algorithm = JwsAlgorithm.RS512;
                        }
                        break;
                    default:
                        throw new Exception("Unsupported hash algorithm. Use SHA256, SHA384 or SHA512.");
                }
            }
            else if (Certificate.PublicKey.Oid.Value == "1.2.840.10045.2.1")
            {
                switch (hashAlg.ToUpper())
                {
                    case "SHA256":
                    case "SHA-256":
                        JWSAlg = "ES256";
                        algorithm = JwsAlgorithm.ES256;
                        break;
                    case "SHA384":
                    case "SHA-384":
                        JWSAlg = "ES384";
                        algorithm = JwsAlgorithm.ES384;
                        break;
                    case "SHA512":
                    case "SHA-512":
                        JWSAlg = "ES512";
                        algorithm = JwsAlgorithm.ES512;
                        break;
                    default:
                        throw new Exception("Unsupported hash algorithm. Use SHA256, SHA384 or SHA512.");
                }
            }
            else
            {
                throw new Exception("Unsupported certificate type, only RSA or ECDSA are supported.");
            }

            // Checked only after the algorithm selection, so an unsupported key type or hash name
            // is reported before a missing payload.
            if (Payload == null)
            {
                throw new ArgumentNullException("Payload");
            }
            var settings = JWT.DefaultSettings;
            var protectedHeader = new Dictionary<string, object>
            {
                {"alg", settings.JwsHeaderValue(algorithm)}
            };

            // alg is inserted first and x5c and typ are appended after it; this order fixes the
            // header bytes that are hashed and then reused verbatim.
            Dictionaries.Append(protectedHeader, jwsHeaders);

            var jwsHeader = Encoding.UTF8.GetBytes(settings.JsonMapper.Serialize(protectedHeader));
            var payloadBytes = Encoding.UTF8.GetBytes(Payload);


            // With encodePayload true this is the ASCII text
            // "base64url(header).base64url(payload)", the standard JWS signing input.
            var signingInput = ConstructSigningInput(jwsHeader, payloadBytes, true);

            // The hash name goes straight to BouncyCastle's digest lookup, so it must be a name
            // that lookup accepts, not only one the switch above accepted.
            var digest = DigestUtilities.CalculateDigest(hashAlg, signingInput);

            // The third segment holds this digest rather than a signature, so Signature is a
            // three-part string that GetSignature can pull the hash from.
            Signature = Compact.Serialize(jwsHeader, payloadBytes, digest);
        }

        public static byte[] GetSignature(string token)
        {
            // The iterator yields the segments in order, base64url-decoded, so the first two reads
            // only advance past the header and payload.
            var parts = Compact.Iterate(token);
            if (parts.Count != 3)
                throw new Exception("Specified token is not a valid (3 parter) JOSE JWS");
            var headerBytes = parts.Next();
            var payloadBytes = parts.Next();
            // For a token from PreEncode this returns the raw digest bytes, e.g. 32 bytes for
            // SHA256.
            return parts.Next();
        }

        public void EncodeDeffered(string token, byte[] signature)
        {
            var parts = Compact.Iterate(token);
            if (parts.Count != 3)
                throw new Exception("Specified token is not a valid (3 parter) JOSE JWS");

            // The decoded header and payload bytes are kept so the rebuilt token's first two
            // segments match the given token exactly.
            var headerBytes = parts.Next();
            var payloadBytes = parts.Next();

            IDictionary<string, object> headers = JWT.Headers(token);
            headers.TryGetValue("x5c", out object x5cB64);
            if (x5cB64 == null) throw new Exception("Certificate is not found in JWS");

            var jwsAlg = (string)headers["alg"];
            JWSAlg = jwsAlg;
            RSAPSSPadding = jwsAlg.IndexOf("PS") == 0;
            switch (jwsAlg)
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
                    throw new Exception("Unsupported JWS algorithm.");
            }

            headers.TryGetValue("typ", out object jwsType);
            JWSType = (string)jwsType;
            Headers = headers;
            // Same x5c handling as Decode: either a string or an array object is normalized to a
            // string array, and its first entry becomes Certificate.
            var x5cArray = JsonConvert.DeserializeObject<string[]>(x5cB64 as string ?? JsonConvert.SerializeObject(x5cB64));
            Certificate = new X509Certificate2(Convert.FromBase64String(x5cArray[0]));
            // Payload is read from the middle segment, so a token with a detached, empty payload
            // yields an empty string here.
            Payload = Encoding.UTF8.GetString(payloadBytes);

            // The caller's bytes replace the third segment as given; the header and payload are
            // re-encoded unchanged.
            Signature = Compact.Serialize(headerBytes, payloadBytes, signature);
        }
        
        /// <summary>
        /// Builds the JWS signing input from raw header and payload bytes; PreEncode always passes
        /// encodePayload true.
        /// </summary>
        private static byte[] ConstructSigningInput(byte[] header, byte[] payload, bool encodePayload = false)
        {
            if (!encodePayload)
            {
                // Without payload encoding, the raw payload bytes follow the encoded header and a
                // dot.
                return Arrays.Concat(Encoding.UTF8.GetBytes(Compact.Serialize(header)), Encoding.UTF8.GetBytes("."), payload);
            }
            // Compact.Serialize base64url-encodes both parts and joins them with a dot, giving the
            // two-part signing input.
            return Encoding.UTF8.GetBytes(Compact.Serialize(header, payload));
        }
    }
}
