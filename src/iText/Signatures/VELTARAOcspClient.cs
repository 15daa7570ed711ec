using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using System;
using System.Collections;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using iText.Kernel.Pdf;
using iText.IO.Util;
using iText.IO.Source;
using iText.Kernel.Exceptions;
using iText.Signatures.Exceptions;

namespace iText.Signatures
{
    public class VELTARAOcspClient : OcspClientBouncyCastle
    {
        public VELTARAOcspClient() : base(null)
        {
        }
        private static OcspReq GenerateOCSPRequest(X509Certificate rootCert, BigInteger serialNumber)
        {
            // The ID pairs the issuer's SHA-1 hashed name and key with the checked certificate's
            // serial, so rootCert must be the issuer of checkCert.
            CertificateID id = new CertificateID(CertificateID.HashSha1, rootCert, serialNumber);

            OcspReqGenerator ocspReqGen = new OcspReqGenerator();
            ocspReqGen.AddRequest(id);

            // Nonce
            IDictionary extensions = new Hashtable();

            // The nonce extension value must be the DER encoding of an OCTET STRING. So the fresh
            // random document ID is wrapped once as the nonce and again as the extension value.
            DerOctetString nonce = new DerOctetString(new DerOctetString(PdfEncryption.GenerateNewDocumentId()).GetEncoded());
            // Marked non-critical so a responder that ignores nonces still answers.
            extensions[OcspObjectIdentifiers.PkixOcspNonce] = new X509Extension(false, nonce);
            ocspReqGen.SetRequestExtensions(new X509Extensions(extensions));

            return ocspReqGen.Generate();
        }
        private static Stream SendHttpRequest(byte[] data, Uri url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentLength = data.Length;
            request.ContentType = "application/ocsp-request";
            request.Accept = "application/ocsp-response";
            request.Method = "POST";
            Stream reqStream = request.GetRequestStream();
            reqStream.Write(data, 0, data.Length);
            reqStream.Dispose();

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new PdfException(SignExceptionMessageConstant.INVALID_RESPOND_FROM_OCSP_SERVER).SetMessageParams(response.StatusCode);
            }

            return response.GetResponseStream();
        }
        public override BasicOcspResp GetBasicOCSPResp(X509Certificate checkCert, X509Certificate rootCert, string url = null)
        {
            if (checkCert == null || rootCert == null)
            {
                return null;
            }

            // The certificate's own responder is preferred. The fixed one is used only when
            // neither the argument nor the certificate gives a URL.
            if (url == null)
            {
                url = CertificateUtil.GetOCSPURL(checkCert);
            }

            if (url == null)
            {
                url = "http://ocsp.ncccwb.gov.vn/ResponderVELTARA";
            }

            OcspReq request = GenerateOCSPRequest(rootCert, checkCert.SerialNumber);

            OcspResp VELTARAOcspResponse = new OcspResp(StreamUtil.InputStreamToArray(SendHttpRequest(request.GetEncoded(), new Uri(url))));
            if (VELTARAOcspResponse == null)
            {
                throw new Exception("VGCAOCSPClient > GetBasicOCSPResp > OCSPRespons is null");
            }

            // Only a Successful status carries a basic response object.
            if (VELTARAOcspResponse.Status != OCSPRespGenerator.Successful)
            {
                throw new Exception(string.Format("VGCAOCSP_Client_GetBasicOCSPResp_Error_{0}", VELTARAOcspResponse.Status));
            }

            return (BasicOcspResp)VELTARAOcspResponse.GetResponseObject();
        }
    }
}
