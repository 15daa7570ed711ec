/*
 * Verifies one named signature in a PDF file on a BackgroundWorker thread and reports the outcome
 * in three stages: document integrity, the signer certificate and the timestamp. AsyncVerify
 * attaches the worker handlers and starts DoVerify, which opens the file with iText, fills a
 * PdfSignatureInfo with the signature's data, and sends a start report and a completion report for
 * each stage; Worker_RunWorkerCompleted detaches the handlers again. Each stage's
 * SignatureValidity result is ORed into validityState, while an exception escaping the stages
 * replaces it with FatalError. CertChecker checks certificates at the timestamp date, or at the
 * signing date when there is no timestamp, and can be given CRLs and OCSP responses read from the
 * document's DSS dictionary.
 */
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
namespace TalriTro
{
	public class VerifierSignature
	{
		/// <summary>
		/// Raised through the worker's ProgressChanged event for every ReportProgress call in
		/// DoVerify. UserState is a PdfProccessEventArgs when a stage starts, and a
		/// PdfProccessCompletedEventArgs carrying the stage's validity and text when it ends.
		/// </summary>
		public event ProgressChangedEventHandler AsyncPdfProcessing;

		/// <summary>
		/// Raised after a run ends and the worker handlers have been detached; the arguments are
		/// the worker's own completion arguments.
		/// </summary>
		public event RunWorkerCompletedEventHandler AsyncProcessCompleted;

		/// <summary>
		/// Created once per instance and reused for every run; AsyncVerify attaches its handlers
		/// anew each time.
		/// </summary>
		private BackgroundWorker worker;

		private string fileName;

		private string signatureName;

		private PdfSignatureInfo signatureInfo;

		/// <summary>
		/// Chooses the path in DoVerify. True verifies against the opened file itself; false
		/// extracts the revision signed by signatureName and reads the DSS dictionary. It also
		/// decides whether DSS CRLs and OCSPs are passed to CertChecker.
		/// </summary>
		private bool useCurrentRevision = true;

		/// <summary>
		/// Copied onto each CertChecker's OnlineCheckingAllowed before Verify is called.
		/// </summary>
		private bool allowedOnlineChecking;

		/// <summary>
		/// Copied onto each CertChecker's OCSPCheckingAllowed before Verify is called.
		/// </summary>
		private bool allowedOcspChecking;

		/// <summary>
		/// Stage results are combined here with bitwise OR; a fatal failure overwrites the whole
		/// value.
		/// </summary>
		private SignatureValidity validityState;

		/// <summary>
		/// Holds whichever document DoVerify is currently reading from; the finally block closes
		/// the one it points to at the end.
		/// </summary>
		private iText.Kernel.Pdf.PdfDocument pdfDocument;

		private iText.Forms.PdfAcroForm acroForm;

		/// <summary>
		/// Assigned only on the earlier-revision path. While it is null, GetDssCrls and GetDssOcsps
		/// return empty lists.
		/// </summary>
		private iText.Kernel.Pdf.PdfDictionary dssDictionary;

		private iText.Signatures.SignatureUtil signatureUtil;

		/// <summary>
		/// Parsed signature data for signatureName, used by all three stages.
		/// </summary>
		private iText.Signatures.PdfPKCS7 pkcs7;

		private string[] crlUrls;

		/// <summary>
		/// When non-null, handed to every CertChecker through SetExtraStore.
		/// </summary>
		private X509Certificate[] extraStore;

		public bool AllowedOnlineChecking
		{
			get
			{
				return this.allowedOnlineChecking;
			}
			set
			{
				this.allowedOnlineChecking = value;
			}
		}

		public bool AllowedOCSPChecking
		{
			get
			{
				return this.allowedOcspChecking;
			}
			set
			{
				this.allowedOcspChecking = value;
			}
		}

		/// <summary>
		/// Replaced with a new object at the start of each run and filled on the worker thread, so
		/// read it after AsyncProcessCompleted.
		/// </summary>
		public PdfSignatureInfo Signature
		{
			get
			{
				return this.signatureInfo;
			}
		}

		/// <summary>
		/// Holds the combined stage flags after a run; FatalError on its own means the run stopped
		/// before finishing its stages.
		/// </summary>
		public SignatureValidity ValidityState
		{
			get
			{
				return this.validityState;
			}
		}

		public string[] CrlURLs
		{
			get
			{
				return this.crlUrls;
			}
			set
			{
				this.crlUrls = value;
			}
		}

		public X509Certificate[] ExtraStore
		{
			get
			{
				return this.extraStore;
			}
			set
			{
				this.extraStore = value;
			}
		}

		/// <summary>
		/// Only stores the names and configures the worker; nothing is read from the file until
		/// AsyncVerify runs.
		/// </summary>
		public VerifierSignature(string fileName, string signatureName)
		{
			this.fileName = fileName;
			this.signatureName = signatureName;
			this.worker = new BackgroundWorker();
			this.worker.WorkerReportsProgress = true;
			this.worker.WorkerSupportsCancellation = true;
		}

		/// <summary>
		/// Parses every stream in the DSS CRLs array into a BouncyCastle CRL, and returns an empty
		/// list when there is no DSS dictionary or no CRLs entry. A parse failure is not caught
		/// here, so it reaches DoVerify's outer handler and the whole run becomes FatalError.
		/// </summary>
		private IList<X509Crl> GetDssCrls()
		{
			IList<X509Crl> crls = new List<X509Crl>();
			if (this.dssDictionary == null)
			{
				return crls;
			}
			iText.Kernel.Pdf.PdfArray crlArray = this.dssDictionary.GetAsArray(iText.Kernel.Pdf.PdfName.CRLs);
			if (crlArray == null)
			{
				return crls;
			}
			for (int i = 0; i < crlArray.Size(); i++)
			{
				iText.Kernel.Pdf.PdfStream stream = crlArray.GetAsStream(i);
				crls.Add(new X509CrlParser().ReadCrl(new MemoryStream(stream.GetBytes())));
			}
			return crls;
		}

		/// <summary>
		/// Returns the basic OCSP responses from the DSS dictionary. Responses whose status is not
		/// Successful are skipped, and responses that cannot be parsed throw GeneralSecurityException.
		/// </summary>
		private IList<BasicOcspResp> GetDssOcsps()
		{
			IList<BasicOcspResp> ocsps = new List<BasicOcspResp>();
			if (this.dssDictionary == null)
			{
				return ocsps;
			}
			iText.Kernel.Pdf.PdfArray ocspArray = this.dssDictionary.GetAsArray(iText.Kernel.Pdf.PdfName.OCSPs);
			if (ocspArray == null)
			{
				return ocsps;
			}
			for (int i = 0; i < ocspArray.Size(); i++)
			{
				iText.Kernel.Pdf.PdfStream stream = ocspArray.GetAsStream(i);
				OcspResp ocspResp;
				try
				{
					ocspResp = new OcspResp(stream.GetBytes());
				}
				catch (IOException ex)
				{
					// Like a CRL parse failure, this escapes DoVerify's stage handlers and ends
					// the run as FatalError.
					throw new GeneralSecurityException(ex.Message);
				}
				if (ocspResp.Status == OcspRespStatus.Successful)
				{
					try
					{
						// The cast assumes a basic response; an object of another type raises
						// InvalidCastException, which is not converted here.
						ocsps.Add((BasicOcspResp)ocspResp.GetResponseObject());
					}
					catch (OcspException ex)
					{
						throw new GeneralSecurityException(ex.ToString());
					}
				}
			}
			return ocsps;
		}

		/// <summary>
		/// Runs on the worker thread. Each stage starts with signatureValidity set to None and text
		/// set to null, may set both, records text in signatureInfo, reports completion and ORs its
		/// result into validityState. Exceptions inside a stage are caught by that stage; any other
		/// exception skips the remaining stages.
		/// </summary>
		private void DoVerify()
		{
			this.signatureInfo = new PdfSignatureInfo();
			this.validityState = SignatureValidity.None;
			SignatureValidity signatureValidity = SignatureValidity.None;
			string text = null;
			iText.Kernel.Pdf.PdfReader reader = null;
			try
			{
				reader = new iText.Kernel.Pdf.PdfReader(this.fileName);

				// The using variable and this.pdfDocument start as the same object, and
				// SetCloseReader(true) makes closing it close reader too. On the revision path
				// this.pdfDocument is later pointed at the revision document, so the finally block
				// closes that one while using still disposes the first.
				using (iText.Kernel.Pdf.PdfDocument document = this.pdfDocument = new iText.Kernel.Pdf.PdfDocument(reader))
				{
					this.pdfDocument.SetCloseReader(true);
					this.acroForm = iText.Forms.PdfAcroForm.GetAcroForm(this.pdfDocument, false);
					this.signatureUtil = new iText.Signatures.SignatureUtil(this.pdfDocument);
					this.signatureUtil.GetSignatureNames();
					Org.BouncyCastle.Tsp.TimeStampToken timeStampToken = null;
					iText.Signatures.SignaturePermissions signaturePermissions = null;
					this.signatureInfo.SignatureName = this.signatureName;
					this.signatureInfo.CoverWholeDocument = this.signatureUtil.SignatureCoversWholeDocument(this.signatureName);
					// Announces the start of the integrity stage.
					this.worker.ReportProgress(0, new PdfProccessEventArgs(PdfSignatureValidity.Integrity));
					IList<iText.Kernel.Pdf.Annot.PdfWidgetAnnotation> widgets;
					if (this.useCurrentRevision)
					{
						// A signature followed by a later incremental update does not cover the
						// whole file, which gives NonCoversWholeDocument here.
						if (!this.signatureInfo.CoverWholeDocument)
						{
							signatureValidity = SignatureValidity.NonCoversWholeDocument;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8427);
						}
						this.pkcs7 = this.signatureUtil.ReadSignatureData(this.signatureName);
					}
					else 
					{
						// The DSS dictionary is taken from the full document's catalog before
						// switching to the extracted revision, so revocation data added after the
						// signature stays available.
						this.dssDictionary = this.pdfDocument.GetCatalog().GetPdfObject().GetAsDictionary(iText.Kernel.Pdf.PdfName.DSS);
						// ExtractRevision yields the document bytes up to this signature; the
						// signature and its form field are then read again from that revision.
						using (iText.Kernel.Pdf.PdfReader pdfReader = new iText.Kernel.Pdf.PdfReader(this.signatureUtil.ExtractRevision(this.signatureName)))
						{
							this.pdfDocument = new iText.Kernel.Pdf.PdfDocument(pdfReader, new iText.Kernel.Pdf.DocumentProperties());
							this.acroForm = iText.Forms.PdfAcroForm.GetAcroForm(this.pdfDocument, true);
							this.signatureUtil = new iText.Signatures.SignatureUtil(this.pdfDocument);
							this.pkcs7 = this.signatureUtil.ReadSignatureData(this.signatureName);
							if (!this.signatureUtil.SignatureCoversWholeDocument(this.signatureName))
							{
								signatureValidity = SignatureValidity.DocumentModified;
								text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8427);
							}
						}
					}
					// The integrity check runs after the coverage check and overwrites its result.
					// If coverage gave NonCoversWholeDocument and
					// VerifySignatureIntegrityAndAuthenticity returns false, only DocumentModified
					// and the integrity message remain. An exception gives ErrorCheckingSignature,
					// with the exception message formatted into the text.
					try
					{
						if (!this.pkcs7.VerifySignatureIntegrityAndAuthenticity())
						{
							signatureValidity = SignatureValidity.DocumentModified;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8644);
						}
					}
					catch (Exception ex)
					{
						signatureValidity = SignatureValidity.ErrorCheckingSignature;
						text = string.Format(A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8711), ex.Message);
					}
					// Page and position come only from the first widget of the signature field;
					// Position holds x, y, width and height of its rectangle, in that order.
					widgets = this.acroForm.GetField(this.signatureName).GetWidgets();
					if (widgets != null)
					{
						if (widgets.Count > 0)
						{
							iText.Kernel.Geom.Rectangle rectangle = widgets[0].GetRectangle().ToRectangle();
							this.signatureInfo.Page = this.pdfDocument.GetPageNumber(widgets[0].GetPage());
							this.signatureInfo.Position = new float[]
							{
								rectangle.GetX(),
								rectangle.GetY(),
								rectangle.GetWidth(),
								rectangle.GetHeight()
							};
						}
					}
					this.signatureInfo.IsTsp = this.pkcs7.IsTsp();
					this.signatureInfo.DigestAlgorithm = this.pkcs7.GetDigestAlgorithm();
					this.signatureInfo.EncryptionAlgorithm = this.pkcs7.GetEncryptionAlgorithm();
					this.signatureInfo.FilterSubtype = this.pkcs7.GetFilterSubtype().ToString();
					
					// Stored as encoded bytes and parsed again below into a BouncyCastle
					// certificate for CertChecker.
					this.signatureInfo.SignerCertificate = this.pkcs7.GetSigningCertificate().GetEncoded();
					this.signatureInfo.SignerName = new CertInfo(this.signatureInfo.SignerCertificate).ToString();
					this.signatureInfo.SignDate = this.pkcs7.GetSignDate().ToLocalTime();
					// UNDEFINED_TIMESTAMP_DATE marks a signature without an embedded timestamp.
					// Only when a date is defined is the token kept for the TSA stage; the TSA
					// name falls back to an empty string when the token has none.
					if (iText.Signatures.TimestampConstants.UNDEFINED_TIMESTAMP_DATE != this.pkcs7.GetTimeStampDate())
					{
						this.signatureInfo.TimestampDate = this.pkcs7.GetTimeStampDate().ToLocalTime();
						timeStampToken = this.pkcs7.GetTimeStampToken();
						this.signatureInfo.TimestampService = ((timeStampToken.TimeStampInfo.Tsa == null) ? "" : timeStampToken.TimeStampInfo.Tsa.ToString());
					}
					else 
					{
						this.signatureInfo.TimestampDate = iText.Signatures.TimestampConstants.UNDEFINED_TIMESTAMP_DATE;
					}
					this.signatureInfo.Location = this.pkcs7.GetLocation();
					this.signatureInfo.Reason = this.pkcs7.GetReason();
					iText.Kernel.Pdf.PdfDictionary signatureDictionary = this.signatureUtil.GetSignatureDictionary(this.signatureName);
					iText.Kernel.Pdf.PdfString contact = signatureDictionary.GetAsString(iText.Kernel.Pdf.PdfName.ContactInfo);
					if (contact != null)
					{
						this.signatureInfo.ContactInfo = contact.ToUnicodeString();
					}
					// Passing null as the previous permissions means only this signature's
					// dictionary decides the certification and allowed-change flags.
					signaturePermissions = new iText.Signatures.SignaturePermissions(signatureDictionary, signaturePermissions);
					this.signatureInfo.IsCertification = signaturePermissions.IsCertification();
					this.signatureInfo.IsFillInAllowed = signaturePermissions.IsFillInAllowed();
					this.signatureInfo.IsAnnotationsAllowed = signaturePermissions.IsAnnotationsAllowed();
					// The integrity message is recorded only when one was set, so a signature that
					// passes adds no Integrity entry.
					if (!string.IsNullOrEmpty(text))
					{
						this.signatureInfo.GetSignatureValidity().Add(PdfSignatureValidity.Integrity, text);
					}
					this.worker.ReportProgress(0, new PdfProccessCompletedEventArgs(PdfSignatureValidity.Integrity, signatureValidity, text));
					// ORed in, so later stages add their flags to this one instead of replacing
					// it.
					this.validityState |= signatureValidity;
					X509CertificateParser x509CertificateParser = new X509CertificateParser();
					// A signature with a timestamp is checked at the timestamp's local time.
					// Without one, TimestampDate holds the sentinel and the signing date is used
					// instead.
					DateTime validationDate = this.signatureInfo.TimestampDate;
					if (validationDate == iText.Signatures.TimestampConstants.UNDEFINED_TIMESTAMP_DATE)
					{
						validationDate = this.signatureInfo.SignDate;
					}
					// Read on both paths; the lists stay empty unless dssDictionary was assigned.
					IList<X509Crl> crls = this.GetDssCrls();
					IList<BasicOcspResp> ocsps = this.GetDssOcsps();
					this.worker.ReportProgress(0, new PdfProccessEventArgs(PdfSignatureValidity.SignerValidity));
					// Reset so the integrity result and message do not carry over into the signer
					// stage.
					text = null;
					signatureValidity = SignatureValidity.None;
					CertChecker certChecker = new CertChecker(x509CertificateParser.ReadCertificate(this.signatureInfo.SignerCertificate), validationDate, true, true);
					// DSS revocation data is passed only on the revision path; on the
					// current-revision path CertChecker gets none from the document.
					if (!this.useCurrentRevision)
					{
						certChecker.SetCRLs(crls);
						certChecker.SetOCSPs(ocsps);
					}
					if (this.ExtraStore != null)
					{
						certChecker.SetExtraStore(this.ExtraStore);
					}
					certChecker.OnlineCheckingAllowed = this.AllowedOnlineChecking;
					certChecker.OCSPCheckingAllowed = this.allowedOcspChecking;
					try
					{
						// There is no default case. Results 1, 2, 3, 4, 8 and 9 give
						// InvalidSigningCertificate; 5, 6, 10 and 11 give
						// ErrorCheckingSigningCertificate; 7 gives NonCheckingRevokedSigningCert.
						// Any other value leaves None and no text. The same mapping is repeated
						// below for the TSA certificate.
						switch (certChecker.Verify())
						{
						case 8:
							signatureValidity = SignatureValidity.InvalidSigningCertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8923);
							break;
						case 1:
							signatureValidity = SignatureValidity.InvalidSigningCertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8976);
							break;
						case 2:
							signatureValidity = SignatureValidity.InvalidSigningCertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9039);
							break;
						case 9:
							signatureValidity = SignatureValidity.InvalidSigningCertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9098);
							break;
						case 4:
							signatureValidity = SignatureValidity.InvalidSigningCertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9157);
							break;
						case 3:
							signatureValidity = SignatureValidity.InvalidSigningCertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9210);
							break;
						case 6:
							signatureValidity = SignatureValidity.ErrorCheckingSigningCertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9277);
							break;
						case 10:
							signatureValidity = SignatureValidity.ErrorCheckingSigningCertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9348);
							break;
						case 5:
							signatureValidity = SignatureValidity.ErrorCheckingSigningCertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9417);
							break;
						case 11:
							signatureValidity = SignatureValidity.ErrorCheckingSigningCertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9544);
							break;
						case 7:
							signatureValidity = SignatureValidity.NonCheckingRevokedSigningCert;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9615);
							break;
						}
						// The checker's last error is recorded for every result, including those
						// that leave None.
						this.signatureInfo.AddSignatureValidity(PdfSignatureValidity.SignerValidity, certChecker.GetLastError());
					}
					catch (Exception ex)
					{
						// An exception from the checker is treated as
						// NonCheckingRevokedSigningCert, with the exception message appended to
						// the prefix text in both the report and the signer entry.
						signatureValidity = SignatureValidity.NonCheckingRevokedSigningCert;
						text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9722) + ex.Message;
						this.signatureInfo.AddSignatureValidity(PdfSignatureValidity.SignerValidity, A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9722) + ex.Message);
					}
					this.worker.ReportProgress(0, new PdfProccessCompletedEventArgs(PdfSignatureValidity.SignerValidity, signatureValidity, text));
					this.validityState |= signatureValidity;
					// Announces the start of the TSA stage.
					this.worker.ReportProgress(0, new PdfProccessEventArgs(PdfSignatureValidity.TSAValidity));
					try
					{
						text = null;
						signatureValidity = SignatureValidity.None;
						// Only a signature with a defined timestamp date has a token; all others
						// go to the NotTimestamped branch.
						if (timeStampToken != null)
						{
							ICollection signers = timeStampToken.ToCmsSignedData().GetSignerInfos().GetSigners();
							IX509Store certificates = timeStampToken.GetCertificates(A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8788));
							// In effect only the first signer is examined: a successful Verify
							// breaks out of the loop and a failed one throws. A signer whose
							// certificate is not in the token's store yields null, and GetEncoded
							// then throws; the outer handler reports this as
							// ErrorCheckingTSACertificate.
							IEnumerator enumerator = signers.GetEnumerator();
							try
							{
								while (enumerator.MoveNext())
								{
									SignerInformation signerInformation = (SignerInformation)enumerator.Current;
									X509Certificate tsaCertificate = VerifierSignature.GetSignerCertificate(signerInformation, certificates);
									this.signatureInfo.TSACertificate = tsaCertificate.GetEncoded();
									if (signerInformation.Verify(tsaCertificate))
									{
										break;
									}
									signatureValidity = SignatureValidity.InvalidTSACertificate;
									text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8809);
									throw new Exception(text);
								}
							}
							finally
							{
								// Disposes the enumerator the same way a foreach loop would.
								IDisposable disposable;
								if ((disposable = (enumerator as IDisposable)) != null)
								{
									disposable.Dispose();
								}
							}
							// Checks the token's message imprint against the signature. On
							// failure, the throw below ends the stage with InvalidTSACertificate.
							if (!this.pkcs7.VerifyTimestampImprint())
							{
								signatureValidity = SignatureValidity.InvalidTSACertificate;
								text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8868);
								// The throw skips the TSA certificate check. The outer catch keeps
								// InvalidTSACertificate because signatureValidity is no longer
								// None.
								throw new Exception(text);
							}
							if (this.signatureInfo.TSACertificate != null)
							{
								// The TSA certificate gets the same checker setup and validation
								// date as the signer certificate, and its entries are recorded
								// under TSAValidity.
								certChecker = new CertChecker(x509CertificateParser.ReadCertificate(this.signatureInfo.TSACertificate), validationDate, true, true);
								if (!this.useCurrentRevision)
								{
									certChecker.SetCRLs(crls);
									certChecker.SetOCSPs(ocsps);
								}
								if (this.ExtraStore != null)
								{
									certChecker.SetExtraStore(this.ExtraStore);
								}
								certChecker.OnlineCheckingAllowed = this.AllowedOnlineChecking;
								certChecker.OCSPCheckingAllowed = this.allowedOcspChecking;
								try
								{
									switch (certChecker.Verify())
									{
									case 8:
										signatureValidity = SignatureValidity.InvalidSigningCertificate;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8923);
										break;
									case 1:
										signatureValidity = SignatureValidity.InvalidSigningCertificate;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(8976);
										break;
									case 2:
										signatureValidity = SignatureValidity.InvalidSigningCertificate;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9039);
										break;
									case 9:
										signatureValidity = SignatureValidity.InvalidSigningCertificate;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9098);
										break;
									case 4:
										signatureValidity = SignatureValidity.InvalidSigningCertificate;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9157);
										break;
									case 3:
										signatureValidity = SignatureValidity.InvalidSigningCertificate;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9210);
										break;
									case 6:
										signatureValidity = SignatureValidity.ErrorCheckingSigningCertificate;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9277);
										break;
									case 10:
										signatureValidity = SignatureValidity.ErrorCheckingSigningCertificate;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9348);
										break;
									case 5:
										signatureValidity = SignatureValidity.ErrorCheckingSigningCertificate;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9417);
										break;
									case 11:
										signatureValidity = SignatureValidity.ErrorCheckingSigningCertificate;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9544);
										break;
									case 7:
										signatureValidity = SignatureValidity.NonCheckingRevokedSigningCert;
										text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9615);
										break;
									}
									this.signatureInfo.AddSignatureValidity(PdfSignatureValidity.TSAValidity, certChecker.GetLastError());
								}
								catch (Exception ex)
								{
									signatureValidity = SignatureValidity.NonCheckingRevokedSigningCert;
									text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9722) + ex.Message;
									this.signatureInfo.AddSignatureValidity(PdfSignatureValidity.TSAValidity, A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9722) + ex.Message);
								}
							}
						}
						else
						{
							signatureValidity = SignatureValidity.NotTimestamped;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9733);
							Thread.Sleep(100);
							this.signatureInfo.AddSignatureValidity(PdfSignatureValidity.TSAValidity, text);
						}
					}
					catch (Exception ex)
					{
						// An exception thrown after a validity was set keeps that validity and its
						// message. Only exceptions that arrive while the value is still None, such
						// as a missing TSA certificate, become ErrorCheckingTSACertificate.
						if (signatureValidity == SignatureValidity.None)
						{
							signatureValidity = SignatureValidity.ErrorCheckingTSACertificate;
							text = A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9722) + ex.Message;
						}
					}
					this.worker.ReportProgress(0, new PdfProccessCompletedEventArgs(PdfSignatureValidity.TSAValidity, signatureValidity, text));
					this.validityState |= signatureValidity;
				}
			}
			catch (Exception ex)
			{
				// This replaces the flags rather than ORing into them, so results from stages that
				// already finished are dropped. The failure is reported under the Integrity stage
				// whichever stage was running.
				this.validityState = SignatureValidity.FatalError;
				this.worker.ReportProgress(0, new PdfProccessCompletedEventArgs(PdfSignatureValidity.Integrity, SignatureValidity.FatalError, string.Format(A.cdf588adfeae8378c5a369046588057f4.cc5d4bd5ffd40dd8cb2eb01d06ea5fe19(9796), ex.Message)));
			}
			finally
			{
				// Closes whichever document this.pdfDocument points to at this point.
				if (this.pdfDocument != null)
				{
					this.pdfDocument.Close();
				}
				// The reader is closed too when the document could not be opened on it.
				if (reader != null)
				{
					reader.Close();
				}
			}
		}

		/// <summary>
		/// Results reach callers through the fields and the progress reports, not through e.Result.
		/// </summary>
		private void Worker_DoWork(object sender, DoWorkEventArgs e)
		{
			this.DoVerify();
		}

		/// <summary>
		/// Forwards each worker progress report unchanged, with this verifier as the sender.
		/// </summary>
		private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (this.AsyncPdfProcessing != null)
			{
				this.AsyncPdfProcessing(this, e);
			}
		}

		/// <summary>
		/// Detaching the three handlers pairs with AsyncVerify attaching them. Without this, a
		/// second run would have two DoWork handlers and would run DoVerify twice.
		/// </summary>
		private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.worker.DoWork -= new DoWorkEventHandler(this.Worker_DoWork);
			this.worker.ProgressChanged -= new ProgressChangedEventHandler(this.Worker_ProgressChanged);
			this.worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(this.Worker_RunWorkerCompleted);
			if (this.AsyncProcessCompleted != null)
			{
				this.AsyncProcessCompleted(this, e);
			}
		}

		/// <summary>
		/// This does nothing while a run is in progress. Each run starts validityState afresh, so a
		/// second run on the same instance does not keep the earlier result's flags.
		/// </summary>
		public void AsyncVerify()
		{
			if (this.worker.IsBusy)
			{
				return;
			}
			// A pending cancellation also blocks a new start.
			if (this.worker.CancellationPending)
			{
				return;
			}
			this.worker.DoWork += new DoWorkEventHandler(this.Worker_DoWork);
			this.worker.ProgressChanged += new ProgressChangedEventHandler(this.Worker_ProgressChanged);
			this.worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.Worker_RunWorkerCompleted);
			this.worker.RunWorkerAsync();
		}

		/// <summary>
		/// Looks up the signer's certificate in the store using the issuer and serial number from
		/// its SignerID. It returns the first match, or null when nothing matches.
		/// </summary>
		private static X509Certificate GetSignerCertificate(SignerInformation signerInformation, IX509Store store)
		{
			X509Certificate result = null;
			X509CertStoreSelector x509CertStoreSelector = new X509CertStoreSelector();
			x509CertStoreSelector.Issuer = ((X509CertStoreSelector)signerInformation.SignerID).Issuer;
			x509CertStoreSelector.SerialNumber = ((X509CertStoreSelector)signerInformation.SignerID).SerialNumber;
			IList list = new ArrayList(store.GetMatches(x509CertStoreSelector));
			if (list.Count > 0)
			{
				result = (X509Certificate)list[0];
			}
			return result;
		}
	}
}
