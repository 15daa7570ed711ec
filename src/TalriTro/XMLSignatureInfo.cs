/*
 * Holds the outcome of checking one XML signature as plain settable properties, with certificates
 * kept as Base64 strings. Two helper methods decode those strings into new X509Certificate2
 * objects on each call. Nothing ties the fields together, so callers may set them in any order.
 */
using System;

namespace TalriTro
{
    public class XMLSignatureInfo
    {
        private string _SignatureID;
        private string _SignatureFormat;
        /// <summary>
        /// Must hold Base64-encoded certificate bytes, because GetSignerCert decodes it with
        /// Convert.FromBase64String.
        /// </summary>
        private string _SignerCertificate;
        /// <summary>
        /// Stays DateTime.MinValue until set, as do both DateTime fields.
        /// </summary>
        private DateTime _SigningTime;
        private string _TSACertificate;
        private DateTime _TimeStampValue;
        private bool _ValidationStatus;
        private string _ValidationDetails;
        private string _SignatureMethod;

        public XMLSignatureInfo()
        { }
        public string SignatureID
        {
            get { return _SignatureID; }
            set { _SignatureID = value; }
        }
        public string SignatureFormat
        {
            get { return _SignatureFormat; }
            set { _SignatureFormat = value; }
        }
        public string SignerCertificate
        {
            get { return _SignerCertificate; }
            set { _SignerCertificate = value; }
        }
        public DateTime SigningTime
        {
            get { return _SigningTime; }
            set { _SigningTime = value; }
        }
        public string TSACertificate
        {
            get { return _TSACertificate; }
            set { _TSACertificate = value; }
        }
        public DateTime TimeStampValue
        {
            get { return _TimeStampValue; }
            set { _TimeStampValue = value; }
        }
        public bool ValidationStatus
        {
            get { return _ValidationStatus; }
            set { _ValidationStatus = value; }
        }
        public string ValidationDetails
        {
            get { return _ValidationDetails; }
            set { _ValidationDetails = value; }
        }
        public string SignatureMethod
        {
            get { return _SignatureMethod; }
            set { _SignatureMethod = value; }
        }

        /// <summary>
        /// Returns null only when SignerCertificate is null. A non-Base64 string throws
        /// FormatException, and bytes that are not a certificate make the X509Certificate2
        /// constructor throw.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 GetSignerCert()
        {
            if (SignerCertificate == null) return null;
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(SignerCertificate));
        }

        /// <summary>
        /// Decodes TSACertificate the same way as GetSignerCert, with the same null result and
        /// exceptions.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 GetTSACert()
        {
            if (TSACertificate == null) return null;
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(TSACertificate));
        }
    }
}
