/*
 * Wraps the FirmaXadesNet library to create, complete, extend and check XML signatures. A
 * certificate constructor takes the content as an XmlDocument, a stream or an external URI, and
 * picks a SHA-256 digest and an RSA or ECDSA method from the key. The public properties can then
 * adjust packaging, policy and algorithm before ComputeSignature builds the signature into
 * mSignedDocument. UpdateSignature can write signature bytes produced elsewhere into a
 * SignatureValue element and reload that signature, ExtendXades adds a timestamp and optional OCSP
 * data, and Save and the Get methods read the result. The constructors without a certificate serve
 * Validate, which loads every signature from a file or document and reports each check as JSON.
 */
using FirmaXadesNet;
using FirmaXadesNet.Clients;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature;
using FirmaXadesNet.Signature.Parameters;
using FirmaXadesNet.Upgraders;
using FirmaXadesNet.Upgraders.Parameters;
using FirmaXadesNet.Utils;
using Microsoft.Xades;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using iText.Commons.Utils;
using FirmaXadesNet.Signature.Info;

namespace TalriTro
{
    /// <summary>
    /// One instance holds one signing or validation job. mSignedDocument carries state between
    /// ComputeSignature, UpdateSignature, ExtendXades and the getters, so those calls depend on
    /// each other in that order.
    /// </summary>
    public class XadesSigner
    {
        // SignaturePackaging
        public const int INTERNALLY_DETACHED = 0;
        /// <summary>
        /// These packaging codes are stored in mSignaturePackaging. ComputeSignature maps each one
        /// to the library's SignaturePackaging value of the same name and rejects any other
        /// integer.
        /// </summary>
        public const int HASH_INTERNALLY_DETACHED = 1;
        public const int EXTERNALLY_DETACHED = 2;
        public const int ENVELOPED = 3;
        public const int ENVELOPING = 4;

        // SignatureFormat
        public const int XADES_T = 0;
        /// <summary>
        /// ExtendXades treats XADES_T as XAdES-T and any other integer, this one included, as
        /// XAdES-XL.
        /// </summary>
        public const int Xades_XL = 1;
        public const int XMLDSIG = 2;
        // Signature algorithm
        public const string SHA256WITHNONE = "http://www.w3.org/2001/04/xmldsig-more#none-sha256";
        /// <summary>
        /// ComputeSignature matches mSignatureMethod against these URIs by exact string to choose
        /// the library's signature and digest methods. SHA256WITHNONE also makes it hand a
        /// PreSignKey to the Signer.
        /// </summary>
        public const string SHA256WITHRSA = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        public const string SHA512WITHRSA = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";
        public const string SHA256WITHRSAANDMGF1 = "http://www.w3.org/2007/05/xmldsig-more#sha256-rsa-MGF1";
        public const string SHA256WITHECDSA = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
        public const string SHA384WITHECDSA = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384";
        public const string SHA512WITHECDSA = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512";

        // xml document need to sign
        private String mFileName;
        /// <summary>
        /// Holds the content to sign. For the single-argument constructors it is the document
        /// Validate reads when no file name is set, and UpdateSignature falls back to it when
        /// nothing has been signed.
        /// </summary>
        XmlDocument mDoc;

        /// <summary>
        /// Holds the result of ComputeSignature. UpdateSignature replaces it and ExtendXades
        /// upgrades it; Save and the Get methods do nothing or return null while it is null.
        /// </summary>
        SignatureDocument mSignedDocument;

        // Certificate
        private X509Certificate2 mCertificate;

        // Signature Parameters 
        private DateTime? mSigningTime;

        // SignaturePolicyIdentifier
        private string mPolicyIdentifier;
        /// <summary>
        /// The policy values go into a SignaturePolicyInfo only when mPolicyIdentifier is non-empty
        /// and packaging is INTERNALLY_DETACHED.
        /// </summary>
        private string mPolicyHash;
        private string mPolicyUri;
        private string mDigestMethod;
        private string mSignatureMethod;
        // XML packaging mode 
        private int mSignaturePackaging;

        /// <summary>
        /// Passed to SignatureParameters.ElementIdToSign as is, null included.
        /// </summary>
        private string mElementIdToSign;
        /// <summary>
        /// Set only by the external-content constructor and read only when packaging is
        /// EXTERNALLY_DETACHED.
        /// </summary>
        private string mExternalUri;

        /// <summary>
        /// Create a DocumentSigner to sign a XML document with a X509 Certificate
        /// </summary>
        /// <param name="doc">System.Api xml document need to sign</param>
        public XadesSigner(X509Certificate2 cert, XmlDocument doc)
        {
            mSignaturePackaging = ENVELOPED;
            mDigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256.URI;
            // The OID of the certificate's public-key algorithm picks the default method: the
            // first OID gives SHA-256 with RSA, the second gives SHA-256 with ECDSA, and any other
            // key type throws before the certificate or document is stored.
            if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
                mSignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withRSA.URI;
            else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1")
                mSignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withECDSA.URI;
            else
                throw new Exception("Key is Invalid (Key type : ");
            // With null policy fields, no SignaturePolicyInfo is added unless the caller sets
            // PolicyIdentifier.
            mPolicyIdentifier = null; mPolicyHash = null; mPolicyUri = null;
            mCertificate = cert;
            mDoc = doc;
            mFileName = null;
            mExternalUri = null;
            mSignaturePackaging = ENVELOPED; // default signature packaging
            Authorization.ValidateLicense();
        }

        /// <summary>
        /// Create a DocumentSigner to sign a XML document with a X509 Certificate
        /// </summary>
        /// <param name="docStream">Stream of the xml document need to sign</param>
        public XadesSigner(X509Certificate2 cert, Stream docStream)
        {
            mSignaturePackaging = ENVELOPED;
            mDigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256.URI;
            // Uses the same key-type selection as the XmlDocument constructor.
            if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
                mSignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withRSA.URI;
            else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1")
                mSignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withECDSA.URI;
            else
                throw new Exception("Key is Invalid (Key type : ");
            mPolicyIdentifier = null; mPolicyHash = null; mPolicyUri = null;
            mCertificate = cert;
            // The stream is read into an XmlDocument during construction, and signing later works
            // from that document.
            mDoc = XMLUtil.LoadDocument(docStream);
            mFileName = null;
            mExternalUri = null;
            mSignaturePackaging = ENVELOPED; // default
            Authorization.ValidateLicense();
        }


        /// <summary>
        /// Create a DocumentSigner to sign a XML document with a X509 Certificate by external digest value
        /// </summary>
        /// <param name="externalContentUri">Uri of the external content need to sign</param>
        public XadesSigner(X509Certificate2 cert, string externalContentUri)
        {
            // Packaging starts as EXTERNALLY_DETACHED because mDoc stays null below. Switching
            // this instance to a packaging that saves mDoc would reach the null document in
            // ComputeSignature.
            mSignaturePackaging = EXTERNALLY_DETACHED;
            mDigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256.URI;
            if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
                mSignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withRSA.URI;
            else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1")
                mSignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withECDSA.URI;
            else
                throw new Exception("Key is Invalid (Key type : ");
            mPolicyIdentifier = null; mPolicyHash = null; mPolicyUri = null;
            mCertificate = cert;
            mDoc = null;
            mFileName = null;
            mExternalUri = externalContentUri;
            mSignaturePackaging = EXTERNALLY_DETACHED; // default signature packaging
            Authorization.ValidateLicense();
        }

        /// <summary>
        /// Create a DocumentSigner to sign a XML document with a X509 Certificate
        /// </summary>
        /// <param name="filename">Path of xml file need to sign</param>
        public XadesSigner(string filename)
        {
            // These two constructors set no certificate or signature method. They supply the input
            // that Validate loads from mFileName or mDoc.
            mFileName = filename;
            mDoc = null;
            Authorization.ValidateLicense();
        }
        /// <summary>
        /// Create a DocumentSigner to sign a XML document with a X509 Certificate
        /// </summary>
        /// <param name="document">System.Api xml document need to sign</param>
        public XadesSigner(XmlDocument document)
        {
            mDoc = document;
            mFileName = null;
            Authorization.ValidateLicense();
        }

        public X509Certificate2 Certificate
        {
            get { return mCertificate; }
            private set { mCertificate = value; }
        }
        /// <summary>
        /// Callers can only read it. ComputeSignature sets it to the same local DateTime.Now value
        /// it passes as the signing date, and it stays null until then.
        /// </summary>
        public DateTime? SigningTime
        {
            get { return mSigningTime; }
            private set { mSigningTime = value; }
        }
        /// <summary>
        /// A null or empty identifier turns the policy off. Once the identifier is set, PolicyHash
        /// and PolicyUri are copied as they are, even if null.
        /// </summary>
        public string PolicyIdentifier
        {
            get { return mPolicyIdentifier; }
            set { mPolicyIdentifier = value; }
        }
        public string PolicyHash
        {
            get { return mPolicyHash; }
            set { mPolicyHash = value; }
        }
        public string PolicyUri
        {
            get { return mPolicyUri; }
            set { mPolicyUri = value; }
        }
        public string DigestAlgorithm
        {
            get { return mDigestMethod; }
            set { mDigestMethod = value; }
        }
        /// <summary>
        /// Signature algorithm
        /// SHA256WITHRSA = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        /// SHA512WITHRSA = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";
        /// SHA256WITHRSAANDMGF1 = "http://www.w3.org/2007/05/xmldsig-more#sha256-rsa-MGF1";
        /// SHA256WITHECDSA = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
        /// SHA384WITHECDSA = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384";
        /// SHA512WITHECDSA = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512";
        /// </summary>
        public string SignatureMethod
        {
            // For any non-empty value other than the listed constants or SHA256WITHNONE,
            // ComputeSignature throws ArgumentException. A null or empty value skips setting the
            // signature and digest methods on the parameters.
            get { return mSignatureMethod; }
            set { mSignatureMethod = value; }
        }
        /// <summary>
        /// XML packaging mode 
        /// 0:INTERNALLY_DETACHED
        /// 1:HASH_INTERNALLY_DETACHED
        /// 2:EXTERNALLY_DETACHED
        /// 3:ENVELOPED
        /// 4:ENVELOPING
        /// </summary>
        public int SignaturePackaging
        {
            // Values outside 0 to 4 are accepted here and rejected only when ComputeSignature
            // runs.
            get { return mSignaturePackaging; }
            set { mSignaturePackaging = value; }
        }
        public string ElementIdToSign
        {
            get { return mElementIdToSign; }
            set { mElementIdToSign = value; }
        }
        public string ExternalContentUri
        {
            get { return mExternalUri; }
            private set { mExternalUri = value; }
        }
        /// <summary>
        /// Builds SignatureParameters from the fields and, in every packaging except
        /// EXTERNALLY_DETACHED, writes mDoc to a temporary file. It then signs through XadesService
        /// and stores the result in mSignedDocument.
        /// </summary>
        public void ComputeSignature()
        {
            string docInPath = null;
            try
            {
                XadesService xadesService = new XadesService();
                SignatureParameters parameters = new SignatureParameters();
                // Uses local time. The same value is copied to SigningTime after the packaging
                // switch.
                parameters.SigningDate = DateTime.Now;
                // Stays null except for SHA256WITHNONE, so in every other case the Signer gets
                // only the certificate.
                AsymmetricAlgorithm preSignKey = null;
                if (!string.IsNullOrEmpty(mSignatureMethod))
                {
                    // Each case pairs the signature method with a digest of the same size. For
                    // example, SHA384WITHECDSA sets SHA384 for both.
                    switch (mSignatureMethod)
                    {
                        case SHA256WITHNONE:
                            parameters.SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withNONE;
                            parameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                            // Only this case builds a PreSignKey from the certificate, and the
                            // Signer receives it alongside the certificate.
                            preSignKey = new PreSignKey(Certificate);
                            break;
                        case SHA256WITHRSA:
                            parameters.SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withRSA;
                            parameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                            break;
                        case SHA512WITHRSA:
                            parameters.SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA512withRSA;
                            parameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA512;
                            break;
                        case SHA256WITHRSAANDMGF1:
                            parameters.SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withRSAandMGF1;
                            parameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                            break;
                        case SHA256WITHECDSA:
                            parameters.SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withECDSA;
                            parameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256;
                            break;
                        case SHA384WITHECDSA:
                            parameters.SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA384withECDSA;
                            parameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA384;
                            break;
                        case SHA512WITHECDSA:
                            parameters.SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA512withECDSA;
                            parameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA512;
                            break;
                        default:
                            throw new ArgumentException("Signature Method is not supported.");
                    }
                }
                switch (mSignaturePackaging)
                {
                    case INTERNALLY_DETACHED:
                        // Policy info is attached only in this packaging; the other cases ignore
                        // the policy fields.
                        if (!string.IsNullOrEmpty(mPolicyIdentifier))
                        {
                            SignaturePolicyInfo signaturePolicyInfo = new SignaturePolicyInfo
                            {
                                PolicyIdentifier = mPolicyIdentifier,
                                PolicyHash = mPolicyHash,
                                PolicyUri = mPolicyUri

                            };
                            parameters.SignaturePolicyInfo = signaturePolicyInfo;
                        }
                        parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.INTERNALLY_DETACHED;
                        parameters.DataFormat = new DataFormat { MimeType = "text/xml" };
                        // The document is saved to a temporary file because the signing step below
                        // reads it from a FileStream opened on docInPath.
                        docInPath = System.IO.Path.GetTempFileName();
                        mDoc.Save(docInPath);
                        break;

                    case HASH_INTERNALLY_DETACHED:
                        parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.HASH_INTERNALLY_DETACHED;
                        // Labels the data object as a hash value with the description sha256.
                        parameters.DataFormat = new DataFormat { MimeType = "application/hash-value", Description = "sha256" };
                        docInPath = System.IO.Path.GetTempFileName();
                        mDoc.Save(docInPath);
                        break;

                    case EXTERNALLY_DETACHED:
                        parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.EXTERNALLY_DETACHED;
                        // No temporary file is written here, so docInPath stays null and the
                        // finally block deletes nothing.
                        parameters.ExternalContentUri = mExternalUri;
                        break;

                    case ENVELOPED:
                        parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.ENVELOPED;
                        docInPath = System.IO.Path.GetTempFileName();
                        mDoc.Save(docInPath);
                        break;

                    case ENVELOPING:
                        parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.ENVELOPING;
                        docInPath = System.IO.Path.GetTempFileName();
                        mDoc.Save(docInPath);
                        break;

                    default:
                        throw new ArgumentException("The SignaturePackaging parameter is invalid.");
                }
                // Set after the switch so that it applies in every packaging mode.
                parameters.ElementIdToSign = mElementIdToSign;
                SigningTime = parameters.SigningDate;
                // The Signer is stored in the parameters and disposed as soon as signing finishes,
                // so later calls cannot reuse it.
                using (var signer = parameters.Signer = new Signer(Certificate, preSignKey))
                {
                    // Only external content is signed without a stream. Every other mode reopens
                    // the temporary file saved above.
                    if (parameters.SignaturePackaging != FirmaXadesNet.Signature.Parameters.SignaturePackaging.EXTERNALLY_DETACHED)
                    {
                        using (var stream = new FileStream(docInPath, FileMode.Open))
                        {
                            mSignedDocument = xadesService.Sign(stream, parameters);
                        }
                    }
                    else
                    {
                        mSignedDocument = xadesService.Sign(null, parameters);
                    }
                }
            }
            finally
            {
                // docInPath is null for EXTERNALLY_DETACHED, or when an exception such as an
                // unsupported signature method came before a temporary file was created.
                if (docInPath != null)
                    File.Delete(docInPath);
            }
        }
        /// <summary>
        /// Sign outside phase 2
        /// </summary>
        /// <param name="tsaUrl">Url of timestamp server.</param>
        /// <param name="OCSPUrl">Url of OCSP server.</param>
        /// <param name="xadesFormat">Xades format 0:T,1:XL</param>
        public void ExtendXades(string tsaUrl = "http://timestamp.example", string OCSPUrl = "http://ocsp.example", int xadesFormat = XADES_T)
        {
            // Requires an earlier ComputeSignature, or an UpdateSignature that left a loaded
            // signature.
            if (mSignedDocument == null)
                throw new ArgumentNullException("Signature Document is null");
            if (string.IsNullOrEmpty(tsaUrl))
                throw new ArgumentNullException("TSA url is null");
            // For example, xadesFormat 0 gives XAdES-T, while 1, 2 or any other number gives
            // XAdES-XL.
            SignatureFormat format = (xadesFormat == XADES_T) ? SignatureFormat.XAdES_T : SignatureFormat.XAdES_XL;
            var upgradeParameters = new UpgradeParameters();
            // A non-empty OCSPUrl stops OCSP addresses being taken from the certificate and uses
            // this one server instead. An empty one leaves the upgrade parameters' OCSP settings
            // unchanged.
            if (!string.IsNullOrEmpty(OCSPUrl))
            {
                upgradeParameters.GetOcspUrlFromCertificate = false;
                upgradeParameters.OCSPServers.Add(new OcspServer(OCSPUrl));
            }
            upgradeParameters.TimeStampClient = new TimeStampClient(tsaUrl);
            // The result is not reassigned, so Save and the getters afterwards see whatever
            // Upgrade leaves in mSignedDocument.
            new XadesUpgraderService().Upgrade(mSignedDocument, format, upgradeParameters);
        }
        /// <summary>
        /// Tries the id with a leading underscore, then with a leading hash, then bare. It returns
        /// the first SignatureValue element with that Id in any namespace, and null when doc is
        /// null or nothing matches.
        /// </summary>
        private XmlNode SelectSignatureValueNode(XmlDocument doc, string signatureValueId)
        {
            XmlNode signatureValueNode = null;
            if (doc != null)
            {
                foreach (string identifier in new List<string> { "_" + signatureValueId, "#" + signatureValueId, signatureValueId })
                {
                    signatureValueNode = doc.SelectSingleNode("//*[local-name()='SignatureValue' and @Id='" + identifier + "']")
                        as XmlElement;
                    if (signatureValueNode != null)
                    {
                        break;
                    }
                }
            }
            return signatureValueNode;
        }

        public void UpdateSignature(string signatureValueId, byte[] signature)
        {
            // The document signed by ComputeSignature on this instance, else mDoc, must already
            // hold a SignatureValue whose Id is the given id, or the id with a "_" or "#" prefix.
            // Otherwise the lookup returns null and this line throws.
            XmlDocument doc = mSignedDocument?.Document ?? mDoc;
            XmlNode signatureValueNode = SelectSignatureValueNode(doc, signatureValueId);
            // The signature bytes are Base64-encoded into the element in place, so doc itself
            // changes before it is reloaded.
            signatureValueNode.InnerText = Convert.ToBase64String(signature);
            // Reset first, so that if no loaded signature matches, mSignedDocument is an empty
            // SignatureDocument and not the previous result.
            mSignedDocument = new SignatureDocument();
            // Parses every signature in the modified document, so the chosen SignatureDocument
            // reflects the new value.
            SignatureDocument[] signDocs = new XadesService().Load(doc);
            for (int i = 0; i < signDocs.Length; i++)
            {
                SignatureDocument signDoc = signDocs[i];
                // This compares against the Id of the node found above, in whichever form it
                // matched.
                if (signDoc.XadesSignature.SignatureValueId == signatureValueNode.Attributes["Id"].Value)
                {
                    mSignedDocument = signDoc;
                    break;
                }
            }
        }
        /// <summary>
        /// Writes only after signing. While mSignedDocument is null the call returns without
        /// writing a file or throwing.
        /// </summary>
        public void Save(string fileName)
        {
            if (mSignedDocument != null)
            {
                mSignedDocument.Save(fileName);
            }
            // else discard it
        }
        /// <summary>
        /// These getters return null until ComputeSignature or UpdateSignature has set
        /// mSignedDocument.
        /// </summary>
        public SignedXml GetSignedXml()
        {
            if (mSignedDocument != null)
            {
                return mSignedDocument.XadesSignature;
            }
            return null;
        }
        public string GetOuterXml()
        {
            if (mSignedDocument != null && mSignedDocument.Document != null)
            {
                return mSignedDocument.Document.OuterXml;
            }
            return null;
        }
        public byte[] GetSignatureValue()
        {
            if (mSignedDocument != null)
            {
                return mSignedDocument.XadesSignature.SignatureValue;
            }
            return null;
        }
        /// <summary>
        /// This id is the value UpdateSignature looks up when a signature value computed elsewhere
        /// is written back.
        /// </summary>
        public string GetSignatureValueId()
        {
            if (mSignedDocument != null)
            {
                return mSignedDocument.XadesSignature.SignatureValueId;
            }
            return null;
        }
        /// <summary>
        /// Validate Signatures in the document by fileName
        /// </summary>
        /// <returns>XMLSignatureInfo data</returns>
        public string Validate()
        {
            // Loads from mFileName when it is non-empty, otherwise from mDoc, and builds one
            // XMLSignatureInfo per loaded signature in load order. One of the two sources has to
            // be set.
            XadesService xadesService = new XadesService();
            SignatureDocument[] signatureDocuments = null;
            if (!string.IsNullOrEmpty(mFileName))
            {
                signatureDocuments = xadesService.Load(mFileName);
            }
            else if (mDoc != null)
            {
                signatureDocuments = xadesService.Load(mDoc);
            }
            List<XMLSignatureInfo> xmlSignatureInfos = new List<XMLSignatureInfo>();
            foreach (SignatureDocument signatureDocument in signatureDocuments)
            {
                XMLSignatureInfo xmlSignatureInfo = new XMLSignatureInfo();
                xmlSignatureInfo.SignatureID = signatureDocument.XadesSignature.Signature.Id;
                xmlSignatureInfo.SignatureFormat = signatureDocument.XadesSignature.SignatureStandard.ToString();
                xmlSignatureInfo.SignerCertificate = Convert.ToBase64String(signatureDocument.XadesSignature.GetSigningCertificate().RawData);
                // MinValue marks times that were not found. SigningTime stays MinValue for
                // non-XAdES signatures, and TimeStampValue stays MinValue when there is no
                // signature timestamp.
                xmlSignatureInfo.SigningTime = DateTime.MinValue;
                xmlSignatureInfo.TimeStampValue = DateTime.MinValue;
                xmlSignatureInfo.SignatureMethod = signatureDocument.XadesSignature.SignedInfo.SignatureMethod;
                StringBuilder stringBuilder = new StringBuilder();

                // XAdES signatures collect failure messages in stringBuilder, one per line.
                // ValidationStatus starts from the XMLDSIG check, and each later check that fails
                // can only turn it false.
                if (signatureDocument.XadesSignature.SignatureStandard == KnownSignatureStandard.Xades)
                {
                    xmlSignatureInfo.SigningTime = signatureDocument.XadesSignature.XadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime;
                    try
                    {
                        signatureDocument.XadesSignature.CheckXmldsigSignature();
                        xmlSignatureInfo.ValidationStatus = true;
                    }
                    catch (Exception ex)
                    {
                        xmlSignatureInfo.ValidationStatus = false;
                        stringBuilder.Append(string.Format("Verification failed (Reason: {0})\n", ex.Message));
                    }
                    // Runs all XAdES checks. A false result adds its own line even when the
                    // XMLDSIG check already failed.
                    if (!signatureDocument.XadesSignature.XadesCheckSignature(XadesCheckSignatureMasks.AllChecks))
                    {
                        xmlSignatureInfo.ValidationStatus = false;
                        stringBuilder.Append("Manifest validation failure\n");
                    }
                    // Only the first signature timestamp is examined; any others are ignored.
                    if (signatureDocument.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Count > 0)
                    {
                        TimeStamp ts = signatureDocument.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection[0];
                        //timestamp info
                        var cms = new CmsSignedData(ts.EncapsulatedTimeStamp.PkiData);
                        var tst = new TimeStampToken(cms);
                        xmlSignatureInfo.TimeStampValue = tst.TimeStampInfo.GenTime;

                        ICollection signers = cms.GetSignerInfos().GetSigners();
                        Org.BouncyCastle.X509.Store.IX509Store certs = tst.GetCertificates("Collection");

                        Org.BouncyCastle.X509.X509Certificate tsaCert = null;
                        // Looks for the TSA certificate among the token's own certificates, by the
                        // signer's issuer and serial number. If several match, the first is taken
                        // and its DER bytes are stored in TSACertificate as Base64.
                        Org.BouncyCastle.X509.Store.X509CertStoreSelector tsaFilter = new Org.BouncyCastle.X509.Store.X509CertStoreSelector { Issuer = tst.SignerID.Issuer, SerialNumber = tst.SignerID.SerialNumber };
                        IList tsaMatches = new ArrayList(certs.GetMatches(tsaFilter));
                        if (tsaMatches.Count > 0)
                        {
                            tsaCert = (Org.BouncyCastle.X509.X509Certificate)tsaMatches[0];
                            xmlSignatureInfo.TSACertificate = Convert.ToBase64String(tsaCert.GetEncoded());
                        }

                        // Only the first signer is ever checked, because both branches break. A
                        // TSA certificate not found above fails this check.
                        foreach (SignerInformation signer in signers)
                        {
                            if (tsaCert != null && signer.Verify(tsaCert))
                            {
                                break;
                            }
                            else
                            {
                                xmlSignatureInfo.ValidationStatus = false;
                                stringBuilder.Append("Timestamp validation fail\n");
                                break;
                            }
                        }
                        // The digest check hashes the canonicalised SignatureValue element with
                        // the algorithm named in the token and compares the result with the
                        // token's message imprint.
                        byte[] timestampDigest = tst.TimeStampInfo.GetMessageImprintDigest();
                        //get digest method
                        FirmaXadesNet.Crypto.DigestMethod tsaDigestMethod = FirmaXadesNet.Crypto.DigestMethod.GetByOid(tst.TimeStampInfo.HashAlgorithm.Algorithm.Id);
                        Transform transform = null;
                        //canonicalise the signature timestamp
                        if (ts.CanonicalizationMethod != null)
                        {
                            // CryptoConfig maps the algorithm URI to a Transform instance.
                            transform = CryptoConfig.CreateFromName(ts.CanonicalizationMethod.Algorithm) as Transform;
                        }
                        else //no canonialisation method so assume inclusive xml
                        {
                            transform = new XmlDsigC14NTransform();
                        }
                        ArrayList elementsToTimestamp = new ArrayList();
                        // The relative XPath selects SignatureValue under this signature, the
                        // element a XAdES signature timestamp covers.
                        elementsToTimestamp.Add(".//*[local-name()='SignatureValue']");

                        byte[] timestampDigestValue = DigestUtil.ComputeHashValue(XMLUtil.ComputeValueOfElementList(signatureDocument.XadesSignature, elementsToTimestamp, transform), tsaDigestMethod);
                        if (!Org.BouncyCastle.Utilities.Arrays.AreEqual(timestampDigest, timestampDigestValue))
                        {
                            xmlSignatureInfo.ValidationStatus = false;
                            stringBuilder.Append("Timestamp digest value validation fail\n");
                        }

                    }
                    // Empty when every check passed.
                    xmlSignatureInfo.ValidationDetails = stringBuilder.ToString();

                }
                else
                {
                    // Non-XAdES signatures get a single XMLDSIG check. A false result and a thrown
                    // exception both set ValidationStatus to false, with different detail text.
                    try
                    {
                        xmlSignatureInfo.ValidationStatus = signatureDocument.XadesSignature.CheckSignature();
                        if (xmlSignatureInfo.ValidationStatus )
                        {
                            xmlSignatureInfo.ValidationDetails = "Signature verification succeeded!";
                        }
                        else
                        {                            
                            xmlSignatureInfo.ValidationDetails = "Signature verification failed!";
                        }
                    }
                    catch (Exception ex)
                    {
                        xmlSignatureInfo.ValidationStatus = false;
                        xmlSignatureInfo.ValidationDetails = String.Format("Verification failed (Reason: {0})", ex.Message);
                    }
                }
                xmlSignatureInfos.Add(xmlSignatureInfo);
            }
            // Serializes the whole list to one JSON string, with one entry per loaded signature.
            return JsonUtil.SerializeToString(xmlSignatureInfos);
        }
    }
}
