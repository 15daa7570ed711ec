/*
 * Holds the outcome of checking one XML signature as plain settable properties, with no checks in
 * the setters. Certificates are stored as base64 text and are only turned into X509Certificate2
 * objects when GetSignerCert or GetTSACert is called. Nothing is derived between properties, so
 * the caller must keep them consistent.
 */
using System;
using System.Security.Cryptography.X509Certificates;
namespace TalriTro
{
    public class XMLSignatureInfo
    {
        private string _SignatureID;
        private string _SignatureFormat;
        private string _SignerCertificate;
        /// <summary>
        /// Stays DateTime.MinValue until set, because DateTime is a value type, so an unset time
        /// cannot be told apart from that value.
        /// </summary>
        private DateTime _SigningTime;
        private string _TSACertificate;
        private DateTime _TimeStampValue;
        /// <summary>
        /// Defaults to false, so an object that was never validated reads as failed.
        /// </summary>
        private bool _ValidationStatus;
        private string _ValidationDetails;
        private string _SignatureMethod;

        public XMLSignatureInfo() { }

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
        /// Returns null only when the string is null; otherwise it decodes the base64 and builds a
        /// new certificate on each call, so malformed text throws instead of returning null.
        /// </summary>
        public X509Certificate2 GetSignerCert()
        {
            if (this.SignerCertificate == null)
                return null;
            else
                return new X509Certificate2(Convert.FromBase64String(this.SignerCertificate));
        }

        /// <summary>
        /// Same decoding as GetSignerCert, applied to TSACertificate.
        /// </summary>
        public X509Certificate2 GetTSACert()
        {
            if (this.TSACertificate == null)
                return null;
            else
                return new X509Certificate2(Convert.FromBase64String(this.TSACertificate));
        }
    }
}
