using System;
using System.Security.Cryptography.X509Certificates;

namespace TalriTro
{
    /// <summary>
    /// Subject of a certificate: common name, email, organization, unit and locality.
    /// </summary>
    public class CertInfo
    {
        public string CommonName { get; private set; }
        public string Email { get; private set; }
        /// <summary>
        /// Never null: empty when the subject has no O.
        /// </summary>
        public string O { get; private set; }
        public string OU { get; private set; }
        /// <summary>
        /// The locality (L) of the subject.
        /// </summary>
        public string Location { get; private set; }

        public CertInfo(X509Certificate2 cert)
        {
            X500DistinguishedName subject = cert.SubjectName;
            CommonName = Read(subject, "2.5.4.3");
            Email = Read(subject, "1.2.840.113549.1.9.1");
            O = Read(subject, "2.5.4.10");
            OU = Read(subject, "2.5.4.11");
            Location = Read(subject, "2.5.4.7");
        }

        public CertInfo(byte[] der) : this(X509CertificateLoader.LoadCertificate(der))
        {
        }

        private static string Read(X500DistinguishedName name, string oid)
        {
            foreach (X500RelativeDistinguishedName rdn in name.EnumerateRelativeDistinguishedNames())
            {
                if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid)
                {
                    return rdn.GetSingleElementValue() ?? string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The signer's display name: the common name, with the organization when there is one.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(O) ? CommonName : CommonName + " - " + O;
        }
    }
}
