// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
using System;
using System.Collections.Generic;
using iText.Kernel.Pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace iText.Signatures
{
    public partial class PdfPKCS7
    {
        public string GetReason()
        {
            throw new NotImplementedException("issue 7");
        }

        public string GetLocation()
        {
            throw new NotImplementedException("issue 7");
        }

        public DateTime GetSignDate()
        {
            throw new NotImplementedException("issue 7");
        }

        public string GetDigestAlgorithm()
        {
            throw new NotImplementedException("issue 7");
        }

        public bool VerifySignatureIntegrityAndAuthenticity()
        {
            throw new NotImplementedException("issue 7");
        }

        public bool VerifyTimestampImprint()
        {
            throw new NotImplementedException("issue 7");
        }

        public X509Certificate GetSigningCertificate()
        {
            throw new NotImplementedException("issue 7");
        }

        public bool IsTsp()
        {
            throw new NotImplementedException("issue 7");
        }

        public TimeStampToken GetTimeStampToken()
        {
            throw new NotImplementedException("issue 7");
        }

        public DateTime GetTimeStampDate()
        {
            throw new NotImplementedException("issue 7");
        }

        public PdfName GetFilterSubtype()
        {
            throw new NotImplementedException("issue 7");
        }

        public string GetEncryptionAlgorithm()
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
