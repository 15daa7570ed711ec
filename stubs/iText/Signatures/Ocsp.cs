// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace iText.Signatures
{
    public class CertificateUtil
    {
        /// <summary>The OCSP responder URI of the certificate's Authority Information Access, or null.</summary>
        public static string GetOCSPURL(X509Certificate certificate)
        {
            Asn1OctetString value = certificate.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
            if (value == null)
                return null;
            AuthorityInformationAccess aia = AuthorityInformationAccess.GetInstance(X509ExtensionUtilities.FromExtensionValue(value));
            foreach (AccessDescription description in aia.GetAccessDescriptions())
            {
                GeneralName location = description.AccessLocation;
                if (description.AccessMethod.Equals(AccessDescription.IdADOcsp) && location.TagNo == GeneralName.UniformResourceIdentifier)
                    return DerIA5String.GetInstance(location.Name).GetString();
            }
            return null;
        }
    }

    /// <summary>Only the type of the client's constructor argument: the program passes null.</summary>
    public class OCSPVerifier
    {
    }

    /// <summary>
    /// The base of the program's OCSP client (VELTARAOcspClient), which builds and sends the request itself.
    /// </summary>
    public abstract class OcspClientBouncyCastle
    {
        public OcspClientBouncyCastle(OCSPVerifier verifier)
        {
        }

        public abstract BasicOcspResp GetBasicOCSPResp(X509Certificate checkCert, X509Certificate rootCert, string url);
    }
}
