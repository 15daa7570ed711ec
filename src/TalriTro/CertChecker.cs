using System;
using System.Collections.Generic;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;

namespace TalriTro
{
    /// <summary>
    /// Checks a signer or TSA certificate at a date.
    /// </summary>
    public class CertChecker
    {
        private readonly X509Certificate certificate;
        private readonly DateTime checkDate;
        private IList<X509Crl> crls = new List<X509Crl>();
        private IList<BasicOcspResp> ocsps = new List<BasicOcspResp>();
        private X509Certificate[] extraStore = new X509Certificate[0];
        private string lastError = string.Empty;

        public bool OnlineCheckingAllowed { get; set; }
        public bool OCSPCheckingAllowed { get; set; }

        public CertChecker(X509Certificate cert, DateTime checkDate, bool checkChain, bool checkRevocation)
        {
            this.certificate = cert;
            this.checkDate = checkDate;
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
            throw new NotImplementedException("issue 7");
        }

        public string GetLastError()
        {
            return lastError;
        }
    }
}
