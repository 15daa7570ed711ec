/*
 * Wraps the FirmaXadesNet XadesService to create, extend, patch and check XML signatures for one
 * document held by the instance. The constructors that take a certificate pick a default signature
 * method from the key type and record where the content comes from. ComputeSignature maps the
 * string method and integer packaging settings onto library parameters, usually writes the
 * document to a temporary file, and stores the resulting SignatureDocument in _signedDoc.
 * ExtendXades, Save and the getters all read that stored result, so ComputeSignature or
 * UpdateSignature must run first. The certificate-less constructors only hold signed content for
 * Validate, which returns a JSON list with one XMLSignatureInfo entry per signature found.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using FirmaXadesNet;
using System.Collections;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using System.Collections.Generic;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature.Parameters;
using FirmaXadesNet.Upgraders;
using FirmaXadesNet.Upgraders.Parameters;
using FirmaXadesNet.Clients;
using Microsoft.Xades;
using FirmaXadesNet.Signature;
using FirmaXadesNet.Utils;
using System.Text;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.X509;
using iText.Commons.Utils;

namespace TalriTro
{
    /// <summary>
    /// Implements methods to sign XML documents with an XadEs signature
    /// </summary>
    public class XadesSigner
    {
        /// <summary>
        /// Internally detached signature
        /// </summary>
        public const int INTERNALLY_DETACHED = 0;

        /// <summary>
        /// hashed content internally detached
        /// </summary>
        public const int HASH_INTERNALLY_DETACHED = 1;

        /// <summary>
        /// Externally detached signature
        /// </summary>
        public const int EXTERNALLY_DETACHED = 2;

        /// <summary>
        /// Enveloped signature
        /// </summary>
        public const int ENVELOPED = 3;

        /// <summary>
        /// Enveloping signature
        /// </summary>
        public const int ENVELOPING = 4;
        

        /// <summary>
        /// XAdEs Xades-T (timestamped)
        /// </summary>
        public const int XADES_T = 0;
        /// <summary>
        /// XAdEs-X-L (long term validation data) signature output format.
        /// </summary>
        public const int Xades_XL = 1;
        /// <summary>
        /// XMLDSig without XAdEs
        /// </summary>
        public const int XMLDSIG = 2;

        /// <summary>
        /// SHA256 with no encryption
        /// </summary>
        public const string SHA256WITHNONE = "http://www.w3.org/2001/04/xmldsig-more#none-sha256";

        /// <summary>
        /// SHA256 with RSA encryption
        /// </summary>
        public const string SHA256WITHRSA = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        /// <summary>
        /// SHA-512 with RSA; ComputeSignature pairs it with the SHA-512 digest method. Every URI
        /// constant here is matched exactly, as a string, against SignatureMethod in
        /// ComputeSignature's switch.
        /// </summary>
        public const string SHA512WITHRSA = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";

        /// <summary>
        /// RSA with MGF1 over SHA-256; ComputeSignature pairs it with the SHA-256 digest method.
        /// </summary>
        public const string SHA256WITHRSAANDMGF1 = "http://www.w3.org/2007/05/xmldsig-more#sha256-rsa-MGF1";

        /// <summary>
        /// ECDSA constants: the digest method chosen in ComputeSignature always has the same hash
        /// size as the method, 256, 384 or 512 bits.
        /// </summary>
        public const string SHA256WITHECDSA = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";

        public const string SHA384WITHECDSA = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384";

        public const string SHA512WITHECDSA = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512";


        /// <summary>
        /// Set only by the filename constructor; Validate prefers it over _document whenever it is
        /// non-empty.
        /// </summary>
        private String _filename;
        /// <summary>
        /// Content to be signed, or an already signed document to validate or patch; null for the
        /// filename and external-URI constructors.
        /// </summary>
        private XmlDocument _document = null;
        /// <summary>
        /// Result of ComputeSignature or UpdateSignature; while it is null, Save does nothing and
        /// the getters return null.
        /// </summary>
        private SignatureDocument _signedDoc = null;
        private X509Certificate2 _certificate;
        /// <summary>
        /// Filled from parameters.SigningDate in ComputeSignature, which takes its value from
        /// DateTime.Now, the local clock.
        /// </summary>
        private DateTime? _signingTime;
        /// <summary>
        /// The three policy fields reach the signature only with INTERNALLY_DETACHED packaging and
        /// only when the identifier is non-empty.
        /// </summary>
        private String _policyId;
        private String _policyHash;
        private String _policyUri;
        private String _digestAlgorithm;
        private String _signatureMethod;
        /// <summary>
        /// Must hold one of the five packaging constants; any other value makes ComputeSignature
        /// throw ArgumentException.
        /// </summary>
        private int _signaturePackaging;
        private String _idToSign;
        /// <summary>
        /// Read only by the EXTERNALLY_DETACHED case of ComputeSignature.
        /// </summary>
        private String _externalContentUri;

        /// <summary>
        /// Creates a XadesSigner instance
        /// </summary>
        /// <param name="cert">X509Certificate of signer</param>
        /// <param name="doc">Document to be signed </param>
        public XadesSigner(X509Certificate2 cert, XmlDocument doc)
        {
            // Overwritten by the ENVELOPED assignment at the end of this constructor, so an
            // instance built from an XmlDocument defaults to enveloped packaging.
            SignaturePackaging = XadesSigner.EXTERNALLY_DETACHED;
            // ComputeSignature sets the digest method from the chosen signature method and does
            // not read this property, so changing it alone has no effect on the signature.
            DigestAlgorithm = FirmaXadesNet.Crypto.DigestMethod.SHA256.URI;
            // The public key's algorithm OID picks the default method: an RSA key gets
            // SHA256withRSA, an EC key gets SHA256withECDSA. The stored URI must equal one of the
            // class constants, or ComputeSignature rejects it.
            if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1") { //RSA
                SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withRSA.URI;
            }
            else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1") { //ECDSA
                SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withECDSA.URI;
            }
            else
            {
                // Any other key algorithm stops construction before the certificate or document is
                // stored.
                throw new Exception("Is not supported public key type");
            }
            // No policy by default; callers set the three policy properties before
            // ComputeSignature to add one.
            PolicyIdentifier = null;
            PolicyHash = null;
            PolicyUri = null;

            Certificate = cert;
            // The XmlDocument is kept by reference, so ComputeSignature saves it as it stands at
            // the time of that call, including later edits.
            _document = doc;
            _filename = null;
            ExternalContentUri = null;
            SignaturePackaging = ENVELOPED;

            // Runs as the last step of every constructor, after all fields are set.
            Authorization.ValidateLicense();
        }

        /// <summary>
        /// Creates a XadesSigner instance
        /// </summary>
        /// <param name="cert">X509Certificate of signer</param>
        /// <param name="docStream">Stream that contains content for creating an XmlDocument to be signed </param>
        public XadesSigner(X509Certificate2 cert, Stream docStream)
        {
            SignaturePackaging = XadesSigner.EXTERNALLY_DETACHED;
            DigestAlgorithm = FirmaXadesNet.Crypto.DigestMethod.SHA256.URI;
            if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
            { //RSA
                SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withRSA.URI;
            }
            else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1")
            { //ECDSA
                SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withECDSA.URI;
            }
            else
            {
                throw new Exception("Is not supported public key type");
            }
            PolicyIdentifier = null;
            PolicyHash = null;
            PolicyUri = null;

            
            Certificate = cert;
            // The XmlDocument is built from the stream here, during construction; ComputeSignature
            // later works only on the resulting _document, not on the stream.
            _document = XMLUtil.LoadDocument(docStream);
            _filename = null;
            ExternalContentUri = null;
            SignaturePackaging = ENVELOPED;

            Authorization.ValidateLicense();
        }

        /// <summary>
        /// Creates a XadesSigner instance 
        /// </summary>
        /// <param name="cert">X509Certificate of signer</param>
        /// <param name="externalContentUri">URI of content to be signed</param>
        public XadesSigner(X509Certificate2 cert, String externalContentUri)
        {
            SignaturePackaging = XadesSigner.EXTERNALLY_DETACHED;
            DigestAlgorithm = FirmaXadesNet.Crypto.DigestMethod.SHA256.URI;
            if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
            { //RSA
                SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withRSA.URI;
            }
            else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1")
            { //ECDSA
                SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withECDSA.URI;
            }
            else
            {
                throw new Exception("Is not supported public key type");
            }
            PolicyIdentifier = null;
            PolicyHash = null;
            PolicyUri = null;

            Certificate = cert;
            _document = null;
            _filename = null;
            // _document stays null here, so switching SignaturePackaging to any value other than
            // EXTERNALLY_DETACHED leaves ComputeSignature with no document to save.
            ExternalContentUri = externalContentUri;
            // Unlike the document constructors, this one keeps the detached default, because there
            // is no in-memory content to envelop.
            SignaturePackaging = XadesSigner.EXTERNALLY_DETACHED;
            
            Authorization.ValidateLicense();
        }

        /// <summary>
        /// Creates a XadesSigner instance from an signed xml file
        /// </summary>
        /// <param name="filename">Stored filename of a signed XML file</param>
        public XadesSigner(String filename)
        {
            // Certificate and methods stay unset; Validate reads _filename, so that is the method
            // this instance can use.
            this._filename = filename;
            this._document = null;

            Authorization.ValidateLicense();
        }

        /// <summary>
        /// Creates a XadesSigner instance from an signed document 
        /// </summary>
        /// <param name="document">XmlDocument instance</param>
        public XadesSigner(XmlDocument document)
        {
            // UpdateSignature and Validate both fall back to this document when no signature has
            // been computed on the instance.
            this._document = document;
            this._filename = null;

            Authorization.ValidateLicense();
        }

        /// <summary>
        /// Gets/sets a X509Certificate signer
        /// </summary>
        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            // Private setter: the signer certificate is fixed at construction and passed to the
            // Signer in ComputeSignature.
            private set { _certificate = value; }
        }


        /// <summary>
        /// Gets a signing time in GMT
        /// </summary>
        public DateTime? SigningTime
        {
            get { return _signingTime; }
            // Written only by ComputeSignature, before the library signs.
            private set { _signingTime = value; }
        }

        /// <summary>
        /// XAdES policy identifier
        /// </summary>
        public String PolicyIdentifier
        {
            get { return _policyId; }
            set { _policyId = value; }
        }

        /// <summary>
        /// XAdES policy hash
        /// </summary>
        public String PolicyHash
        {
            get { return _policyHash; }
            set { _policyHash = value; }
        }

        /// <summary>
        /// XAdES policy uri
        /// </summary>
        public String PolicyUri
        {
            get { return _policyUri; }
            set { _policyUri = value; }
        }

        /// <summary>
        /// Gets/Sets digest algorithm used for computing digest value of signed document
        /// </summary>
        public String DigestAlgorithm
        {
            get { return _digestAlgorithm; }
            set { _digestAlgorithm = value; }
        }

        /// <summary>
        /// Gets/Sets signature method for cryptographic signature algorithm
        /// <example>Ex: SignatureMethod.RSAwithSHA256</example>
        /// </summary>
        public String SignatureMethod
        {
            get { return _signatureMethod; }
            // Compared exactly against the class URI constants. Null or empty skips the mapping in
            // ComputeSignature, leaving the library's default method and a null preSignKey.
            set { _signatureMethod = value; }
        }

        /// <summary>
        /// Gets/sets signature packaging
        /// <see cref="XadesSigner.INTERNALLY_DETACHED" />
        /// <see cref="XadesSigner.ENVELOPED"/>
        /// <see cref="XadesSigner.ENVELOPING"/>
        /// </summary>
        public int SignaturePackaging
        {
            get { return _signaturePackaging; }
            // Not checked here; an unsupported value fails only when ComputeSignature runs.
            set { _signaturePackaging = value; }
        }

        /// <summary>
        /// Get/Sets element id to sign for generating XadES signature.
        /// If ElementIdToSign is null, entire XmlDocument would be signed.
        /// </summary>
        public String ElementIdToSign
        {
            get { return _idToSign; }
            set { _idToSign = value; }
        }

        /// <summary>
        /// Gets/sets external content URI
        /// (just for SignaturePackaging.EXTERNALLY_DETACHED)
        /// </summary>
        public String ExternalContentUri
        {
            get { return _externalContentUri; }
            // Private setter: only the external-URI constructor gives it a value.
            private set { _externalContentUri = value; }
        }

        /// <summary>
        /// Computes signature value for XadES signature
        /// </summary>
        public void ComputeSignature()
        {
            // Declared outside the try block so the finally block can delete whatever temporary
            // file was created.
            string tempContentFile = null;
            try
            {
                //create parameters for signature
                XadesService xadesService = new XadesService();
                SignatureParameters parameters = new SignatureParameters();
                // Local DateTime.Now; the same value is later copied to SigningTime, so both
                // always agree.
                parameters.SigningDate = DateTime.Now;
                AsymmetricAlgorithm preSignKey = null;
                // An empty SignatureMethod bypasses the switch entirely, so no method-related
                // exception can come from here.
                if (!string.IsNullOrEmpty(SignatureMethod))
                {
                    // Each case sets the signature and digest methods together, so the digest
                    // always follows the signature hash. For example, SHA384WITHECDSA yields
                    // SHA384withECDSA and DigestMethod.SHA384.
                    switch (SignatureMethod)
                    {
                        case XadesSigner.SHA256WITHNONE:
                            parameters.SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withNONE;
                            parameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256; 
                            // Only the none-sha256 method supplies a key object to Signer. For
                            // every other method, preSignKey stays null when it is passed to the
                            // Signer.
                            preSignKey = new PreSignKey(Certificate);
                            break;
                        case XadesSigner.SHA256WITHRSA:
                            parameters.SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA256withRSA;
                            parameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA256; 
                            break;
                        case XadesSigner.SHA512WITHRSA:
                            parameters.SignatureMethod = FirmaXadesNet.Crypto.SignatureMethod.SHA512withRSA;
                            parameters.DigestMethod = FirmaXadesNet.Crypto.DigestMethod.SHA512;
                            break;
                        case XadesSigner.SHA256WITHRSAANDMGF1:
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
                            // An unknown URI throws before any temporary file exists, so the
                            // finally block has nothing to delete.
                            throw new ArgumentException("Error trying to generate XadES signature, the method is not expected");                            
                    }
                }
                // Packaging decides whether the content reaches the library through a temporary
                // file or, for EXTERNALLY_DETACHED, only as a URI.
                switch (SignaturePackaging)            
                {
                    case XadesSigner.INTERNALLY_DETACHED: 
                        {
                            //create temp file with content
                            if (!String.IsNullOrEmpty(PolicyIdentifier))
                            {
                                // Policy information is attached only in this case; every other
                                // packaging ignores the three policy properties.
                                parameters.SignaturePolicyInfo = new SignaturePolicyInfo()
                                {
                                    PolicyIdentifier = PolicyIdentifier,
                                    PolicyHash = PolicyHash,
                                    PolicyUri = PolicyUri
                                };
                            }

                            parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.INTERNALLY_DETACHED;
                            parameters.DataFormat = new DataFormat()
                            {
                                MimeType = "text/xml"
                            };

                            // GetTempFileName creates an empty file, and Save overwrites it with
                            // the current document. It is reopened for Sign below and removed in
                            // the finally block.
                            tempContentFile = Path.GetTempFileName();
                            _document.Save(tempContentFile);
                        }
                        break;

                    case XadesSigner.HASH_INTERNALLY_DETACHED:
                        {
                            //create temp file with content
                            parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.HASH_INTERNALLY_DETACHED;
                            // Declares text/xml with the description "none"; no policy is attached
                            // here, even if one is set.
                            parameters.DataFormat = new DataFormat()
                            {
                                MimeType = "text/xml",
                                Description = "none"
                            };
                            tempContentFile = Path.GetTempFileName();
                            _document.Save(tempContentFile);
                            
                        }
                        break;
                    case XadesSigner.EXTERNALLY_DETACHED:
                        // No temporary file is made, so tempContentFile stays null; Sign later
                        // receives a null stream, and the finally block skips deletion.
                        parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.EXTERNALLY_DETACHED;
                        parameters.ExternalContentUri = ExternalContentUri;
                        break;
                    case XadesSigner.ENVELOPED:
                        {   
                            // Enveloped and enveloping packaging follow the same temporary-file
                            // path; only the library packaging value differs.
                            parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.ENVELOPED;
                            tempContentFile = Path.GetTempFileName();
                            _document.Save(tempContentFile);
                            
                        }
                        break;
                    case XadesSigner.ENVELOPING:
                        {
                            parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.ENVELOPING;
                            tempContentFile = Path.GetTempFileName();
                            _document.Save(tempContentFile);
                            
                        }
                        break;
                    default:
                        throw new ArgumentException("Error trying to generate XadES signature, invalid value for signature packaging");
                        
                }

                // Passed on unchanged, including null.
                parameters.ElementIdToSign = ElementIdToSign;

                // Recorded before signing: if Sign throws, SigningTime already holds the new time
                // while _signedDoc keeps its previous value.
                SigningTime = parameters.SigningDate;

                // The Signer is disposed when this block ends, after Sign has returned. preSignKey
                // is non-null only for the none-sha256 method.
                using (var signer = new FirmaXadesNet.Crypto.Signer(Certificate, preSignKey))
                {
                    parameters.Signer = signer;
                    // Branches on the library enum set above, so the null-stream call matches
                    // exactly the case that created no temporary file.
                    if (parameters.SignaturePackaging != FirmaXadesNet.Signature.Parameters.SignaturePackaging.EXTERNALLY_DETACHED)
                    {
                        // FileMode.Open reads the file just written. The using block closes it
                        // before the finally block runs, which lets File.Delete remove it.
                        using (FileStream fs = new FileStream(tempContentFile, FileMode.Open))
                        {
                            _signedDoc = xadesService.Sign(fs, parameters);
                        }
                    }
                    else {
                        _signedDoc = xadesService.Sign(null, parameters);
                    }
                }
            }
            finally
            {
                // Runs on success and on failure; the path is null for external content or when an
                // exception came before a file was created.
                if (tempContentFile != null)
                {
                    File.Delete(tempContentFile);
                }
            }
        }

        /// <summary>
        /// Extends a signature from Xades-T to Xades-XL
        /// </summary>
        /// <param name="tsaUrl">URL of TSA service</param>
        /// <param name="OCSPUrl">URL of OCSP service</param>
        /// <param name="xadesFormat">XadES Format: Xades-T, otherwise Xades-XL</param>
        public void ExtendXades(string tsaUrl = "http://tsa.ca.gov.vn", string OCSPUrl = "http://ocsp.ca.gov.vn", int xadesFormat = XADES_T)
        {
            // Extension needs a signature made on this instance by ComputeSignature or set by
            // UpdateSignature.
            if (_signedDoc == null)
            {
                throw new ArgumentNullException("No signature available to extend. Call ComputeSignature() to create a Xades-T signature before");
            }

            if (string.IsNullOrEmpty(tsaUrl))
            {
                throw new ArgumentNullException("URL of the TSA server required to extend the signature");
            }

            // Any value other than XADES_T selects XL4; for example, both Xades_XL (1) and XMLDSIG
            // (2) give SignatureFormat.XL4.
            SignatureFormat signatureFormat = (xadesFormat == XADES_T) ? SignatureFormat.T : SignatureFormat.XL4; 

            UpgradeParameters parameters = new UpgradeParameters();
            // With a URL given, that single OCSP responder is used and the certificate's own OCSP
            // URL is turned off; an empty URL leaves the upgrade parameters at their defaults.
            if (!string.IsNullOrEmpty(OCSPUrl))
            {
                parameters.GetOcspUrlFromCertificate = false;
                parameters.OCSPServers.Add(new OcspServer(OCSPUrl));
            }
            // The TSA URL was checked non-empty above, so a time-stamp client is always
            // configured.
            parameters.TimeStampClient = new TimeStampClient(tsaUrl);

            // No new value is assigned to _signedDoc; the upgrade works on the object passed in.
            new XadesUpgraderService().Upgrade(_signedDoc, signatureFormat, parameters);
        }

        /// <summary>
        /// Gets the XmlElement defined an attribute having the given name and the given value.
        /// This nodeName is selected from these values {such as, ds:Signature, ds:SignedInfo, ds:SignatureValue}
        /// </summary>
        /// <param name="doc">XmlDocument object</param>
        /// <param name="attrValue">value of the Id attribute of the element</param>
        /// <returns></returns>
        private XmlNode GetXmlElementById(XmlDocument doc, String attrValue)
        {
            XmlNode sigElem = null;
            // A null document returns null without searching.
            if (doc != null)
            {
                XmlNamespaceManager nsManager = new XmlNamespaceManager(doc.NameTable);
                nsManager.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
                List<String> listSupportedNodeTypes = new List<string>() { "ds:Signature", "ds:SignedInfo", "ds:SignatureValue" };
                // The three element names are tried in fixed order, and the first match wins. For
                // example, a ds:Signature and a ds:SignatureValue sharing one Id resolve to the
                // ds:Signature.
                foreach (String typeOfNode in listSupportedNodeTypes)
                {
                    // The "as XmlElement" cast turns a matched non-element node into null, so the
                    // search continues with the next name.
                    sigElem = doc.SelectSingleNode(String.Format("//{0}[@Id = '{1}']", typeOfNode, attrValue), nsManager) as XmlElement;
                    if (sigElem != null) break;
                }
            }
            return sigElem;
        }

        /// <summary>
        /// Updates the raw signature with a hmac value into current signed XML Document.
        /// </summary> 
        /// <param name="signatureValueId">id of SignatureValue element</param>
        /// <param name="signature">digital signature value</param>
        public void UpdateSignature(String signatureValueId, byte[] signature)
        {
            // Looks the element up in the document signed by ComputeSignature on this instance,
            // else in _document, the signed XmlDocument this instance was created from.
            // signatureValueId must name an existing element, or node is null here.
            XmlDocument document = _signedDoc?.Document ?? _document;
            XmlNode node = GetXmlElementById(document, signatureValueId);
            // The raw bytes become the element's Base64 text; for example, 3 bytes become 4
            // characters and 64 bytes become 88.
            node.InnerText = Convert.ToBase64String(signature);
            // Reset before reloading, so if no loaded signature matches the id, _signedDoc is this
            // empty object rather than null, and Save and the getters act on it.
            _signedDoc = new SignatureDocument();
            XadesService xadesService = new XadesService();
            // Reloads from the modified document, so the chosen SignatureDocument carries the new
            // signature value.
            SignatureDocument[] listSignatures = xadesService.Load(document);
            foreach (SignatureDocument sig in listSignatures)
            {
                // The signature is matched by SignatureValueId; the first match ends the search.
                if (sig.XadesSignature.SignatureValueId == signatureValueId)
                {
                    _signedDoc = sig;
                    break;
                }
            }
        }

        /// <summary>
        /// Saves the signed XML document to a file path
        /// </summary>
        /// <param name="fileName">path of file</param>
        public void Save(String fileName)
        {            
            // Does nothing when no signature has been computed or loaded; no file is written.
            if (_signedDoc != null)
            {
                _signedDoc.Save(fileName);
            }
        }

        /// <summary>
        /// Gets an output representation of XML document
        /// </summary> 
        public SignedXml GetSignedXml()
        {
            if (_signedDoc != null)
            {
                // The library's XadesSignature is returned as a SignedXml, the same object the
                // other getters read.
                return _signedDoc.XadesSignature;
            }
            return null;
        }

        public String GetOuterXml()
        {
            return null;
        }

        /// <summary>
        /// Gets a signature value of this XML document
        /// <example> Example: get SignatureValue for HMAC signature </example>
        /// </summary>
        public byte[] GetSignatureValue()
        {
            if (_signedDoc != null)
            {
                // Raw bytes of the signature value, for example to be signed externally and
                // written back with UpdateSignature.
                return _signedDoc.XadesSignature.SignatureValue;
            }
            return null;
        }

        /// <summary>
        /// Gets the id of the SignatureValue element of this XML document
        /// </summary>
        public String GetSignatureValueId()
        {
            if (_signedDoc != null)
            {
                // This id is the value UpdateSignature expects to locate the element.
                return _signedDoc.XadesSignature.SignatureValueId;
            }
            return null;
        }


        /// <summary>
        /// Validates XML Signature (signed document)
        /// </summary>
        public string Validate()
        {

            XadesService xadesService = new XadesService();
            SignatureDocument[] listSignatures = null;
            // A non-empty filename takes precedence; _document is loaded only when no filename is
            // set.
            if (!String.IsNullOrEmpty(_filename))
            {
                listSignatures = xadesService.Load(_filename);
            }
            else
            {
                if (_document != null)
                {
                    listSignatures = xadesService.Load(_document);
                }
            }


            List<XMLSignatureInfo> listInfos = new List<XMLSignatureInfo>();
            // Each signature in the loaded content yields exactly one info entry, in load order.
            foreach (SignatureDocument sig in listSignatures)
            {
                XMLSignatureInfo info = new XMLSignatureInfo();
                info.SignatureID = sig.XadesSignature.Signature.Id;
                info.SignatureFormat = sig.XadesSignature.SignatureStandard.ToString();

                // The signer certificate is reported as Base64 of its DER bytes.
                info.SignerCertificate = Convert.ToBase64String(sig.XadesSignature.GetSigningCertificate().RawData);
                // DateTime.MinValue stays as a marker when the signature is not XAdES baseline or
                // carries no timestamp.
                info.SigningTime = DateTime.MinValue;
                info.TimeStampValue = DateTime.MinValue;
                info.SignatureMethod = sig.XadesSignature.SignedInfo.SignatureMethod;
                StringBuilder sbValues = new StringBuilder();
                // Baseline XAdES signatures get XMLDSig, XAdES and timestamp checks; any other
                // standard gets only CheckSignature.
                if (sig.XadesSignature.SignatureStandard == KnownSignatureStandard.XadesBaseline)
                {
                    info.SigningTime = sig.XadesSignature.XadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime;
                    try
                    {
                        bool verify = sig.XadesSignature.CheckXmldsigSignature();
                        // The status starts from the XMLDSig result. Later checks can only set it
                        // to false, so it ends true only when every check passes.
                        info.ValidationStatus = verify;
                        if (!verify)
                        {
                            sbValues.Append("Checking Xmldsig signature fail;");
                        }
                    }
                    catch (Exception ex)
                    {
                        info.ValidationStatus = false;
                        sbValues.Append(String.Format("Checking Xmldsig signature: {0}", ex.Message));
                    }

                    // Runs even when the XMLDSig check failed; messages build up in sbValues, each
                    // ending with a semicolon or period.
                    if (!sig.XadesSignature.XadesCheckSignature(XadesCheckSignatureMasks.All))
                    {
                        info.ValidationStatus = false;
                        sbValues.Append("Validation of the certification path for a certificate fail;");
                    }

                    // Only the first signature timestamp in the collection is examined.
                    if (sig.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Count > 0)
                    {
                        var signatureTimeStamp = sig.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection[0]; //TimeStamp
                        // EncapsulatedTimeStamp holds CMS SignedData, which BouncyCastle parses
                        // into a time-stamp token.
                        var cmsSignedData = new CmsSignedData(signatureTimeStamp.EncapsulatedTimeStamp.PkiData); //CmsSignedData
                        var timestampToken = new TimeStampToken(cmsSignedData);
                        // The generation time is reported before, and regardless of, the
                        // verification below.
                        info.TimeStampValue = timestampToken.TimeStampInfo.GenTime;
                        var signersCms = cmsSignedData.GetSignerInfos().GetSigners();

                        //getting signer certificate.
                        IX509Store x509Certs = timestampToken.GetCertificates("Collection");
                        Org.BouncyCastle.X509.X509Certificate tsaCertificate = null;

                        // Selects embedded certificates by the issuer and serial number in the
                        // token's SignerID.
                        X509CertStoreSelector timestampSignerId = new X509CertStoreSelector()
                        {
                            Issuer = timestampToken.SignerID.Issuer,
                            SerialNumber = timestampToken.SignerID.SerialNumber
                        };

                        // The first matching certificate is used; with none, TSACertificate stays
                        // unset.
                        IList certificates = new ArrayList(x509Certs.GetMatches(timestampSignerId));
                        if (certificates.Count > 0)
                        {
                            tsaCertificate = (Org.BouncyCastle.X509.X509Certificate)certificates[0];
                            info.TSACertificate = Convert.ToBase64String(tsaCertificate.GetEncoded());
                        }                            

                        //Checking the timestamped value
                        foreach (Org.BouncyCastle.Cms.SignerInformation signer in signersCms)
                        {

                            // Only the first SignerInfo is checked, because both paths break after
                            // one pass. If the token embeds no certificate matching its SignerID,
                            // tsaCertificate is still null and this check fails.
                            if (tsaCertificate != null && signer.Verify(tsaCertificate)) break;
                            info.ValidationStatus = false;
                            sbValues.Append("Validation the timestamped value fail.");
                            break;
                        }
                        //Verify timestamp in value attribute
                        byte[] saveTimestampHash = timestampToken.TimeStampInfo.GetMessageImprintDigest();
                        // The digest algorithm is taken from the token's hash OID, so both sides
                        // of the comparison use the same algorithm.
                        FirmaXadesNet.Crypto.DigestMethod tsaDigestMethod = FirmaXadesNet.Crypto.DigestMethod.GetByOid(timestampToken.TimeStampInfo.HashAlgorithm.Algorithm.Id);
                        System.Security.Cryptography.Xml.Transform transform = null;
                        // The timestamp's own canonicalization method is used when present;
                        // otherwise inclusive C14N is the default.
                        if (signatureTimeStamp.CanonicalizationMethod != null)
                        {
                            transform = System.Security.Cryptography.CryptoConfig.CreateFromName(signatureTimeStamp.CanonicalizationMethod.Algorithm) as System.Security.Cryptography.Xml.Transform;
                        }
                        else
                        {

                            transform = new XmlDsigC14NTransform();
                        }

                        ArrayList includedElements = new ArrayList();
                        includedElements.Add("ds:SignatureValue");

                        byte[] computedhashValue = DigestUtil.ComputeHashValue(XMLUtil.ComputeValueOfElementList(sig.XadesSignature, includedElements, transform), tsaDigestMethod);

                        // BouncyCastle's Arrays.AreEqual compares both byte arrays by length and
                        // content.
                        if (!Arrays.AreEqual(saveTimestampHash, computedhashValue))
                        {
                            info.ValidationStatus = false;
                            sbValues.Append("Verifying that timestamp is bound to its signature fail.");
                        }
                    }
                    // Details are set only in this branch; an empty string means every baseline
                    // check passed.
                    info.ValidationDetails = sbValues.ToString();
                }
                else
                {
                    try
                    {
                        // Non-baseline signatures use the library's CheckSignature result
                        // directly, with a fixed message for success or failure.
                        info.ValidationStatus = sig.XadesSignature.CheckSignature();
                        if (info.ValidationStatus == true)
                        {
                            info.ValidationDetails = "Signature validation - Success";
                        }
                        else
                        {
                            info.ValidationDetails = "Signature validation - Fail";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception during the check counts as a failed validation, and its
                        // message goes into the details.
                        info.ValidationStatus = false;
                        info.ValidationDetails = string.Format("Signature validation - Fail: {0}", ex.Message);
                    }
                }
                listInfos.Add(info);
            }

            // The whole list, one entry per signature, is returned as a single JSON string.
            return JsonUtil.SerializeToString(listInfos);

        }
        
    }
    
}
