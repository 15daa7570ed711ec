/*
 * Verifies every signature in a PDF file and returns one PdfSignatureInfo per signature, newest
 * first. The public VerifySignature() opens the file and walks the signature names from last to
 * first. For each name it calls the private overload, which checks integrity, the timestamp and
 * permissions and fills in the result. It then checks the signer and TSA certificates with
 * CertChecker against the CRLs and OCSP responses held in the document's DSS dictionary. The
 * document, form, SignatureUtil, signature and DSS fields are shared by the two overloads and only
 * hold meaningful values during that walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using iText.Forms;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using iText.Signatures;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;

namespace TalriTro
{

    public class PdfVerifier
    {
        /// <summary>
        /// Path of the PDF to verify; it is only opened by PdfReader inside VerifySignature().
        /// </summary>
        private string input;
        /// <summary>
        /// Holds either the full document or, while an older signature is being checked, its
        /// extracted revision; acroForm and signatureUtil are always reassigned together with it.
        /// </summary>
        private PdfDocument document;
        private PdfAcroForm acroForm;
        private PdfDictionary dssDictionary;
        private SignatureUtil signatureUtil;
        /// <summary>
        /// Set by the private VerifySignature for the name currently being checked and read back by
        /// that same call.
        /// </summary>
        private PdfPKCS7 signature;
        private string[] crlUrls;
        private X509Certificate[] extraStore;
        /// <summary>
        /// True only while the last (newest) signature name is being verified; set by the loop in
        /// VerifySignature().
        /// </summary>
        private bool readFromFullDocument = true;
        private bool onlineCheckingAllowed = true;
        /// <summary>
        /// Stores the path and runs the license check; the file itself is not read until
        /// VerifySignature() is called.
        /// </summary>
        public PdfVerifier(string pdf)
        {
            input = pdf;
            Authorization.ValidateLicense();
        }
        /// <summary>
        /// Copied onto each CertChecker, both for the signer and for the TSA certificate.
        /// </summary>
        public bool OnlineCheckingAllowed
        {
            get { return onlineCheckingAllowed; }
            set { onlineCheckingAllowed = value; }
        }

        private bool ocspCheckingAllowed = true;
        public bool OCSPCheckingAllowed
        {
            get { return ocspCheckingAllowed; }
            set { ocspCheckingAllowed = value; }
        }

        public string[] CrlURLs
        {
            get { return crlUrls; }
            set { crlUrls = value; }
        }
        /// <summary>
        /// When non-null, it is handed to both the signer and the TSA CertChecker as extra
        /// certificates.
        /// </summary>
        public X509Certificate[] ExtraStore
        {
            get { return extraStore; }
            set { extraStore = value; }
        }

        /// <summary>
        /// Parses each stream of the DSS /CRLs array into an X509Crl, in array order, and returns
        /// an empty list when there is no DSS or no such array. A parse failure propagates to the
        /// caller, which records it as an Integrity error for that signature.
        /// </summary>
        private IList<X509Crl> GetCrlList()
        {
            IList<X509Crl> crlList = new List<X509Crl>();
            if (dssDictionary == null)
                return crlList;

            PdfArray crlArray = dssDictionary.GetAsArray(PdfName.CRLs);
            if (crlArray == null)
                return crlList;
            for (int i = 0; i < crlArray.Size(); i++)
            {
                PdfStream stream = crlArray.GetAsStream(i);
                crlList.Add(new X509CrlParser().ReadCrl(new MemoryStream(stream.GetBytes())));
            }
            return crlList;
        }

        /// <summary>
        /// Reads the DSS /OCSPs array. Each stream is parsed as a full OCSP response, and only the
        /// basic responses of those with successful status are returned. Parse errors are rethrown
        /// as GeneralSecurityException.
        /// </summary>
        private IList<BasicOcspResp> GetOCSPResponseList()
        {
            IList<BasicOcspResp> ocspList = new List<BasicOcspResp>();
            if (dssDictionary == null)
                return ocspList;
            PdfArray ocsps = dssDictionary.GetAsArray(PdfName.OCSPs);
            if (ocsps == null)
                return ocspList;
            for (int i = 0; i < ocsps.Size(); i++)
            {
                PdfStream stream = ocsps.GetAsStream(i);
                OcspResp ocspResponse;
                try
                {
                    ocspResponse = new OcspResp(stream.GetBytes());
                }
                catch (IOException e)
                {
                    throw new GeneralSecurityException(e.Message);
                }
                // Responses with any other status are skipped without error, so they never reach
                // CertChecker.
                if (ocspResponse.Status == OCSPRespGenerator.Successful)
                {
                    try
                    {
                        ocspList.Add((BasicOcspResp)ocspResponse.GetResponseObject());
                    }
                    catch (OcspException e)
                    {
                        throw new GeneralSecurityException(e.ToString());
                    }
                }
            }
            return ocspList;
        }

        /// <summary>
        /// Looks up the certificate of one timestamp signer by the issuer and serial number in its
        /// SignerID. It returns the first match from the token's store, or null when nothing
        /// matches.
        /// </summary>
        private static X509Certificate GetCertificate(SignerInformation si, IX509Store certStore)
        {
            X509Certificate foundCert = null;
            X509CertStoreSelector certSelector = new X509CertStoreSelector();
            certSelector.Issuer = ((X509CertStoreSelector)si.SignerID).Issuer;
            certSelector.SerialNumber = ((X509CertStoreSelector)si.SignerID).SerialNumber;

            IList list = new ArrayList(certStore.GetMatches(certSelector));
            if (list.Count > 0)
                foundCert = (X509Certificate)list[0];
            return foundCert;
        }
        /// <summary>
        /// Builds the result for one signature name. Error texts are gathered in one StringBuilder
        /// and stored under the Integrity key only at the end, so several failures join into one
        /// message.
        /// </summary>
        private PdfSignatureInfo VerifySignature(string name, SignaturePermissions permissions)
        {

            PdfSignatureInfo info = new PdfSignatureInfo();
            info.SignatureName = name;
            // Computed with the SignatureUtil of the full document, before any revision is
            // extracted.
            info.CoverWholeDocument = signatureUtil.SignatureCoversWholeDocument(name);
            StringBuilder error = new StringBuilder();
            // The DSS dictionary is taken from the full document, whose newest revision is where
            // validation data appended after signing lives. It serves every signature.
            dssDictionary = document.GetCatalog().GetPdfObject().GetAsDictionary(PdfName.DSS);

            if (readFromFullDocument)
            {
                // verify the signature, using the last signature field in the revision
                if (!info.CoverWholeDocument)
                {
                    // For the newest signature, this message is added when the signature does not
                    // reach the end of the file.
                    error.Append("El documento contiene parches a la firma original.");
                }

                signature = signatureUtil.ReadSignatureData(name);
            }
            else
            {
                // verify the signature against the revision it belongs to
                PdfReader r = new PdfReader(signatureUtil.ExtractRevision(name));
                // This points the document, form and SignatureUtil fields at the revision, which
                // stays open (with its reader) while the widgets, pages and the signature
                // dictionary are looked up below. VerifySignature() closes it and points the
                // fields back at the full document before the next signature.
                document = new PdfDocument(r, new DocumentProperties());
                acroForm = PdfAcroForm.GetAcroForm(document, true);
                signatureUtil = new SignatureUtil(document);
                signature = signatureUtil.ReadSignatureData(name);
                // Here coverage is checked against the extracted revision, so an older signature
                // counts as patched only if it does not cover its own revision.
                if (!signatureUtil.SignatureCoversWholeDocument(name))
                {
                    error.Append("El documento contiene parches a la firma original.");
                }
            }
            try
            {
                if (!signature.VerifySignatureIntegrityAndAuthenticity())
                {
                    error.Append("Existen alteraciones en el documento.");
                }
            }
            catch (Exception e)
            {
                // An exception during the integrity check is reported like a failed check, with
                // its message appended, and is logged. Filling in the other fields then continues.
                error.Append($"Existen alteraciones en el documento.{e.Message}");
                Utils.WriteLog(e, true);

            }
            info.IsTsp = signature.IsTsp();
            // Only the first widget is used. Its page number comes from the current document,
            // which is the revision for older signatures.
            IList<PdfWidgetAnnotation> widgets = acroForm.GetField(name).GetWidgets();
            if (widgets != null)
            {
                if (widgets.Count > 0)
                {
                    Rectangle annotRect = widgets[0].GetRectangle().ToRectangle();
                    info.Page = document.GetPageNumber(widgets[0].GetPage());
                    // Stored as left, top, width and height; for example, a rectangle from
                    // (100,50) to (300,90) gives {100, 90, 200, 40}.
                    info.Position = new float[] { annotRect.GetLeft(), annotRect.GetTop(), annotRect.GetWidth(), annotRect.GetHeight() };

                }
            }
            info.DigestAlgorithm = signature.GetDigestAlgorithm();
            info.EncryptionAlgorithm = signature.GetEncryptionAlgorithm();
            info.FilterSubtype = signature.GetFilterSubtype().ToString();
            info.SignerCertificate = signature.GetSigningCertificate().GetEncoded();
            info.SignerName = new CertInfo(info.SignerCertificate).ToString();
            info.SignDate = signature.GetSignDate().ToLocalTime();
            // The timestamp branch runs only when iText reports a date other than its
            // undefined-timestamp sentinel.
            if (TimestampConstants.UNDEFINED_TIMESTAMP_DATE != signature.GetTimeStampDate())
            {
                info.TimestampDate = signature.GetTimeStampDate().ToLocalTime();
                TimeStampToken timeStampToken = signature.GetTimeStampToken();
                // A token without a TSA name gives an empty string rather than null.
                info.TimestampService = timeStampToken.TimeStampInfo.Tsa == null ? "" : timeStampToken.TimeStampInfo.Tsa.ToString();
                ICollection signers = timeStampToken.ToCmsSignedData().GetSignerInfos().GetSigners();
                IX509Store store = timeStampToken.GetCertificates("Collection");
                // Only the first signer is examined, because the loop breaks on both outcomes. Its
                // certificate is stored before Verify, so the caller still checks the TSA chain
                // even when this check fails.
                foreach (SignerInformation signer in signers)
                {
                    X509Certificate cert = GetCertificate(signer, store);
                    info.TSACertificate = cert.GetEncoded();
                    if (signer.Verify(cert))
                    {
                        break;
                    }
                    else
                    {
                        error.Append("Error en sello de tiempo.");
                        break;
                    }
                }
                // The imprint check runs only for signatures that are not document timestamps.
                if (!signature.IsTsp())
                {
                    if (!signature.VerifyTimestampImprint())
                        error.Append("Error en sello de tiempo.");
                }
            }
            else
            {
                // The sentinel value tells the caller to use SignDate as the validation date
                // instead.
                info.TimestampDate = TimestampConstants.UNDEFINED_TIMESTAMP_DATE;
            }

            info.Location = signature.GetLocation();
            info.Reason = signature.GetReason();
            PdfDictionary sigDict = signatureUtil.GetSignatureDictionary(name);
            PdfString contact = sigDict.GetAsString(PdfName.ContactInfo);
            if (contact != null)
            {
                info.ContactInfo = contact.ToUnicodeString();
            }
            // The new object wraps the permissions passed in; the assignment only changes the
            // local parameter, not the caller's variable.
            permissions = new SignaturePermissions(sigDict, permissions);
            info.IsCertification = permissions.IsCertification();
            info.IsFillInAllowed = permissions.IsFillInAllowed();
            info.IsAnnotationsAllowed = permissions.IsAnnotationsAllowed();
            if (error.Length > 0)
                info.GetSignatureValidity().Add(PdfSignatureValidity.Integrity, error.ToString());
            return info;
        }
        /// <summary>
        /// Results come in reverse order of GetSignatureNames(): for names [A, B, C] the list holds
        /// C, B, A. C is read from the full file, while A and B come from their extracted
        /// revisions.
        /// </summary>
        public List<PdfSignatureInfo> VerifySignature()
        {
            // Signatures are walked from the newest name backwards, so the first pass reads the
            // full file and later passes reopen older revisions.
            using (PdfDocument fullDocument = document = new PdfDocument(new PdfReader(input)))
            {
                // Closing fullDocument at the end of the using block also closes its reader.
                fullDocument.SetCloseReader(true);
                acroForm = PdfAcroForm.GetAcroForm(fullDocument, false);
                signatureUtil = new SignatureUtil(fullDocument);
                // This variable is passed unchanged on every call and so stays null.
                SignaturePermissions permissions = null;
                IList<string> names = signatureUtil.GetSignatureNames();
                List<PdfSignatureInfo> infoList = new List<PdfSignatureInfo>();
                for (int k = names.Count - 1; k >= 0; k--)
                {
                    string name = names[k];
                    readFromFullDocument = k == names.Count - 1;

                    // Created before the call so that the result still carries the name when the
                    // private overload throws.
                    PdfSignatureInfo info = new PdfSignatureInfo();
                    info.SignatureName = name;
                    try
                    {
                        info = VerifySignature(name, permissions);
                        X509CertificateParser cp = new X509CertificateParser();

                        // With no timestamp, the certificates are checked as of the claimed
                        // signing date.
                        DateTime validationDate = info.TimestampDate;
                        if (TimestampConstants.UNDEFINED_TIMESTAMP_DATE == validationDate)
                        {
                            validationDate = info.SignDate;
                        }
                        IList<X509Crl> crlList = GetCrlList();
                        IList<BasicOcspResp> ocspRespList = GetOCSPResponseList();
                        CertChecker cc = new CertChecker(cp.ReadCertificate(info.SignerCertificate), validationDate, true, true);
                        // The CRLs and OCSP responses embedded in the DSS are passed for every signature.
                        cc.SetCRLs(crlList);
                        cc.SetOCSPs(ocspRespList);
                        if (ExtraStore != null)
                            cc.SetExtraStore(ExtraStore);
                        cc.OnlineCheckingAllowed = OnlineCheckingAllowed;
                        cc.OCSPCheckingAllowed = OCSPCheckingAllowed;
                        // Any non-zero return counts as a failure, and CertChecker's last error
                        // text is recorded.
                        if (cc.Verify() != 0)
                        {
                            info.AddSignatureValidity(PdfSignatureValidity.SignerValidity, cc.GetLastError());
                        }
                        if (info.TSACertificate != null)
                        {
                            cc = new CertChecker(cp.ReadCertificate(info.TSACertificate), validationDate, true, true);
                            cc.SetCRLs(crlList);
                            cc.SetOCSPs(ocspRespList);
                            if (ExtraStore != null)
                                cc.SetExtraStore(ExtraStore);
                            cc.OnlineCheckingAllowed = OnlineCheckingAllowed;
                            cc.OCSPCheckingAllowed = OCSPCheckingAllowed;
                            if (cc.Verify() != 0)
                            {
                                // TSA certificate problems have their own key, apart from the signer's.
                                info.AddSignatureValidity(PdfSignatureValidity.TSAValidity, cc.GetLastError());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception for one signature is recorded on its result, and the loop
                        // moves on to the next name.
                        info.AddSignatureValidity(PdfSignatureValidity.Integrity, e.Message);
                        Utils.WriteLog(e, true);
                    }
                    infoList.Add(info);
                    // This is a reference comparison. It runs after the catch as well, so a
                    // revision opened before an exception is still closed.
                    if (document != fullDocument)
                    {
                        // An older signature's revision is closed here; the next one is extracted
                        // from the full document again.
                        document.Close();
                        document = fullDocument;
                        acroForm = PdfAcroForm.GetAcroForm(fullDocument, false);
                        signatureUtil = new SignatureUtil(fullDocument);
                    }
                }
                return infoList;
            }
        }

    }
}
