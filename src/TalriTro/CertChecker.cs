using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using iText.Signatures;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace TalriTro
{
    /// <summary>
    /// Checks a signer or TSA certificate at a date: its validity period, its chain to a certificate of the extra store
    /// (the caller's trust anchors), and its revocation, from the CRLs and OCSP responses handed in and, when allowed,
    /// from its OCSP responder and CRL distribution points.
    /// Verify() returns 0 when the certificate passes, else one of these codes (GetLastError() tells it in words):
    ///  1  the certificate is not yet valid at the check date
    ///  2  the certificate has expired at the check date
    ///  3  a certificate of the chain was issued by a certificate that is no CA
    ///  4  the certificate was revoked at or before the check date
    ///  5  a CRL distribution point of the certificate could not be downloaded or read
    ///  6  the OCSP responder of the certificate could not be asked or answered with an error
    ///  7  revocation was not checked: nothing handed in covers the certificate and online checking is off
    ///  8  no certificate of the extra store issued the chain (the root is not trusted)
    ///  9  an issuer certificate of the chain is not valid at the check date
    /// 10  a CRL or OCSP response about the certificate is not signed by its issuer
    /// 11  the OCSP responder does not know the certificate
    /// The callers group them: 1-4, 8, 9 the certificate is invalid; 5, 6, 10, 11 the check could not be completed;
    /// 7 revocation was not checked.
    /// </summary>
    public class CertChecker
    {
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly X509Certificate certificate;
        private readonly DateTime checkDate;
        private readonly bool checkChain;
        private readonly bool checkRevocation;
        private IList<X509Crl> crls = new List<X509Crl>();
        private IList<BasicOcspResp> ocsps = new List<BasicOcspResp>();
        private X509Certificate[] extraStore = new X509Certificate[0];
        private string lastError = string.Empty;

        /// <summary>Allows downloading the certificate's CRLs, and (with OCSPCheckingAllowed) asking its OCSP responder.</summary>
        public bool OnlineCheckingAllowed { get; set; }
        public bool OCSPCheckingAllowed { get; set; }

        public CertChecker(X509Certificate cert, DateTime checkDate, bool checkChain, bool checkRevocation)
        {
            this.certificate = cert;
            this.checkDate = checkDate;
            this.checkChain = checkChain;
            this.checkRevocation = checkRevocation;
        }

        public void SetCRLs(IList<X509Crl> crls)
        {
            this.crls = crls;
        }

        public void SetOCSPs(IList<BasicOcspResp> ocsps)
        {
            this.ocsps = ocsps;
        }

        public void SetExtraStore(X509Certificate[] extraStore)
        {
            this.extraStore = extraStore;
        }

        public int Verify()
        {
            lastError = string.Empty;
            DateTime date = checkDate.ToUniversalTime();
            string subject = certificate.SubjectDN.ToString();
            if (date < certificate.NotBefore)
                return Fail(1, $"The certificate {subject} is not valid before {certificate.NotBefore:u}.");
            if (date > certificate.NotAfter)
                return Fail(2, $"The certificate {subject} expired on {certificate.NotAfter:u}.");
            int code = checkChain ? CheckChain(date) : 0;
            X509Certificate issuer = FindIssuer(certificate);
            if (code != 0 || !checkRevocation || issuer == null)
                return code;
            return CheckRevocation(issuer, date);
        }

        public string GetLastError()
        {
            return lastError;
        }

        private int Fail(int code, string error)
        {
            lastError = error;
            return code;
        }

        /// <summary>Walks the issuers through the extra store up to a self-signed root or a store certificate without issuer.</summary>
        private int CheckChain(DateTime date)
        {
            X509Certificate current = certificate;
            for (int depth = 0; depth <= extraStore.Length; depth++)
            {
                X509Certificate issuer = FindIssuer(current);
                if (issuer == null)
                    return extraStore.Contains(current) ? 0 : Fail(8, $"The certificate {current.SubjectDN} was not issued by a trusted certificate.");
                if (issuer.GetBasicConstraints() < 0)
                    return Fail(3, $"The issuer {issuer.SubjectDN} of {current.SubjectDN} is not a certification authority.");
                if (!issuer.IsValid(date))
                    return Fail(9, $"The issuer certificate {issuer.SubjectDN} is not valid at {date:u}.");
                if (issuer.Equals(current))
                    return 0;
                current = issuer;
            }
            return Fail(8, $"The chain of {certificate.SubjectDN} does not end at a trusted root.");
        }

        /// <summary>The store certificate that bears the issuer name of cert and whose key verifies its signature.</summary>
        private X509Certificate FindIssuer(X509Certificate cert)
        {
            return extraStore.FirstOrDefault(candidate => candidate.SubjectDN.Equivalent(cert.IssuerDN) && SignedBy(cert, candidate));
        }

        private static bool SignedBy(X509Certificate cert, X509Certificate issuer)
        {
            try
            {
                cert.Verify(issuer.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Handed-in OCSP responses and CRLs first, then the OCSP responder and the CRL distribution points when allowed.
        /// The first answer that covers the certificate decides; failures of other sources count only without an answer.
        /// A certificate that names no revocation source and is covered by nothing handed in passes.
        /// </summary>
        private int CheckRevocation(X509Certificate issuer, DateTime date)
        {
            int pending = 0, answer = -1;
            bool Settled(int result)
            {
                if (result == 0 || result == 4)
                    answer = result;
                else if (result > 0)
                    pending = result;
                return answer >= 0;
            }
            foreach (BasicOcspResp response in ocsps)
            {
                if (Settled(FromOcsp(response, issuer, date)))
                    return answer;
            }
            foreach (X509Crl crl in crls)
            {
                if (Settled(FromCrl(crl, issuer, date)))
                    return answer;
            }
            string ocspUrl = CertificateUtil.GetOCSPURL(certificate);
            List<string> crlUrls = CrlUrls(certificate);
            if (ocspUrl != null && OnlineCheckingAllowed && OCSPCheckingAllowed)
            {
                try
                {
                    if (Settled(FromOcsp(new VELTARAOcspClient().GetBasicOCSPResp(certificate, issuer, ocspUrl), issuer, date)))
                        return answer;
                }
                catch (Exception e)
                {
                    pending = Fail(6, $"The OCSP responder {ocspUrl} could not be asked: {e.Message}");
                }
            }
            foreach (string url in OnlineCheckingAllowed ? crlUrls : new List<string>())
            {
                X509Crl crl;
                try
                {
                    crl = new X509CrlParser().ReadCrl(http.GetByteArrayAsync(url).GetAwaiter().GetResult());
                }
                catch (Exception e)
                {
                    pending = Fail(5, $"The CRL {url} could not be downloaded: {e.Message}");
                    continue;
                }
                if (Settled(FromCrl(crl, issuer, date)))
                    return answer;
            }
            if (pending != 0 || (ocspUrl == null && crlUrls.Count == 0))
                return pending;
            return Fail(7, $"The revocation of {certificate.SubjectDN} was not checked: online checking is off.");
        }

        /// <summary>-1 when the response does not cover the certificate, else 0, 4, 10 or 11.</summary>
        private int FromOcsp(BasicOcspResp response, X509Certificate issuer, DateTime date)
        {
            foreach (SingleResp single in response.Responses)
            {
                CertificateID id = single.GetCertID();
                if (!id.SerialNumber.Equals(certificate.SerialNumber) || !id.MatchesIssuer(issuer))
                    continue;
                if (!SignedBy(response, issuer))
                    return Fail(10, $"The OCSP response about {certificate.SubjectDN} is not signed by its issuer.");
                object status = single.GetCertStatus();
                if (status == CertificateStatus.Good)
                    return 0;
                if (status is RevokedStatus revoked)
                    return revoked.RevocationTime <= date ? Fail(4, $"The certificate {certificate.SubjectDN} was revoked on {revoked.RevocationTime:u} (OCSP).") : 0;
                return Fail(11, $"The OCSP responder does not know the certificate {certificate.SubjectDN}.");
            }
            return -1;
        }

        /// <summary>Signed by the issuer itself or by a responder certificate that the issuer gave the OCSP-signing purpose.</summary>
        private static bool SignedBy(BasicOcspResp response, X509Certificate issuer)
        {
            return new[] { issuer }.Concat(response.GetCerts().Where(responder => SignedBy(responder, issuer)
                    && responder.GetExtendedKeyUsage()?.Contains(KeyPurposeID.IdKPOcspSigning.Id) == true))
                .Any(signer => response.Verify(signer.GetPublicKey()));
        }

        /// <summary>-1 when the CRL is not the issuer's, else 0, 4 or 10.</summary>
        private int FromCrl(X509Crl crl, X509Certificate issuer, DateTime date)
        {
            if (!crl.IssuerDN.Equivalent(issuer.SubjectDN))
                return -1;
            try
            {
                crl.Verify(issuer.GetPublicKey());
            }
            catch (Exception)
            {
                return Fail(10, $"The CRL of {issuer.SubjectDN} is not signed by it.");
            }
            X509CrlEntry entry = crl.GetRevokedCertificate(certificate.SerialNumber);
            return entry != null && entry.RevocationDate <= date
                ? Fail(4, $"The certificate {certificate.SubjectDN} was revoked on {entry.RevocationDate:u} (CRL).") : 0;
        }

        private static List<string> CrlUrls(X509Certificate cert)
        {
            List<string> urls = new List<string>();
            Asn1OctetString value = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
            if (value == null)
                return urls;
            foreach (DistributionPoint point in CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(value)).GetDistributionPoints())
            {
                if (point.DistributionPointName?.PointType != DistributionPointName.FullName)
                    continue;
                urls.AddRange(GeneralNames.GetInstance(point.DistributionPointName.Name).GetNames()
                    .Where(name => name.TagNo == GeneralName.UniformResourceIdentifier)
                    .Select(name => DerIA5String.GetInstance(name.Name).GetString()));
            }
            return urls;
        }
    }
}
