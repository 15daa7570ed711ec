// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
// This file is the reading half of PdfPKCS7 (a signature read back from a PDF, on BouncyCastle CMS and TSP);
// PdfPKCS7.cs is the building half.
using System;
using System.Globalization;
using System.Linq;
using iText.Kernel.Pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace iText.Signatures
{
    public partial class PdfPKCS7
    {
        private readonly PdfName readFilterSubtype;
        private readonly SignerInformation readSigner;
        private readonly X509Certificate readSigningCertificate;
        private readonly TimeStampToken readTimeStampToken;
        private readonly byte[] readSignedBytes;
        private readonly PdfDictionary readSignatureDictionary;

        /// <summary>
        /// For reading: contents is the /Contents of the signature dictionary (a CMS SignedData, or a time-stamp token for
        /// /ETSI.RFC3161), signedBytes the bytes its /ByteRange covers.
        /// </summary>
        internal PdfPKCS7(byte[] contents, PdfName filterSubtype, byte[] signedBytes, PdfDictionary signatureDictionary)
        {
            readFilterSubtype = filterSubtype;
            readSignedBytes = signedBytes;
            readSignatureDictionary = signatureDictionary;
            // /Contents is zero-padded: read only the first DER object.
            CmsSignedData cms = new CmsSignedData(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(new Asn1InputStream(contents).ReadObject()));
            readSigner = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().First();
            IX509Store certificates = cms.GetCertificates("Collection");
            // A signer certificate missing from the signature throws a BouncyCastle CmsException
            // in this stub, unlike iText, which reports failures in this constructor as a
            // PdfException.
            readSigningCertificate = certificates.GetMatches(readSigner.SignerID).Cast<X509Certificate>().FirstOrDefault()
                ?? throw new CmsException("The signer certificate is not in the signature.");
            if (IsTsp())
            {
                readTimeStampToken = new TimeStampToken(cms);
            }
            else
            {
                Org.BouncyCastle.Asn1.Cms.Attribute token = readSigner.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
                if (token != null)
                    readTimeStampToken = new TimeStampToken(new CmsSignedData(token.AttrValues[0].GetEncoded()));
            }
        }

        public string GetReason()
        {
            return readSignatureDictionary.GetAsString(PdfName.Reason)?.ToUnicodeString();
        }

        public string GetLocation()
        {
            return readSignatureDictionary.GetAsString(PdfName.Location)?.ToUnicodeString();
        }

        /// <summary>The time-stamp time when there is a token, else the claimed /M (UTC).</summary>
        public DateTime GetSignDate()
        {
            if (readTimeStampToken != null)
                return GetTimeStampDate();
            PdfString m = readSignatureDictionary.GetAsString(PdfName.M);
            return m == null ? TimestampConstants.UNDEFINED_TIMESTAMP_DATE : ParsePdfDate(m.ToUnicodeString());
        }

        /// <summary>"D:YYYYMMDDHHmmSSOHH'mm'" (later parts optional) as UTC.</summary>
        private static DateTime ParsePdfDate(string text)
        {
            string s = text.StartsWith("D:") ? text.Substring(2) : text;
            int Part(int at, int length, int missing) =>
                s.Length >= at + length && int.TryParse(s.Substring(at, length), NumberStyles.None, CultureInfo.InvariantCulture, out int v) ? v : missing;
            DateTime date = new DateTime(Part(0, 4, 1), Part(4, 2, 1), Part(6, 2, 1), Part(8, 2, 0), Part(10, 2, 0), Part(12, 2, 0), DateTimeKind.Utc);
            if (s.Length > 14 && (s[14] == '+' || s[14] == '-'))
            {
                TimeSpan offset = new TimeSpan(Part(15, 2, 0), Part(18, 2, 0), 0);
                date = s[14] == '+' ? date - offset : date + offset;
            }
            return date;
        }

        /// <summary>"SHA256withRSA", "SHA256withECDSA", "SHA256withRSAandMGF1".</summary>
        public string GetDigestAlgorithm()
        {
            return DigestAlgorithms.GetDigest(readSigner.DigestAlgOid) + "with" + GetEncryptionAlgorithm();
        }

        /// <summary>"RSA", "ECDSA" or "RSAandMGF1" (RSASSA-PSS); other algorithms by OID.</summary>
        public string GetEncryptionAlgorithm()
        {
            string oid = readSigner.EncryptionAlgOid;
            if (oid == PkcsObjectIdentifiers.IdRsassaPss.Id)
                return "RSAandMGF1";
            if (oid == PkcsObjectIdentifiers.RsaEncryption.Id || oid.StartsWith("1.2.840.113549.1.1."))
                return "RSA";
            if (oid.StartsWith("1.2.840.10045."))
                return "ECDSA";
            return oid;
        }

        /// <summary>
        /// The byte-range digest equals the signed message digest (for a document time stamp: the token's imprint), and
        /// the signature verifies with the signer certificate's key.
        /// </summary>
        public bool VerifySignatureIntegrityAndAuthenticity()
        {
            byte[] digest = DigestUtilities.CalculateDigest(IsTsp() ? readTimeStampToken.TimeStampInfo.MessageImprintAlgOid : readSigner.DigestAlgOid, readSignedBytes);
            if (IsTsp())
            {
                try
                {
                    readTimeStampToken.Validate(readSigningCertificate);
                }
                catch (TspValidationException)
                {
                    return false;
                }
                return digest.SequenceEqual(readTimeStampToken.TimeStampInfo.GetMessageImprintDigest());
            }
            AttributeTable attributes = readSigner.SignedAttributes;
            if (attributes != null && !(attributes[CmsAttributes.MessageDigest]?.AttrValues[0] is Asn1OctetString signed && digest.SequenceEqual(signed.GetOctets())))
                return false;
            ISigner verifier = NewVerifier();
            verifier.Init(false, readSigningCertificate.GetPublicKey());
            byte[] data = attributes != null ? readSigner.GetEncodedSignedAttributes() : readSignedBytes;
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(readSigner.GetSignature());
        }

        private ISigner NewVerifier()
        {
            string algorithm = GetEncryptionAlgorithm();
            if (algorithm == "RSAandMGF1")
            {
                RsassaPssParameters pss = RsassaPssParameters.GetInstance(readSigner.EncryptionAlgParams);
                string mgfDigest = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier.GetInstance(pss.MaskGenAlgorithm.Parameters).Algorithm.Id;
                return new PssSigner(new RsaBlindedEngine(), DigestUtilities.GetDigest(pss.HashAlgorithm.Algorithm),
                    DigestUtilities.GetDigest(mgfDigest), pss.SaltLength.IntValueExact);
            }
            if (algorithm == "RSA" || algorithm == "ECDSA")
                return SignerUtilities.GetSigner(DigestAlgorithms.GetDigest(readSigner.DigestAlgOid) + "with" + algorithm);
            throw new CmsException("Unsupported signature algorithm: " + algorithm);
        }

        /// <summary>The time-stamp token's imprint equals the digest of the signature value it stamps.</summary>
        public bool VerifyTimestampImprint()
        {
            if (readTimeStampToken == null)
                return false;
            TimeStampTokenInfo info = readTimeStampToken.TimeStampInfo;
            return DigestUtilities.CalculateDigest(info.MessageImprintAlgOid, readSigner.GetSignature()).SequenceEqual(info.GetMessageImprintDigest());
        }

        public X509Certificate GetSigningCertificate()
        {
            return readSigningCertificate;
        }

        /// <summary>A document time stamp (/SubFilter /ETSI.RFC3161).</summary>
        public bool IsTsp()
        {
            return PdfName.ETSI_RFC3161.Equals(readFilterSubtype);
        }

        public TimeStampToken GetTimeStampToken()
        {
            return readTimeStampToken;
        }

        public DateTime GetTimeStampDate()
        {
            return readTimeStampToken == null ? TimestampConstants.UNDEFINED_TIMESTAMP_DATE : readTimeStampToken.TimeStampInfo.GenTime;
        }

        public PdfName GetFilterSubtype()
        {
            return readFilterSubtype;
        }
    }
}
