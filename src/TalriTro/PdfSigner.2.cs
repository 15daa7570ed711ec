/*
 * Signs PDF files with a certificate, either in one call (Sign) or in a deferred flow where the
 * document hash is produced first and a signature computed elsewhere is embedded later. Sign and
 * SignDefferredStep1 share one path: check the certificate and input, clamp the page number, count
 * existing signatures, open an append-mode iText signer, fill reason, location and contact with
 * certificate-based fallbacks, then draw the visible box with ProcessSignatureAppareance. The
 * deferred flow needs this order: SignDefferredStep1 stores the hash and field name,
 * GetDataToBeSign builds the bytes to sign from that hash, the caller signs them, and
 * SignDefferredFinal wraps the result in a PKCS#7 container. If a step inside their try block
 * fails, both signing methods log the error, close their streams, delete the output file and
 * rethrow.
 */
using FirmaXadesNet.Utils;
using iText.Commons.Utils;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Layout;
using iText.Layout.Properties;
using iText.Layout.Renderer;
using iText.Signatures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using X = System.Security.Cryptography.X509Certificates;
using CryptoStandard = iText.Signatures.PdfSigner.CryptoStandard;

namespace TalriTro
{   
    /// <summary>
    /// Provides support for signing PDF documents with PKCS#7 digital signatures.
    /// </summary>
    public class PdfSigner
    {
        /// <summary>
        /// Default descriptive name for the entity responsible for the signature.
        /// </summary>
        public static string DEFAULT_CONTACT = "Văn phòng Chính phủ";

        /// <summary>
        /// Taken by Sign and SignDefferredStep1 for their whole run, so two calls on one instance
        /// never write the output file at the same time; separate instances do not share it.
        /// </summary>
        private object lockObj = new object();
        /// <summary>
        /// Null until SignDefferredStep1 succeeds; then it holds the digest of the prepared
        /// document's byte ranges, which GetDataToBeSign reads.
        /// </summary>
        private byte[] docBytesHash;
        /// <summary>
        /// Read only by Sign, and only when the certificate holds an RSA-type key.
        /// </summary>
        private bool rsaPSSMode = false;
        private readonly string inputPdf;
        private readonly string ouputPdf;
        private readonly X.X509Certificate2 certificate;
        /// <summary>
        /// Set only by SignDefferredStep1 to the field name iText generates; the caller passes it
        /// back to SignDefferredFinal.
        /// </summary>
        private string fieldName;
        private string reason;
        private string location;
        private string contact;
        /// <summary>
        /// Used as the digest name for the signature objects, the digest container and PdfPKCS7, so
        /// one value must serve all steps of a deferred signing.
        /// </summary>
        private string hashAlgorithm = DigestAlgorithms.SHA256;
        private Type signerType;
        /// <summary>
        /// GRAPHIC by default, so SignatureImage must be set before signing, or
        /// ProcessSignatureAppareance throws.
        /// </summary>
        private PdfSignatureAppearance.RenderingMode renderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;
        /// <summary>
        /// Chooses the CMS flavour passed to iText and, in the deferred flow, the signature
        /// dictionary's sub-filter.
        /// </summary>
        private CryptoStandard standard = CryptoStandard.CADES;
        private string signatureDescription;
        private ImageData signatureImage;
        /// <summary>
        /// Zero, the default, means the size is found by FindFontSize for the box at signing time.
        /// </summary>
        private int descriptionFontSize;
        /// <summary>
        /// Applied only in the DESCRIPTION rendering mode.
        /// </summary>
        private bool descriptionStyleItalic;
        private Color textColor = ColorConstants.BLACK;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="inputPdf">Path to the input PDF file</param>
        /// <param name="ouputPdf">Path to the oupput PDF file</param>
        /// <param name="cert">X509 Certificate</param>
        public PdfSigner(string inputPdf, string ouputPdf, X.X509Certificate2 cert)
        {
            // Values are stored unchecked; a null certificate or a missing input file is reported
            // only when signing starts.
            this.inputPdf = inputPdf;
            this.ouputPdf = ouputPdf;
            this.certificate = cert;
            // Runs after the fields are set; if it throws, the constructor fails and no instance
            // is returned.
            Authorization.ValidateLicense();
        }

        /// <summary>
        /// Gets or sets the hash algorithm. (SHA256 by default)
        /// </summary>
        public string HashAlgorithm
        {
            get
            {
                return hashAlgorithm;
            }
            set
            {
                this.hashAlgorithm = value;
            }
        }

        /// <summary>
        /// Gets or sets a value to use RSAPSS or RSASSA-PSS Signature scheme
        /// </summary>
        public bool RSAPSSMode
        {
            get
            {
                return rsaPSSMode;
            }
            set
            {
                this.rsaPSSMode = value;
            }
        }

        /// <summary>
        /// Adobe standard or ISO (CAdES)
        /// </summary>
        /// 
        public CryptoStandard Standard
        {
            get
            {
                return standard;
            }
            set
            {
                standard = value;
            }
        }
        /// <summary>
        /// The input PDF file path
        /// </summary> 
        public string InputPdf { get { return inputPdf; } }
        /// <summary>
        /// The output PDF file path
        /// </summary>
        public string OutputPdf { get { return ouputPdf; } }

        /// <summary>
        /// The X509 Certificate
        /// </summary>
        public X.X509Certificate2 Certificate { get { return certificate; } }

        /// <summary>
        /// Get or Set the field name
        /// </summary>
        public string FieldName { get { return fieldName; } private set { fieldName = value; } }
        /// <summary>
        /// Gets or sets the signature reason
        /// </summary>
        public string Reason { get { return reason; } set { reason = value; } }
        /// <summary>
        /// Gets or sets the signature location
        /// </summary>
        public string Location { get { return location; } set { location = value; } }
        /// <summary>
        /// Gets or sets the descriptive name for the entity responsible for the signature
        /// </summary>
        public string Contact { get { return contact; } set { contact = value; } }

        /// <summary>
        /// Gets or sets the rendering mode.
        /// </summary>
        /// <value>
        /// The rendering mode.
        /// </value>
        public PdfSignatureAppearance.RenderingMode RenderingMode
        {
            get
            {
                return renderingMode;
            }
            set
            {
                renderingMode = value;
            }
        }
        /// <summary>
        /// Gets or sets the signature description.
        /// </summary>
        /// <value>
        /// The signature description. It is the custom signature description of this signature.
        /// </value>
        public string SignatureDescription
        {
            get
            {
                return signatureDescription;
            }
            set
            {
                signatureDescription = value;
            }
        }
        /// <summary>
        /// Gets or sets the signature image.
        /// </summary>
        /// <value>
        /// The signature image.
        /// </value>
        public ImageData SignatureImage
        {
            get
            {
                return signatureImage;
            }
            set
            {
                signatureImage = value;
            }
        }

        /// <summary>
        /// Gets or sets the size of the font of signature description when it is rendered.
        /// </summary>
        /// <value>
        /// The size of the font.
        /// </value>
        public int DescriptionFontSize
        {
            get
            {
                return descriptionFontSize;
            }
            set
            {
                descriptionFontSize = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [signature description covert italic style].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [signature description covert italic style]; otherwise, <c>false</c>.
        /// </value>
        public bool DescriptionStyleItalic
        {
            get
            {
                return descriptionStyleItalic;
            }
            set
            {
                descriptionStyleItalic = value;
            }
        }

        /// <summary>
        /// Gets or sets color of the signature text
        /// </summary>
        /// <value>
        /// Color of the signarure
        /// </value>
        public Color TextColor
        {
            get
            {
                return textColor;
            }
            set
            {
                textColor = value;
            }
        }

        /// <summary>
        /// Gets or sets the type of the signer.
        /// </summary>
        /// <value>
        /// The type of the signer.
        /// </value>
        public Type SignerType
        {
            get
            {
                return signerType;
            }
            set
            {
                signerType = value;
            }
        }

        /// <summary>
        /// Draws the visible signature on layer 2 of the appearance. Canvases are placed from the
        /// origin of the appearance box, so only the width and height of rect set the drawing area
        /// there. The chosen mode decides whether an image, text or both are drawn.
        /// </summary>
        private void ProcessSignatureAppareance(PdfDocument document, PdfSignatureAppearance appearance, Rectangle rect)
        {
            float halfWidth, boxHeight, imgWidth, imgHeight;
            Paragraph descriptionPara;
            Canvas descriptionCanvas;
            Rectangle descriptionRect;
            PdfCanvas canvas = new PdfCanvas(appearance.GetLayer2(), document);

            // Embeds the font from resources with Identity-H encoding, so any Unicode glyph in the
            // font, such as the Vietnamese labels, can be shown; subsetting keeps only the glyphs
            // used.
            PdfFont font = PdfFontFactory.CreateFont(Properties.Resources.times, "Identity-H",
                         PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
            font.SetSubset(true);
            appearance.SetLayer2Font(font);

            // Modes other than the three below draw nothing here.
            switch (this.RenderingMode)
            {
                case PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION:
                    if (this.SignatureImage == null)
                        throw new Exception("Image data is not found.");

                    //process image 
                    imgWidth = SignatureImage.GetWidth();
                    imgHeight = SignatureImage.GetHeight();
                    // The image column is at most half the box. Example: box 200x50 gives
                    // halfWidth 100 and rateRect 2; a 300x100 image (rate 3) keeps column 100,
                    // while a 100x100 image (rate 1) narrows it to 50*100/100 = 50, leaving 150
                    // for the text.
                    halfWidth = rect.GetWidth() / 2;
                    boxHeight = rect.GetHeight();
                    float rateImage = imgWidth / imgHeight;
                    float rateRect = halfWidth / boxHeight;
                    float columnWidth = halfWidth;
                    if (rateRect > rateImage)
                    {
                        columnWidth = boxHeight * imgWidth / imgHeight;
                    }
                    // Placed at the origin, so the image occupies the left columnWidth of the box.
                    Rectangle graphicRect = new Rectangle(columnWidth, boxHeight);
                    // The text fills the rest of the box to the right of the image, from x = columnWidth
                    // to the full width.
                    descriptionRect = new Rectangle(columnWidth, 0, rect.GetWidth() - columnWidth, boxHeight);
                    Canvas canvasImage = new Canvas(canvas, graphicRect);
                    Image image = new Image(SignatureImage);
                    image.SetAutoScale(true);
                    image.SetHorizontalAlignment(HorizontalAlignment.CENTER);

                    Div block = new Div();
                    // Max sizes come from the image canvas graphicRect. Auto-scaling keeps the image
                    // proportional within its container.
                    image.SetMaxHeight(graphicRect.GetHeight()).SetMaxWidth(graphicRect.GetWidth());
                    // The Div is fixed to the column size and centred vertically, so a short image
                    // sits in the middle of its column instead of at the top.
                    block.SetHeight(graphicRect.GetHeight()).SetWidth(graphicRect.GetWidth()).SetVerticalAlignment(VerticalAlignment.MIDDLE).SetHorizontalAlignment(HorizontalAlignment.CENTER);

                    block.Add(image);
                    canvasImage.Add(block);

                    // The generated default is written back to the property, so later signings
                    // with this instance reuse the same text, including its time stamp.
                    if (string.IsNullOrEmpty(SignatureDescription))
                        SignatureDescription = PdfSigner.GetDefaultDescription(Certificate);
                    descriptionCanvas = new Canvas(canvas, descriptionRect);

                    // Zero margin and a 0.9 line leading pack lines tightly, which raises the size
                    // the auto-fit can reach.
                    descriptionPara = new Paragraph(SignatureDescription).SetFont(font).SetMargin(0).SetMultipliedLeading(0.9f);
                    descriptionPara.SetFontColor(TextColor).SetTextAlignment(TextAlignment.LEFT);
                    float fontSize = DescriptionFontSize;
                    // FindFontSize leaves the paragraph at its last probe size; the next call sets
                    // the size actually used.
                    if (DescriptionFontSize == 0)
                    {
                        fontSize = FindFontSize(descriptionPara, descriptionCanvas, descriptionRect);
                    }
                    descriptionPara.SetFontSize(fontSize);
                    descriptionCanvas.Add(descriptionPara);
                    break;
                case PdfSignatureAppearance.RenderingMode.GRAPHIC:
                    if (this.SignatureImage == null)
                        throw new Exception("Image data is not found.");

                    // Image-only mode gives the image the whole box.
                    Canvas canvasImage2 = new Canvas(canvas, new Rectangle(rect.GetWidth(), rect.GetHeight()));
                    Image image2 = new Image(SignatureImage);

                    image2.SetAutoScale(true);
                    image2.SetHorizontalAlignment(HorizontalAlignment.CENTER);

                    Div block2 = new Div();
                    image2.SetMaxHeight(rect.GetHeight()).SetMaxWidth(rect.GetWidth());
                    block2.SetHeight(rect.GetHeight()).SetWidth(rect.GetWidth()).SetVerticalAlignment(VerticalAlignment.MIDDLE).SetHorizontalAlignment(HorizontalAlignment.CENTER);

                    block2.Add(image2);
                    canvasImage2.Add(block2);
                    break;
                case PdfSignatureAppearance.RenderingMode.DESCRIPTION:
                    if (string.IsNullOrEmpty(SignatureDescription))
                        SignatureDescription = PdfSigner.GetDefaultDescription(Certificate);
                    // Text-only mode lays the text out over the whole box, from the origin.
                    Rectangle rect3 = new Rectangle(rect.GetWidth(), rect.GetHeight());
                    Canvas descriptionCanvas2 = new Canvas(canvas, rect3);

                    descriptionPara = new Paragraph(SignatureDescription).SetFont(font).SetMargin(0).SetMultipliedLeading(0.9f);
                    descriptionPara.SetTextAlignment(TextAlignment.LEFT).SetFontColor(TextColor);
                    // Italic is set before sizing, so the auto-fit measures the italic text.
                    if (DescriptionStyleItalic)
                        descriptionPara.SetItalic();
                    fontSize = DescriptionFontSize;
                    if (DescriptionFontSize == 0)
                    {
                        // Auto-fit happens only when no size was set.
                        fontSize = FindFontSize(descriptionPara, descriptionCanvas2, rect);
                    }
                    descriptionPara.SetFontSize(fontSize);
                    descriptionCanvas2.Add(descriptionPara);
                    break;
            }
        }

        /// <summary>
        /// Binary search for the largest font size between 1 and 60 at which the paragraph lays out
        /// fully in pdfRect. Each probe lays out a detached renderer and draws nothing. The range
        /// halves until it is 0.1 wide or less, which takes 10 rounds from 59. Example: 30.5
        /// overflows, so right becomes 30.5; 15.75 fits, so left becomes 15.75. The value returned
        /// is the last size that fitted, or 1 if none did, since 1 itself is never tested.
        /// </summary>
        private float FindFontSize(Paragraph p, Canvas canvas, Rectangle pdfRect)
        {
            float left = 1.0f, right = 60.0f;

            while (Math.Abs(left - right) > 0.1)
            {
                float mid = (left + right) / 2;

                p.SetFontSize(mid);
                // Parenting to the canvas renderer lets font and other inherited properties
                // resolve as they would when the paragraph is really added.
                IRenderer renderer = p.CreateRendererSubTree().SetParent(canvas.GetRenderer());
                // A LayoutArea for page 1 sized to pdfRect; a FULL result means the whole text
                // fit.
                LayoutContext layoutContext = new LayoutContext(new LayoutArea(1, pdfRect));

                if (renderer.Layout(layoutContext).GetStatus() == LayoutResult.FULL)
                {
                    left = mid;
                }
                else
                {
                    right = mid;
                }
            }
            return left;
        }

        /// <summary>
        /// Signs the specified page.
        /// </summary>
        /// <param name="page">The page.</param>
        /// <param name="llx">coordinate X of the lower left corner. PDF units.</param>
        /// <param name="lly">coordinate Y of the lower left corner. PDF units.</param>
        /// <param name="width">width of the signature. PDF units.</param>
        /// <param name="height">height of the signature. PDF units.</param>
        /// <param name="tsc">Time-stamp client</param>
        /// <param name="ocsp">OCSP client</param>
        /// <exception cref="System.Exception">Certificate is not found.</exception>
        /// <exception cref="System.Exception">Input pdf is not found</exception>
        public void Sign(int page, int llx, int lly, int width, int height, ITSAClient tsc, IOcspClient ocsp = null)
        {
            // Checked before the try, so these failures leave any existing output file in place.
            if (this.Certificate == null)
                throw new Exception("Certificate is not found.");

            if (!File.Exists(InputPdf))
                throw new Exception("Input pdf is not found");

            // Declared outside the try so that the catch and finally blocks can close them.
            FileStream outputStream = null;
            PdfReader signerReader = null;
            try
            {
                lock (lockObj)
                {
                    // Clamped below: a page of 7 in a 5-page file becomes 5; 0 or a negative page
                    // becomes 1.
                    int toPage = page;
                    IList<string> names = null;
                    try
                    {
                        // FileMode.Create truncates an existing output file. Permission and IO
                        // errors are rethrown with Vietnamese messages, which then go through the
                        // outer catch.
                        outputStream = new FileStream(OutputPdf, FileMode.Create);
                    }
                    catch (SecurityException)
                    {
                        throw new Exception("Không có quyền tạo file đầu ra");
                    }
                    catch (IOException)
                    {
                        throw new Exception("Không thể tạo file đầu ra, file có thể đang được sử dụng");
                    }
                    // This first reader only counts pages and lists existing signatures; it is
                    // closed before the signer opens its own reader.
                    using (PdfReader reader = new PdfReader(InputPdf))
                    {
                        PdfDocument inputDoc = new PdfDocument(reader);
                        int totalPage = inputDoc.GetNumberOfPages();

                        if (page > totalPage)
                            toPage = inputDoc.GetNumberOfPages();
                        else if (page <= 0)
                            toPage = 1;

                        names = new SignatureUtil(inputDoc).GetSignatureNames();
                        inputDoc.Close();
                    }

                    // Append mode adds the signature as an incremental update, so earlier
                    // revisions and their signatures stay byte-identical. The reader is assigned
                    // inline so the catch can close it.
                    iText.Signatures.PdfSigner signer = new iText.Signatures.PdfSigner(signerReader = new PdfReader(InputPdf), outputStream, new StampingProperties().UseAppendMode());

                    // Only a document with no signatures yet is certified, with form filling
                    // allowed; later signatures are approval signatures.
                    if (names.Count <= 0)
                        signer.SetCertificationLevel(iText.Signatures.PdfSigner.CERTIFIED_FORM_FILLING);

                    PdfSignatureAppearance ap = signer.GetSignatureAppearance();
                    // rect is in page coordinates and places the field on the clamped page.
                    Rectangle rect = new Rectangle(llx, lly, width, height);
                    ap.SetPageRect(rect).SetPageNumber(toPage);
                    ap.SetRenderingMode(RenderingMode);

                    // The signing time is the local clock at this point.
                    signer.SetSignDate(DateTime.Now);
                    var cert = new CertInfo(Certificate);
                    // Each fallback comes from the certificate: the reason is a prefix plus the
                    // certificate's text, the location is the organization alone or "organization,
                    // location".
                    ap.SetReason(string.IsNullOrEmpty(Reason) ? $"Ký bởi {cert.ToString()}" : Reason);
                    if (!string.IsNullOrEmpty(Location))
                        ap.SetLocation(Location);
                    else
                    {
                        string loc = cert.Location;
                        if (string.IsNullOrEmpty(loc))
                            ap.SetLocation(cert.O);
                        else
                            ap.SetLocation($"{cert.O}, {loc}");
                    }
                    ap.SetContact(string.IsNullOrEmpty(Contact) ? PdfSigner.DEFAULT_CONTACT : Contact);

                    // The appearance is drawn before SignDetached, which writes and closes the
                    // document.
                    ProcessSignatureAppareance(signer.GetDocument(), ap, rect);

                    try
                    {
                        IExternalSignature pks = null;
                        // The public key algorithm OID selects the signer: the first value yields
                        // RSA or RSA-PSS depending on RSAPSSMode, the second ECDSA. Any other key
                        // throws, and the catch below rewraps that with its last message.
                        if (Certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
                        {
                            if (RSAPSSMode == true)
                                pks = new RSAPSSSignature(Certificate, HashAlgorithm);
                            else
                                pks = new RSASignature(Certificate, HashAlgorithm);

                        }
                        else if (Certificate.PublicKey.Oid.Value == "1.2.840.10045.2.1")
                        {
                            pks = new ECDSASignature(Certificate, HashAlgorithm);
                        }
                        else
                            throw new Exception("unsupported algorithm");

                        // The chain holds only the signing certificate, converted to BouncyCastle
                        // form.
                        Org.BouncyCastle.X509.X509CertificateParser parser = new Org.BouncyCastle.X509.X509CertificateParser();
                        Org.BouncyCastle.X509.X509Certificate[] chain = { parser.ReadCertificate(Certificate.RawData) };

                        // CRL is null and the estimated size is 0, so iText chooses the reserved
                        // size.
                        signer.SignDetached(pks, chain, null, ocsp, tsc, 0, Standard);
                        // Reached only when SignDetached returns without throwing.
                        Utils.SIGN_GMON_v1(Certificate.SerialNumber);
                    }
                    catch (Exception cex)
                    {
                        // Messages are matched in order, so a message holding both "TSP" and
                        // "OCSP" is reported as a time-stamp error; anything unmatched gets the
                        // last message. The original exception is kept as the inner one.
                        if (cex.Message.Contains("TSP"))
                        {
                            throw new Exception("Lỗi cấp dấu thời gian", cex);

                        }
                        else if (cex.Message.Contains("OCSP"))
                        {
                            throw new Exception("Lỗi xác thực chứng thư", cex);
                        }
                        else if (cex.Message.Contains("Privilege"))
                        {
                            throw new Exception("Người dùng được phép ký, mã pin không đúng", cex);
                        }
                        else
                        {
                            throw new Exception("Lỗi sử dụng dịch vụ cấp dấy thời gian khi ký, hãy chắc chắn rằng dịch vụ khả dụng", cex);
                        }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                // The error is logged wrapped before cleanup, so a later failure to delete the
                // file does not hide it.
                Utils.WriteLog(new Exception("Error in Sign PDF", ex), true);
                // The output stream is closed first, because the file cannot be deleted while it
                // is held open.
                if (outputStream != null)
                    outputStream.Close();
                if (signerReader != null)
                    signerReader.Close();
                // A failure to delete is only logged, so the original exception is still the one
                // rethrown.
                if (File.Exists(OutputPdf))
                {
                    try
                    {
                        File.Delete(OutputPdf);
                    }
                    catch (Exception exx)
                    {
                        Utils.WriteLog(exx, true);
                    }
                }
                throw ex;
            }
            finally
            {
                // Runs after the catch too; closing a FileStream twice does no harm.
                if (outputStream != null)
                    outputStream.Close();
            }
        }
        /// <summary>
        /// Prepares the signature field on the specified page and computes the hash of the document bytes.
        /// </summary>
        /// <param name="page">The page.</param>
        /// <param name="llx">coordinate X of the lower left corner. PDF units.</param>
        /// <param name="lly">coordinate Y of the lower left corner. PDF units.</param>
        /// <param name="width">width of the signature. PDF units.</param>
        /// <param name="height">height of the signature. PDF units.</param>
        /// <param name="embeddedTsp">Reserve space for an embedded time-stamp</param>
        /// <exception cref="System.Exception">Certificate is not found.</exception>
        /// <exception cref="System.Exception">Input pdf is not found</exception>
        public void SignDefferredStep1(int page, int llx, int lly, int width, int height, bool embeddedTsp = true)
        {
            // Same checks as Sign, made outside the try, so an existing output file survives them.
            if (this.Certificate == null)
                throw new Exception("Certificate is not found.");

            if (!File.Exists(InputPdf))
                throw new Exception("Input pdf is not found");

            FileStream outputStream = null;
            PdfReader signerReader = null;
            try
            {
                lock (lockObj)
                {
                    int toPage = page;
                    IList<string> names = null;
                    using (PdfReader reader = new PdfReader(InputPdf))
                    {
                        PdfDocument inputDoc = new PdfDocument(reader);
                        try
                        {
                            // Unlike Sign, the output is created while the page-count reader is
                            // still open.
                            outputStream = new FileStream(OutputPdf, FileMode.Create);
                        }
                        catch (SecurityException)
                        {
                            throw new Exception("Không có quyền tạo file đầu ra");
                        }
                        catch (IOException)
                        {
                            throw new Exception("Không thể tạo file đầu ra, file có thể đang được sử dụng");
                        }
                        int totalPage = inputDoc.GetNumberOfPages();

                        // Same page clamping as Sign.
                        if (page > totalPage)
                            toPage = inputDoc.GetNumberOfPages();
                        else if (page <= 0)
                            toPage = 1;

                        names = new SignatureUtil(inputDoc).GetSignatureNames();
                        inputDoc.Close();
                    }

                    // Append mode, as in Sign, so existing signatures stay valid once the deferred
                    // signature is added.
                    iText.Signatures.PdfSigner signer = new iText.Signatures.PdfSigner(signerReader = new PdfReader(InputPdf), outputStream, new StampingProperties().UseAppendMode());

                    if (names.Count <= 0)
                        signer.SetCertificationLevel(iText.Signatures.PdfSigner.CERTIFIED_FORM_FILLING);

                    PdfSignatureAppearance ap = signer.GetSignatureAppearance();
                    Rectangle rect = new Rectangle(llx, lly, width, height);
                    ap.SetPageRect(rect).SetPageNumber(toPage);
                    ap.SetRenderingMode(RenderingMode);

                    signer.SetSignDate(DateTime.Now);

                    // iText picks an unused name; it is stored in FieldName because
                    // SignDefferredFinal must address the same field.
                    var newFieldName = signer.GetNewSigFieldName();
                    signer.SetFieldName(newFieldName);
                    FieldName = newFieldName;

                    var cert = new CertInfo(Certificate);
                    ap.SetReason(string.IsNullOrEmpty(Reason) ? $"Ký bởi {cert.ToString()}" : Reason);
                    if (!string.IsNullOrEmpty(Location))
                        ap.SetLocation(Location);
                    else
                    {
                        string loc = cert.Location;
                        if (string.IsNullOrEmpty(loc))
                            ap.SetLocation(cert.O);
                        else
                            ap.SetLocation($"{cert.O}, {loc}");
                    }
                    ap.SetContact(string.IsNullOrEmpty(Contact) ? PdfSigner.DEFAULT_CONTACT : Contact);
                    // The appearance is fixed now; SignDefferredFinal only fills the signature
                    // contents.
                    ProcessSignatureAppareance(signer.GetDocument(), ap, rect);

                    try
                    {
                        // Bytes reserved for the container that SignDefferredFinal will write:
                        // 8192, or 12288 when space for an embedded time stamp is wanted. The
                        // final container must fit in this space.
                        int estimatedSize = 8192;
                        if (embeddedTsp)
                            estimatedSize = estimatedSize + 4096;

                        // The sub-filter follows Standard: CAdES detached for CADES, PKCS#7
                        // detached otherwise.
                        ExternalDigestContainer pKLiteSigContainer = new ExternalDigestContainer(PdfName.Adobe_PPKLite,
                            Standard == CryptoStandard.CADES ? PdfName.ETSI_CAdES_DETACHED : PdfName.Adbe_pkcs7_detached,
                            HashAlgorithm);
                        // iText writes the file with an empty contents placeholder and passes the
                        // signed byte ranges to the container, which only hashes them.
                        signer.SignExternalContainer(pKLiteSigContainer, estimatedSize);

                        // Taken from the container after SignExternalContainer returns, so it is
                        // set only when preparation succeeds.
                        docBytesHash = pKLiteSigContainer.GetDocBytesHash();
                    }
                    catch (Exception cex)
                    {
                        throw new Exception("Lỗi trong quá trình tạo byte[] chứa giá trị băm của file dữ liệu", cex);
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                Utils.WriteLog(new Exception("Error in Sign PDF", ex), true);
                if (outputStream != null)
                    outputStream.Close();
                if (signerReader != null)
                    signerReader.Close();
                if (File.Exists(OutputPdf))
                {
                    try
                    {
                        File.Delete(OutputPdf);
                    }
                    catch (Exception exx)
                    {
                        Utils.WriteLog(exx, true);
                    }
                }
                throw ex;
            }
            finally
            {
                if (outputStream != null)
                    outputStream.Close();
            }
        }
        /// <summary>
        /// Null before SignDefferredStep1 has succeeded on this instance.
        /// </summary>
        public byte[] GetDocBytesHash()
        {
            return docBytesHash;
        }
        /// <summary>
        /// Builds the signed attributes over the stored document hash for the configured standard,
        /// without OCSP or CRL data; these bytes are what the external signer signs. Needs
        /// SignDefferredStep1 to have run on this instance first.
        /// </summary>
        public byte[] GetDataToBeSign()
        {
            Org.BouncyCastle.X509.X509CertificateParser parser = new Org.BouncyCastle.X509.X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate[] chain = { parser.ReadCertificate(Certificate.RawData) };

            // No private key is given, since the signature is made outside this class.
            var pkcs7Container = new PdfPKCS7(null, chain, HashAlgorithm, false);
            return pkcs7Container.GetAuthenticatedAttributeBytes(docBytesHash, Standard, null, null);
        }

        /// <summary>
        /// Embeds a signature made over GetDataToBeSign's bytes. fieldName and docBytesHash must be
        /// the values from SignDefferredStep1, and the document read from InputPdf must already
        /// hold that empty field. signatureAlgorithm names the algorithm the external signer used.
        /// </summary>
        public void SignDefferredFinal(string fieldName, byte[] docBytesHash, byte[] signature, string signatureAlgorithm, ITSAClient tsc)
        {
            Org.BouncyCastle.X509.X509CertificateParser parser = new Org.BouncyCastle.X509.X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate[] chain = { parser.ReadCertificate(Certificate.RawData) };

            // The container rebuilds the signed attributes from docBytesHash, so a different hash
            // gives a CMS structure that does not match the signed bytes.
            var externalSignatureContainer = new DeferredSignatureContainer(
                docBytesHash,
                signature,
                chain,
                tsc,
                HashAlgorithm,
                signatureAlgorithm,
                Standard);

            using (PdfDocument document = new PdfDocument(new PdfReader(InputPdf)))
            {
                using (FileStream fileStreamOutput = new FileStream(OutputPdf, FileMode.Create))
                {
                    // iText writes the document to the output with the container's bytes in the
                    // placeholder of the named field.
                    iText.Signatures.PdfSigner.SignDeferred(document, fieldName, fileStreamOutput, externalSignatureContainer);
                }

                document.Close();
            }
        }
        /// <summary>
        /// Set the descriptive signature text
        /// </summary>
        /// <param name="tochuc">Tên tổ chức ký(phải trùng chính xác tên tổ chức có trên chứng thư số).</param>
        /// <param name="ghichu">Ghi chú về tài liệu, vùng ký, mục đích v.v.</param>
        /// <param name="addDate">Tick để  kèm theo cả ghi thời gian ký, không tick thì ghi tên tổ chức trên dòng cuối</param>
        /// <param name="addEmail">Tick để  kèm theo cả email tổ chức trên chứng thư số.</param>
        /// <exception cref="System.Exception">Thông tin tổ chức trong tham số và thông tin trên chứng thư số không giống nhau.</exception>
        public void SetSignatureText(string tochuc, string ghichu, bool addDate = true, bool addEmail = true)
        {
            // The description is built from certificate fields plus the caller's organization and
            // note.
            var cert = new CertInfo(Certificate);
            StringBuilder sbSignInfo = new StringBuilder();
            string commonName = cert.CommonName;
            string email = cert.Email;
            // With both parts present this is "OU - O", for example "Dept - Org".
            string organization = string.IsNullOrEmpty(cert.OU) ? cert.O : cert.OU + " - " + cert.O;
            string dNow;
            // Taken when this method runs, not when the document is signed.
            dNow = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            // Case-insensitive substring test: "org" passes for "Dept - Org"; an empty tochuc
            // always passes, and a null one throws.
            if (organization.IndexOf(tochuc, StringComparison.OrdinalIgnoreCase) == -1)
                throw new Exception("Thông tin tổ chức trong tham số và thông tin trên chứng thư số không giống nhau.");

            sbSignInfo.Append("Người ký: " + commonName);
            if (addEmail)
            {
                if (!String.IsNullOrEmpty(email))
                {
                    sbSignInfo.Append(Environment.NewLine);
                    sbSignInfo.Append("Email: ");
                    sbSignInfo.Append(email);
                }
            }
            sbSignInfo.Append(Environment.NewLine);
            sbSignInfo.Append("Ký bởi: ");
            // The line shows the caller's tochuc, not the full organization from the certificate.
            sbSignInfo.Append(tochuc);
            if (addDate)
            {
                sbSignInfo.Append(Environment.NewLine);
                sbSignInfo.Append("Thời gian ký: ");
                sbSignInfo.Append(dNow);
            }
            sbSignInfo.Append(Environment.NewLine);
            sbSignInfo.Append("Mục đích: ");
            sbSignInfo.Append(ghichu);
            // Written to the field directly; ProcessSignatureAppareance then uses it instead of
            // the default text.
            signatureDescription = sbSignInfo.ToString();

        }
        /// <summary>
        /// Check if the file is pdf or not.
        /// </summary>
        /// <param name="filename">filename</param>
        /// <returns>True (If the file is PDF). False (If the file is not PDF)</returns>
        public static bool IsPDF(string filename)
        {
            try
            {
                // Returns true whenever a PdfReader can be built on the path; any exception, such
                // as a missing file, gives false.
                using (var reader = new PdfReader(filename))
                {
                    reader.Close();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Gets the image data from  file.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns></returns>
        public static ImageData GetImageData(string filename)
        {
            // ImageDataFactory detects the image format from the file contents.
            return ImageDataFactory.Create(filename);
        }
        /// <summary>
        /// Gets the default description.
        /// </summary>
        /// <param name="cert">The cert.</param>
        /// <param name="addLabel">if set to <c>true</c> [add label].</param>
        /// <param name="addEmail">if set to <c>true</c> [add email].</param>
        /// <param name="addOrganization">if set to <c>true</c> [add organization].</param>
        /// <param name="addDate">if set to <c>true</c> [add date].</param>
        /// <returns></returns>
        public static string GetDefaultDescription(X.X509Certificate2 cert,
            bool addLabel = true,
            bool addEmail = true,
            bool addOrganization = true,
            bool addDate = true)
        {
            // Two layouts: labelled lines when addLabel is true, bare values one per line
            // otherwise. The email appears only when requested and present. Example: no label, no
            // email in the certificate, organization and date on gives "name", then organization,
            // then date, each on its own line.
            var certinfo = new CertInfo(cert);
            StringBuilder sbSignInfo = new StringBuilder();
            string commonName = certinfo.CommonName;
            string email = certinfo.Email;
            string organization = string.IsNullOrEmpty(certinfo.OU) ? certinfo.O : certinfo.OU + " - " + certinfo.O;
            string dNow;
            // Local time in day.month.year hours:minutes:seconds form.
            dNow = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            if (addLabel)
            {
                sbSignInfo.Append("Người ký: " + commonName);
                if (addEmail && !String.IsNullOrEmpty(email))
                {
                    sbSignInfo.Append(Environment.NewLine);
                    sbSignInfo.Append("Email: ");
                    sbSignInfo.Append(email);
                }
                if (addOrganization)
                {
                    sbSignInfo.Append(Environment.NewLine);
                    sbSignInfo.Append("Ký bởi: ");
                    sbSignInfo.Append(organization);
                }
                if (addDate)
                {
                    sbSignInfo.Append(Environment.NewLine);
                    sbSignInfo.Append("Thời gian ký: ");
                    sbSignInfo.Append(dNow);
                }
            }
            else
            {
                sbSignInfo.Append(commonName);
                if (addEmail)
                {
                    if (!String.IsNullOrEmpty(email))
                    {
                        sbSignInfo.Append(Environment.NewLine);
                        sbSignInfo.Append(email);
                    }
                }
                if (addOrganization)
                {
                    sbSignInfo.Append(Environment.NewLine);
                    sbSignInfo.Append(organization);
                }
                if (addDate)
                {
                    sbSignInfo.Append(Environment.NewLine);
                    sbSignInfo.Append(dNow);
                }
            }
            return sbSignInfo.ToString();
        }
        /// <summary>
        /// Gets the page size of specified page.
        /// </summary>
        /// <param name="page">The page.</param>
        public Rectangle GetPageSize(int page)
        {
            // Clamps the page like the signing methods, so out-of-range pages give the first or
            // last page's size.
            using (PdfReader reader = new PdfReader(InputPdf))
            {
                using (PdfDocument inputDoc = new PdfDocument(reader))
                {
                    int totalPage = inputDoc.GetNumberOfPages();
                    if (page <= 0) page = 1;
                    if (page > totalPage) page = totalPage;
                    // Rotation is applied, so a 595x842 page rotated by 90 degrees reports
                    // 842x595, matching the coordinates used for the signature box.
                    return inputDoc.GetPage(page).GetPageSizeWithRotation();
                }
            }
        }
        /// <summary>
        /// Used by SignDefferredStep1: instead of signing, it keeps the digest of the byte ranges
        /// iText passes in, and sets the filter and sub-filter given at construction.
        /// </summary>
        internal class ExternalDigestContainer : IExternalSignatureContainer
        {
            private readonly PdfName filter;
            private readonly PdfName subFilter;
            private byte[] docBytesHash;
            private readonly string hashAlgorithm;

            public ExternalDigestContainer(PdfName filter, PdfName subFilter, string hashAlgorithm)
            {
                this.filter = filter;
                this.subFilter = subFilter;
                this.hashAlgorithm = hashAlgorithm;
            }

            public virtual byte[] GetDocBytesHash()
            {
                return docBytesHash;
            }

            public virtual byte[] Sign(Stream docBytes)
            {
                // docBytes covers the whole file except the contents placeholder. The empty return
                // leaves the reserved space blank for SignDefferredFinal.
                docBytesHash = DigestAlgorithms.Digest(docBytes, hashAlgorithm);
                return new byte[0];
            }

            public virtual void ModifySigningDictionary(PdfDictionary signDic)
            {
                signDic.Put(PdfName.Filter, filter);
                signDic.Put(PdfName.SubFilter, subFilter);
            }
        }

        /// <summary>
        /// Used by SignDefferredFinal to assemble the PKCS#7 container from a hash and signature
        /// computed earlier; the document bytes iText passes in are not read.
        /// </summary>
        internal class DeferredSignatureContainer : IExternalSignatureContainer
        {
            private readonly byte[] docBytesHash;

            private readonly byte[] extSignature;

            private readonly Org.BouncyCastle.X509.X509Certificate[] chain;

            private readonly ITSAClient tsaClient;

            private readonly CryptoStandard cryptoStandard;

            private readonly string digestAlgorithmOid;

            private readonly string signatureAlgorithmOid;
            public DeferredSignatureContainer(
                byte[] docBytesHash,
                byte[] extSignature,
                Org.BouncyCastle.X509.X509Certificate[] chain,
                ITSAClient tsaClient,
                string digestAlgorithmOid,
                string signatureAlgorithmOid,
                CryptoStandard cryptoStandard = CryptoStandard.CADES)
            {
                this.docBytesHash = docBytesHash;
                this.extSignature = extSignature;
                this.chain = chain;
                this.tsaClient = tsaClient;
                this.cryptoStandard = cryptoStandard;
                this.digestAlgorithmOid = digestAlgorithmOid;
                this.signatureAlgorithmOid = signatureAlgorithmOid;
            }
            public virtual byte[] Sign(Stream docBytes)
            {
                // No private key: the signature value comes from extSignature.
                PdfPKCS7 signEnginer = new PdfPKCS7(null, chain, digestAlgorithmOid, false);

                signEnginer.SetExternalDigest(extSignature, null, signatureAlgorithmOid);

                // Encodes with the stored hash, the chosen standard and the optional TSA client,
                // without OCSP or CRL data; the document must not have changed since the hash was
                // taken.
                return signEnginer.GetEncodedPKCS7(docBytesHash, cryptoStandard, tsaClient, null, null);
            }

            /// <summary>
            /// Left empty because the filter and sub-filter were written when SignDefferredStep1
            /// prepared the field.
            /// </summary>
            public virtual void ModifySigningDictionary(PdfDictionary signDic)
            {
            }
        }
    }
}
