// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

namespace iText.Signatures
{
    /// <summary>An RFC 3161 time-stamp client over HTTP (optionally with basic authentication).</summary>
    public class TSAClientBouncyCastle : ITSAClient
    {
        private readonly string tsaUrl;
        private readonly string tsaUsername;
        private readonly string tsaPassword;
        private readonly string digestAlgorithm;
        private int tokenSizeEstimate;

        public TSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm)
        {
            tsaUrl = url;
            tsaUsername = username;
            tsaPassword = password;
            tokenSizeEstimate = tokSzEstimate;
            this.digestAlgorithm = digestAlgorithm;
        }

        public int GetTokenSizeEstimate()
        {
            return tokenSizeEstimate;
        }

        public IDigest GetMessageDigest()
        {
            return DigestAlgorithms.GetMessageDigest(digestAlgorithm);
        }

        /// <summary>Asks the authority for a token over the imprint (with its certificate and a nonce) and checks the answer.</summary>
        public byte[] GetTimeStampToken(byte[] imprint)
        {
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            BigInteger nonce = BigInteger.ValueOf(new SecureRandom().NextLong());
            TimeStampRequest request = generator.Generate(DigestAlgorithms.GetAllowedDigest(digestAlgorithm), imprint, nonce);
            using (HttpClient client = new HttpClient())
            using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, tsaUrl))
            {
                message.Content = new ByteArrayContent(request.GetEncoded());
                message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
                if (!string.IsNullOrEmpty(tsaUsername))
                {
                    string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(tsaUsername + ":" + tsaPassword));
                    message.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                }
                using (HttpResponseMessage answer = client.Send(message))
                {
                    if (!answer.IsSuccessStatusCode)
                    {
                        throw new TspException("The time-stamp authority answered HTTP " + (int)answer.StatusCode + ".");
                    }
                    TimeStampResponse response = new TimeStampResponse(answer.Content.ReadAsByteArrayAsync().Result);
                    response.Validate(request);
                    if (response.TimeStampToken == null)
                    {
                        throw new TspException("The time-stamp authority gave no token: " + response.GetStatusString());
                    }
                    byte[] token = response.TimeStampToken.GetEncoded();
                    tokenSizeEstimate = token.Length + 32;
                    return token;
                }
            }
        }
    }
}
