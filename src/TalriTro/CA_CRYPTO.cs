/*
 * Holds plain data for certificate and signature checks. One class keeps two string lists, for
 * root and for subordinate authorities. The other records one signature's ID, format, signer
 * certificate, time-stamp authority certificate, signing time, time-stamp time, and a pass/fail
 * status with details. Neither class computes anything: callers fill the properties and read them
 * back. Certificates are stored as raw bytes and become X509Certificate2 objects only when the
 * getter methods are called.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using System;
using System.CodeDom;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto.Signers;

namespace TalriTro
{
    public class CA_CERT
    {
        /// <summary>
        /// Both lists start empty rather than null, but the setters accept any list, including
        /// null.
        /// </summary>
        private List<string> rootCAs = new List<string>();
        private List<string> subCAs = new List<string>();
        public List<string> RootCAs
        {
            get { return rootCAs; }
            set { rootCAs = value; }
        }
        public List<string> SubCAs
        {
            get { return subCAs; }
            set { subCAs = value; }
        }
    }
    public class SignatureValidationInfo
    {
        private string signatureId;
        private string signatureFormat;
        private byte[] signerCertificate;
        /// <summary>
        /// Nullable, so a signature with no signing time or time stamp can be told apart from one
        /// that carries a default date.
        /// </summary>
        private DateTime? signingTime;
        private byte[] tsaCertificate;
        private DateTime? timeStampValue;
        private bool validationStatus;
        private string validationDetails;
        public string SignatureID
        {
            get { return signatureId; }
            set { signatureId = value; }
        }
        public string SignatureFormat
        {
            get { return signatureFormat; }
            set { signatureFormat = value; }
        }
        public byte[] SignerCertificate
        {
            get { return signerCertificate; }
            set { signerCertificate = value; }
        }
        public DateTime? SigningTime
        {
            get { return signingTime; }
            set { signingTime = value; }
        }
        public byte[] TSACertificate
        {
            get { return tsaCertificate; }
            set { tsaCertificate = value; }
        }
        public DateTime? TimeStampValue
        {
            get { return timeStampValue; }
            set { timeStampValue = value; }
        }
        public bool ValidationStatus
        {
            get { return validationStatus; }
            set { validationStatus = value; }
        }
        public string ValidationDetails
        {
            get { return validationDetails; }
            set { validationDetails = value; }
        }
        /// <summary>
        /// Builds a new X509Certificate2 from the stored bytes on each call and returns null when
        /// no bytes are set; malformed bytes make the constructor throw.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 GetSignerCert()
        {
            if (SignerCertificate == null)
                return null;
            else
                return new System.Security.Cryptography.X509Certificates.X509Certificate2(SignerCertificate);
        }
        /// <summary>
        /// Follows the same pattern as the signer certificate getter, but for the time-stamp
        /// authority certificate.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 GetTSACert()
        {
            if (TSACertificate == null)
                return null;
            else
                return new System.Security.Cryptography.X509Certificates.X509Certificate2(TSACertificate);
        }
    }
}
