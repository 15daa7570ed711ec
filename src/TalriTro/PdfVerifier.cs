/*
 * Checks every signature in one PDF file and returns one PdfSignatureInfo per signature. The
 * public VerifySignature() opens the file, walks the signature names from last to first, and for
 * each calls the private VerifySignature(name, perms). That call checks integrity, timestamp and
 * permissions, and it may swap pdfDoc, acroForm and signUtils to an extracted revision. The loop
 * then checks the signer and TSA certificate chains with CertChecker, using DSS CRLs, OCSP
 * responses and certificates read through dssDict. It restores the full document before the next
 * name. The fields are shared working state, so one instance should run one verification at a
 * time.
 */
using iText.Signatures;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using iText.Forms;
using iText.Kernel.Geom;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Tsp;
using Lookup;

namespace TalriTro
{
    /// <summary>
    /// This class is used for verifying PDF signatures
    /// </summary>
    public class PdfVerifier
    {
        // Object PDF input
        private string input;

        // PDF document
        private PdfDocument pdfDoc;

        // Acroform
        private PdfAcroForm acroForm;

        // Dss dictionary
        private PdfDictionary dssDict;

        // SignatureUtil
        private SignatureUtil signUtils;

        // Pkcs7 format
        private PdfPKCS7 _pkcs7;

        // is check all revisions
        private bool _isCheckAllRevisions = false;

        // is check online
        private bool _isOnlineCheck = false;

        // is check OCSP
        private bool _isOcspCheck = false;

        // list crl urls
        private string[] _crlUrls;

        // list extra store
        private X509Certificate[] _extraStore;

        /// <summary>
        /// Creates a verifier for the given PDF file
        /// </summary>
        public PdfVerifier(string pdf)
        {
            // Each flag is read from IntegerLookup, and any nonzero value means enabled. The
            // all-revisions flag is overwritten for every signature by the loop in
            // VerifySignature(), so only the online and OCSP settings outlast construction.
            _isCheckAllRevisions = IntegerLookup.GetValue(2136) != 0;
            _isOnlineCheck = IntegerLookup.GetValue(2140) != 0;
            _isOcspCheck = IntegerLookup.GetValue(2144) != 0;
            input = pdf;
            // This runs after the fields are set. If it throws, no verifier is returned.
            Authorization.EnsureAuthorized();
        }

        /// <summary>
        /// Setting online checking certificate revocation list
        /// </summary>
        public bool OnlineCheckingAllowed {
            get {
                return _isOnlineCheck;
            }
            set {
                // The value is copied into each CertChecker built in VerifySignature(), so it must
                // be set before that call to take effect.
                _isOnlineCheck = value;
            }
        }

        /// <summary>
        /// Setting online checking certificate revocation list by OCSP
        /// </summary>
        public bool OCSPCheckingAllowed {
            get {
                return _isOcspCheck;
            }
            set {
                // Like OnlineCheckingAllowed, this is read only when the CertChecker instances are
                // built.
                _isOcspCheck = value;
            }
        }

        /// <summary>
        /// Set list crl url offline
        /// </summary>
        public string[] CrlURLs {
            get {
                return _crlUrls;
            }
            set {
                _crlUrls = value;
            }
        }

        /// <summary>
        /// Set extra certificates used for checking
        /// </summary>
        public X509Certificate[] ExtraStore {
            get {
                return _extraStore;
            }
            set {
                // When non-null, the same array is given to both the signer and the TSA
                // CertChecker for each signature.
                _extraStore = value;
            }
        }

        /// <summary>
        /// Read (fetch) CRLs of validated certificates 
        /// </summary>
        private IList<X509Crl> GetDSSCrls()
        {
            // dssDict is assigned inside the private VerifySignature(), so this must run after it.
            // An absent DSS dictionary or CRLs entry yields an empty list, not null.
            IList<X509Crl> crls = new List<X509Crl>();
            if (dssDict == null)
                return crls;

            PdfArray crlArray = dssDict.GetAsArray(PdfName.CRLs);
            if (crlArray == null)
                return crls;

            for (int idx = 0; idx < crlArray.Size(); idx ++)
            {
                PdfStream stream = crlArray.GetAsStream(idx);
                // Each array element is parsed as one CRL. A parse error propagates and ends the
                // checks for the current signature.
                crls.Add(new X509CrlParser().ReadCrl(new MemoryStream(stream.GetBytes())));
            }

            return crls;
        }

        /// <summary>
        /// Read (fetch) OCSP responses of validated certificates 
        /// </summary>
        private IList<BasicOcspResp> GetDSSOCSPs()
        {
            // An absent DSS dictionary or OCSPs entry gives an empty list.
            IList<BasicOcspResp> ocsps = new List<BasicOcspResp>();
            if (dssDict == null)
                return ocsps;

            PdfArray ocspArray = dssDict.GetAsArray(PdfName.OCSPs);
            if (ocspArray == null)
                return ocsps;

            for (int idx = 0; idx < ocspArray.Size(); idx ++)
            {
                PdfStream stream = ocspArray.GetAsStream(idx);
                byte[] data = stream.GetBytes();
                OcspResp ocspResp;
                try
                {
                    ocspResp = new OcspResp(data);
                }
                catch (System.IO.IOException e)
                {
                    // Parse failures are rethrown as GeneralSecurityException. The caller's catch
                    // then records only the message under SIGNATURE_INTEGRITY.
                    throw new Org.BouncyCastle.Security.GeneralSecurityException(e.Message);
                }

                // Responses whose status is not Successful are skipped without error, so the list
                // can be shorter than the DSS array.
                if (ocspResp.Status == OcspRespStatus.Successful)
                {
                    try
                    {
                        // The response object is cast to BasicOcspResp, which is the form
                        // CertChecker.SetOCSPs receives.
                        ocsps.Add((BasicOcspResp)ocspResp.GetResponseObject());
                    }
                    catch (OcspException ex)
                    {
                        throw new Org.BouncyCastle.Security.GeneralSecurityException(ex.ToString());
                    }
                }
            }

            return ocsps;

        }

        /// <summary>
        /// Read (fetch) certificates of validated certificates 
        /// </summary>
        private IList<X509Certificate> GetDSSCertificates()
        {
            IList<X509Certificate> certs = new List<X509Certificate>();

            if (dssDict == null)
                return certs;

            PdfArray dssCerts = dssDict.GetAsArray(PdfName.Certs);
            // An empty Certs array is treated the same as a missing one.
            if(dssCerts == null || dssCerts.IsEmpty())
                return certs;

            for (int idx = 0; idx < dssCerts.Size(); idx ++)
            {
                PdfStream stream = dssCerts.GetAsStream(idx);
                byte[] data = stream.GetBytes();
                // A new parser is made for each element, and each stream must hold exactly one
                // certificate.
                X509CertificateParser cf = new X509CertificateParser();
                try
                {
                    certs.Add(cf.ReadCertificate(data));
                }
                catch (System.IO.IOException e)
                {
                    throw new Org.BouncyCastle.Security.GeneralSecurityException(e.Message);
                }
            }

            return certs;
        }

        /// <summary>
        /// To compare the issuer of the certificate with the issuer of the signature, and also compare the serial number.
        /// </summary>
        private static X509Certificate GetCertificateBySignerID(SignerInformation si, IX509Store certs)
        {
            // Finds a certificate by the issuer and serial number taken from the signer ID. It
            // returns the first match in store order, or null when none matches.
            X509Certificate cert = null;
            X509CertStoreSelector selector = new X509CertStoreSelector();
            selector.Issuer = ((X509CertStoreSelector)si.SignerID).Issuer;
            selector.SerialNumber = ((X509CertStoreSelector)si.SignerID).SerialNumber;
            // The matches are copied into an ArrayList so the first one can be taken by index.
            System.Collections.IList list = new System.Collections.ArrayList(certs.GetMatches(selector));

            if (list.Count > 0)
            {
                cert = (X509Certificate)list[0];
            }

            return cert;
        }

        /// <summary>
        /// Verify the signature by is verification level
        /// </summary>
        private PdfSignatureInfo VerifySignature(string sigName, SignaturePermissions perms)
        {
            PdfSignatureInfo info = new PdfSignatureInfo();

            // Set name signature
            info.SignatureName = sigName;

            // Set signature covering whole document
            info.CoverWholeDocument = signUtils.SignatureCoversWholeDocument(sigName);

            // Check DSS dictionary in catalog to check doc cert signature
            dssDict = pdfDoc.GetCatalog().GetPdfObject().GetAsDictionary(PdfName.DSS);

            // Messages from all checks below collect here and are stored as one
            // SIGNATURE_INTEGRITY entry at the end, only if any were added.
            StringBuilder verifyLog = new StringBuilder();

            // Read data signature
            if (_isCheckAllRevisions)
            {
                // We just read data signature
                if (info.CoverWholeDocument == false && dssDict == null)
                    verifyLog.Append("Doc has changed after signed! ");

                // In all-revisions mode the signature is read from the full document. It is
                // flagged as changed only when it does not cover the whole file and the catalog
                // has no DSS dictionary.
                _pkcs7 = signUtils.ReadSignatureData(sigName);
            }
            else
            {
                // We extract the revision covered by the signature
                PdfReader reader = new PdfReader(signUtils.ExtractRevision(sigName));
                // pdfDoc, acroForm and signUtils now refer to the extracted revision, which stays
                // open until VerifySignature() closes it and points them back at the full document.
                pdfDoc = new PdfDocument(reader);
                // dssDict was read above, before this swap, so the DSS data always comes from the
                // full document. The form and signature helpers are now bound to the revision, and
                // the flag comes from IntegerLookup.
                acroForm = PdfAcroForm.GetAcroForm(pdfDoc, IntegerLookup.GetValue(2032) != 0);
                signUtils = new SignatureUtil(pdfDoc);
                _pkcs7 = signUtils.ReadSignatureData(sigName);

                // The coverage check now runs against the extracted revision, not the full file.
                if (signUtils.SignatureCoversWholeDocument(sigName) == false)
                    verifyLog.Append("Doc was changed after signed.");
            }

            // Check data signature
            try
            {
                // A failing or throwing integrity check is only logged into verifyLog. The
                // remaining fields are still filled in.
                if (_pkcs7.VerifySignatureIntegrityAndAuthenticity() == false)
                    verifyLog.Append("Sigature integrity is not correct. ");
            }
            catch (Exception ex)
            {
                verifyLog.Append(string.Format("Checking signature integrity error: {0}", ex.Message));
                // The exception is also written out through Utils.WriteLog, with a flag read from
                // IntegerLookup.
                Utils.WriteLog(ex, IntegerLookup.GetValue(2036) != 0);
            }            

            // Check if is timestamp signature
            info.IsTsp = _pkcs7.IsTsp();

            // Ok we read visible signature
            IList<PdfWidgetAnnotation> widgets = acroForm.GetField(sigName).GetWidgets();

            // Only the first widget gives the page and position. An invisible signature with no
            // widgets leaves Page and Position unset.
            if (widgets != null)
            {
                if (widgets.Count > 0)
                {
                    Rectangle rec = widgets[0].GetRectangle().ToRectangle();

                    // save page and position of sign
                    info.Page = pdfDoc.GetPageNumber(widgets[0].GetPage());
                    // Position is left, top, width, height. For example, a rectangle at x 50, y
                    // 700, width 200, height 50 gives {50, 750, 200, 50}, since the top is y plus
                    // height.
                    info.Position = new float[]{ rec.GetLeft(),
                                              rec.GetTop(),
                                              rec.GetWidth(),
                                              rec.GetHeight()};
                }
            }

            // Verify digest algorithm
            info.DigestAlgorithm = _pkcs7.GetDigestAlgorithm();

            // Verify signature algorithm
            info.EncryptionAlgorithm = _pkcs7.GetEncryptionAlgorithm();

            // Verify filter subtype
            info.FilterSubtype = _pkcs7.GetFilterSubtype().ToString();

            // Get signer certificate
            info.SignerCertificate = _pkcs7.GetSigningCertificate().GetEncoded();

            // Now let's log the signer certificate
            info.SignerName = new CertInfo(info.SignerCertificate).ToString();

            // Sign date, timestamp date
            info.SignDate = _pkcs7.GetSignDate().ToLocalTime();
            // Timestamp fields are filled in only when the PKCS#7 carries a timestamp token.
            // Otherwise the UNDEFINED sentinel is stored in the else branch.
            if (TimestampConstants.UNDEFINED_TIMESTAMP_DATE != _pkcs7.GetTimeStampDate())
            {
                info.TimestampDate = _pkcs7.GetTimeStampDate().ToLocalTime();
                // this is the tsa info
                Org.BouncyCastle.Tsp.TimeStampToken timeStampToken = _pkcs7.GetTimeStampToken();
                // When the token names no TSA, an empty string is stored instead of null.
                info.TimestampService = (timeStampToken.TimeStampInfo.Tsa == null) ? "" : timeStampToken.TimeStampInfo.Tsa.ToString();

                // get tsa certificate signer
                System.Collections.ICollection signers = timeStampToken.ToCmsSignedData().GetSignerInfos().GetSigners();
                IX509Store x509Certs = timeStampToken.GetCertificates("Collection");
                // Both paths break, so only the first signer of the timestamp token is examined.
                // TSACertificate is set before verification, so it is stored even if verification
                // fails.
                foreach (SignerInformation signerInfo in signers)
                {
                    X509Certificate tsaCert = GetCertificateBySignerID(signerInfo, x509Certs);
                    info.TSACertificate = tsaCert.GetEncoded();
                    if (signerInfo.Verify(tsaCert))
                        break;
                    verifyLog.Append("Timestamp certificate is not verified! ");
                    break;
                }

                // only check timestamp imprint if this is not a document timestamp
                if (_pkcs7.IsTsp() == false)
                {
                    // This is skipped when the signature is itself a document timestamp. In that
                    // case only the token signer check above applies.
                    if (_pkcs7.VerifyTimestampImprint() == false)
                        verifyLog.Append("Timestamp imprint is not verified.");
                }
            }
            else
            {
                // The sentinel is stored so that the caller can detect it and fall back to the
                // signing date.
                info.TimestampDate = TimestampConstants.UNDEFINED_TIMESTAMP_DATE;
            }

            // Set pkcs7 location
            info.Location = _pkcs7.GetLocation();

            // Set reason sign
            info.Reason = _pkcs7.GetReason();

            // Dict signature
            PdfDictionary sigDict = signUtils.GetSignatureDictionary(sigName);
            // ContactInfo is set only when the dictionary has that entry.
            PdfString contact = sigDict.GetAsString(PdfName.ContactInfo);

            if (null != contact)
            {
                info.ContactInfo = contact.ToUnicodeString();
            }

            // Level signature
            perms = new SignaturePermissions(sigDict, perms);
            // The permissions object is built from the signature dictionary and the perms value
            // passed in. The new object stays local to this call.
            info.IsCertification = perms.IsCertification();
            info.IsFillInAllowed = perms.IsFillInAllowed();
            info.IsAnnotationsAllowed = perms.IsAnnotationsAllowed();

            // logging verify
            if (verifyLog.Length > 0)
            {
                // One entry holds all collected messages, for example both the change notice and
                // the integrity failure.
                info.GetSignatureValidity().Add(PdfSignatureValidity.SIGNATURE_INTEGRITY, verifyLog.ToString());
            }

            // return sig info
            return info;
        }

        /// <summary>
        /// Verification of signatures
        /// </summary>
        public List<PdfSignatureInfo> VerifySignature()
        {
            // fullDocument is disposed when the method returns. pdfDoc is the same
            // instance, except while an older signature's revision is read.
            using (PdfDocument fullDocument = pdfDoc = new PdfDocument(new PdfReader(input)))
            {
                // Both the close-reader and the AcroForm flags come from IntegerLookup values.
                pdfDoc.SetCloseReader(IntegerLookup.GetValue(2080) != 0);
                acroForm = PdfAcroForm.GetAcroForm(pdfDoc, IntegerLookup.GetValue(2084) != 0);
                signUtils = new SignatureUtil(pdfDoc);
                SignaturePermissions perms = null;
                IList<string> names = signUtils.GetSignatureNames();

                List<PdfSignatureInfo> infos = new List<PdfSignatureInfo>();

                // Names are walked from last to first, and only the first pass has
                // _isCheckAllRevisions set. With three names, k=2 reads the full document and gets
                // the DSS data, while k=1 and k=0 read extracted revisions.
                for (int k = names.Count - 1; k >= 0; k --)
                {
                    string name = names[k];
                    _isCheckAllRevisions = k == names.Count - 1;

                    // The name is set in advance so the entry still carries it if VerifySignature
                    // throws.
                    PdfSignatureInfo pdfInfo = new PdfSignatureInfo();
                    pdfInfo.SignatureName = name;

                    try
                    {
                        // Verify and get signature info
                        pdfInfo = VerifySignature(name, perms);

                        // CRL : certificate revocation List
                        X509CertificateParser cp = new X509CertificateParser();
                        // The chain is validated at the timestamp date when one exists, or else at
                        // the signing date.
                        DateTime validationDate = pdfInfo.TimestampDate;
                        if (TimestampConstants.UNDEFINED_TIMESTAMP_DATE == validationDate)
                            validationDate = pdfInfo.SignDate;

                        // list of CRL
                        IList<X509Crl> crls = GetDSSCrls();

                        // list of OCSPs
                        IList<BasicOcspResp> ocsps = GetDSSOCSPs();

                        // list cert chain
                        IList<X509Certificate> certChain = GetDSSCertificates();

                        // checking certificate 
                        CertChecker certC;

                        // Document timestamps skip the signer check. Their certificate is covered
                        // by the TSA check below.
                        if (pdfInfo.IsTsp == false)
                        {
                            certC = new CertChecker(cp.ReadCertificate(pdfInfo.SignerCertificate), validationDate,
                                IntegerLookup.GetValue(2096) != 0, IntegerLookup.GetValue(2100) != 0);

                            // DSS CRLs, OCSP responses and certificates are supplied only for the
                            // last-named signature. The others rely on the extra store and the
                            // online options.
                            if (_isCheckAllRevisions)
                            {
                                certC.SetCRLs(crls);
                                certC.SetOCSPs(ocsps);
                                certC.SetCertChain(certChain);
                            }

                            if (ExtraStore != null)
                            {
                                certC.SetExtraStore(ExtraStore);
                            }

                            certC.OnlineCheckingAllowed = OnlineCheckingAllowed;
                            certC.OCSPCheckingAllowed = OCSPCheckingAllowed;

                            // Any nonzero result counts as failure, and only the checker's last
                            // error text is recorded.
                            if (certC.Verify() != 0)
                            {
                                pdfInfo.AddSignatureValidity(PdfSignatureValidity.SIGNATURE_INTEGRITY, certC.GetLastError());
                            }
                        }

                        // Check TSA certchain
                        if (pdfInfo.TSACertificate != null)
                        {
                            // The TSA chain is checked the same way as the signer chain. It uses
                            // its own two lookup flags and reports under TIMESTAMP_INTEGRITY.
                            certC = new CertChecker(
                                cp.ReadCertificate(pdfInfo.TSACertificate), validationDate, IntegerLookup.GetValue(2108) != 0, IntegerLookup.GetValue(2112) != 0);

                            // If verify all revisions
                            if (_isCheckAllRevisions)
                            {
                                certC.SetCRLs(crls);
                                certC.SetOCSPs(ocsps);
                                certC.SetCertChain(certChain);
                            }

                            if (ExtraStore != null)
                            {
                                certC.SetExtraStore(ExtraStore);
                            }

                            certC.OnlineCheckingAllowed = OnlineCheckingAllowed;
                            certC.OCSPCheckingAllowed = OCSPCheckingAllowed;

                            if (certC.Verify() != 0)
                            {
                                pdfInfo.AddSignatureValidity(PdfSignatureValidity.TIMESTAMP_INTEGRITY, certC.GetLastError());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception skips the remaining checks for this signature. Its message
                        // is recorded and the entry is still added below.
                        pdfInfo.AddSignatureValidity(PdfSignatureValidity.SIGNATURE_INTEGRITY, e.Message);
                        Utils.WriteLog(e, IntegerLookup.GetValue(2124) != 0);
                    }
                    infos.Add(pdfInfo);
                    // This is a reference comparison. It is true only after the private method
                    // replaced pdfDoc with an extracted revision.
                    if (pdfDoc != fullDocument)
                    {
                        // The extracted revision is closed; the next one comes from the full document.
                        pdfDoc.Close();
                        pdfDoc = fullDocument;
                        // acroForm and signUtils must be rebuilt because they were bound to the
                        // revision just closed. The next call reads fields and signatures through
                        // them.
                        acroForm = PdfAcroForm.GetAcroForm(pdfDoc, IntegerLookup.GetValue(2084) != 0);
                        signUtils = new SignatureUtil(pdfDoc);
                    }
                }

                // The list follows loop order, so the last-named signature comes first.
                return infos;
            }
        }
    }
}
