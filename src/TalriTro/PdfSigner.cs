/*
 * Signs PDF files with an X509 certificate through iText, appending each signature as an
 * incremental update so the original bytes and earlier signatures stay intact. Callers set the
 * appearance and metadata properties and then pick a path. Sign gives a visible signature and
 * SignInvisible one with a zero-size box. The deferred path runs in order: SignDefferredStep1
 * reserves space and hashes the document, GetDataToBeSign builds the bytes an external signer must
 * sign, and SignDefferredFinal embeds that signature into the reserved field. Visible appearances
 * come from CreateApperance, which splits the box between image and text via CreateGraphic,
 * CreateText and the FindFontSize binary search. The deferred steps share docBytesHash and
 * FieldName on the instance, and each signing call holds a per-instance lock while it reads
 * InputPdf and overwrites OutputPdf, deleting the output on failure.
 */
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Signatures;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TalriTro.Properties;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509CertificateParser = Org.BouncyCastle.X509.X509CertificateParser;

namespace TalriTro
{
    /// <summary>
    /// Holds settings for one input/output pair and one certificate; setters are plain, so values
    /// set before a signing call are read during it, and SignatureDescription and Location can be
    /// filled in by the signing methods as a side effect.
    /// </summary>
    public class PdfSigner
    {
        /// <summary>
        /// Guards the signing bodies; being per instance, it only serializes calls on the same
        /// PdfSigner, not separate instances that write the same output file.
        /// </summary>
        private object locker = new object();

        //Default settings
        private byte[] docBytesHash;
        /// <summary>
        /// Rotation of the target page, written by Sign and normalized into 0–359 before the
        /// rotation-aware CreateApperance reads it; the deferred and invisible paths leave it
        /// untouched.
        /// </summary>
        private int docPageRotation = 0;
        /// <summary>
        /// When true, RSA keys sign through RSAPSSSignature instead of RSASignature; ECDSA keys
        /// ignore it.
        /// </summary>
        private bool rsaPssMode = false;

        private readonly string inputPdf;
        private readonly string outputPdf;
        private readonly X509Certificate2 certificate;

        private string fieldName;
        private string reason;
        private string location;
        private string contact;
        /// <summary>
        /// Read only by the rotation-aware CreateApperance in GRAPHIC_AND_DESCRIPTION mode: 1
        /// stacks image above text, 2 puts text beside the image aligned to the top, and any other
        /// value puts text beside the image centred vertically.
        /// </summary>
        private int signatureStyle = 0;
        /// <summary>
        /// Digest name read by every signing path, including all three deferred steps, so changing
        /// it between Step1, GetDataToBeSign and SignDefferredFinal makes them work with different
        /// digests.
        /// </summary>
        private string hashAlgorithm = "SHA-256";
        /// <summary>
        /// CMS by default; in the deferred path it also chooses the SubFilter written by
        /// PlaceholderSignatureContainer.
        /// </summary>
        private iText.Signatures.PdfSigner.CryptoStandard signatureStandard = iText.Signatures.PdfSigner.CryptoStandard.CMS;
        private PdfSignatureAppearance.RenderingMode renderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
        private Color textColor = ColorConstants.BLACK;
        private string signatureDescription;
        private ImageData signatureImage;
        /// <summary>
        /// Zero means the description is sized automatically with FindFontSize; any other value is
        /// used as the font size without checking that the text fits.
        /// </summary>
        private int descriptionFontSize = 0;
        private bool descriptionStyleItalic = false;
        /// <summary>
        /// Static and public, so assigning it changes the fallback contact for every instance whose
        /// Contact is empty.
        /// </summary>
        public static String DEFAULT_CONTACT = "" ;
        /// <summary>
        /// Stores the paths and certificate without checking them; Sign, SignInvisible and
        /// SignDefferredStep1 check the certificate and input file only when called.
        /// </summary>
        public PdfSigner(string inputPdf, string ouputPdf, X509Certificate2 cert)
        {
            this.inputPdf = inputPdf;
            outputPdf = ouputPdf;
            certificate = cert;
            // The license check runs after the fields are stored; any exception it raises aborts
            // construction.
            Authorization.ValidateLicense();
        }

        public string HashAlgorithm { get => hashAlgorithm; set => hashAlgorithm = value; }
        public bool RSAPSSMode { get => rsaPssMode; set => rsaPssMode = value; }
        public iText.Signatures.PdfSigner.CryptoStandard Standard
        {
            get => signatureStandard;
            set => signatureStandard = value;
        }
        public string InputPdf => inputPdf;

        public string OutputPdf => outputPdf;

        public X509Certificate2 Certificate => certificate;

        /// <summary>
        /// Filled only by SignDefferredStep1 with the field name iText generated; passing it to
        /// SignDefferredFinal completes that same field.
        /// </summary>
        public string FieldName { get => fieldName; private set => fieldName = value; }

        public string Reason { get => reason; set => reason = value; }

        public string Location { get => location; set => location = value; }

        public string Contact { get => contact; set => contact = value; }

        public int SignatureStyle { get => signatureStyle; set => signatureStyle = value; }

        public PdfSignatureAppearance.RenderingMode RenderingMode
        {
            get => renderingMode;
            set => renderingMode = value;
        }

        /// <summary>
        /// When empty at drawing time, CreateApperance fills it from GetDefaultDescription, and
        /// that text then stays set for later calls on the same instance.
        /// </summary>
        public string SignatureDescription { get => signatureDescription; set => signatureDescription = value; }

        public ImageData SignatureImage
        {
            get => signatureImage;
            set => signatureImage = value;
        }

        public int DescriptionFontSize { get => descriptionFontSize; set => descriptionFontSize = value; }

        public bool DescriptionStyleItalic { get => descriptionStyleItalic; set => descriptionStyleItalic = value; }
        public Color TextColor { get => textColor; set => textColor = value; }

        /// <summary>
        /// Create signature appearance
        /// </summary>
        private void CreateApperance(PdfDocument document, PdfSignatureAppearance appearance, Rectangle rect)
        {
            // This overload draws into layer 2 with box coordinates starting at the origin and
            // takes no account of page rotation or SignatureStyle; SignDefferredStep1 is its
            // caller.
            PdfCanvas canvas = new PdfCanvas(appearance.GetLayer2(), document);


            // Loads the Times font from embedded resources with Identity-H encoding, which
            // addresses glyphs by Unicode so the accented Vietnamese labels can be written;
            // subsetting is off, so the whole font is embedded.
            PdfFont textFont = PdfFontFactory.CreateFont(Resources.times, "Identity-H", PdfFontFactory.EmbeddingStrategy.PREFER_EMBEDDED);
            textFont.SetSubset(false);
            appearance.SetLayer2Font(textFont);

            Paragraph text = null;
            Canvas textCanvas = null;
            float fontSize = 6f;

            // Each listed case draws and returns; any rendering mode without a case leaves layer 2
            // with only the font set.
            switch (renderingMode)
            {
                case PdfSignatureAppearance.RenderingMode.GRAPHIC:
                    // Image modes throw before drawing anything when no SignatureImage was set.
                    if (signatureImage == null) throw new Exception("Signature image is null");
                    // The image is auto-scaled, capped to the box size and centred both ways
                    // inside a Div the size of the box.
                    Canvas graphicCanvas = new Canvas(canvas, new Rectangle(rect.GetWidth(), rect.GetHeight()));
                    Image img = new Image(signatureImage).SetAutoScale(true).SetHorizontalAlignment(HorizontalAlignment.CENTER);
                    Div graphicDiv = new Div().SetWidth(rect.GetWidth()).SetHeight(rect.GetHeight()).SetVerticalAlignment(VerticalAlignment.MIDDLE).SetHorizontalAlignment(HorizontalAlignment.CENTER);
                    img.SetMaxHeight(rect.GetHeight());
                    img.SetMaxWidth(rect.GetWidth());
                    graphicDiv.Add(img);
                    graphicCanvas.Add(graphicDiv);
                    return;
                case PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION:
                    if (signatureImage == null) throw new Exception("Signature image is null");
                    // The default text built here includes the email line, unlike the defaults
                    // built by DESCRIPTION mode and by the rotation-aware overload.
                    if (string.IsNullOrEmpty(SignatureDescription))
                    {
                        SignatureDescription = PdfSigner.GetDefaultDescription(Certificate);
                    }
                    float w = rect.GetWidth();
                    float h = rect.GetHeight();

                    // ar compares the box width with 40% of its height; a 200 × 50 box gives ar =
                    // 200 / (0.4 × 50) = 10.
                    float ar = w / (0.4f * h); // aspect ratio

                    float iw = signatureImage.GetWidth();
                    float ih = signatureImage.GetHeight();
                    float iar = iw / ih; // image aspect ratio

                    // By default the image column takes 40% of the width, 200 / 2.5 = 80 in that
                    // example.
                    float columnWidth = w / 2.5f;

                    // Looks prettier this way
                    if (ar > iar)
                    {
                        // When ar is larger than the image ratio, the column becomes as wide as
                        // the image would be at full box height. A 300 × 100 image (iar 3) in the
                        // 200 × 50 box gives 50 × 300 / 100 = 150, leaving 50 for text; an image
                        // wider than ratio 10 keeps the default 80.
                        columnWidth = (h * iw) / ih;
                    }

                    // The graphic sits at the box origin and the description takes the remaining
                    // strip to its right at full height.
                    Rectangle graphicRect = new Rectangle(columnWidth, h);
                    Rectangle descriptionRect = new Rectangle(columnWidth, 0, w - columnWidth, h);

                    Canvas graphicCanvas2 = new Canvas(canvas, graphicRect);
                    Image img2 = new Image(signatureImage).SetAutoScale(true).SetHorizontalAlignment(HorizontalAlignment.CENTER);
                    Div graphicDiv2 = new Div().SetWidth(graphicRect.GetWidth()).SetHeight(graphicRect.GetHeight()).SetVerticalAlignment(VerticalAlignment.MIDDLE).SetHorizontalAlignment(HorizontalAlignment.CENTER);
                    img2.SetMaxHeight(graphicRect.GetHeight());
                    img2.SetMaxWidth(graphicRect.GetWidth());
                    graphicDiv2.Add(img2);
                    graphicCanvas2.Add(graphicDiv2);

                    textCanvas = new Canvas(canvas, descriptionRect);
                    // Zero margins and leading 1 make the height measured by FindFontSize depend
                    // only on the wrapped lines themselves.
                    text = new Paragraph(SignatureDescription).SetFont(textFont).SetMargin(0).SetMultipliedLeading(1);
                    text.SetFontColor(TextColor);
                    text.SetTextAlignment(TextAlignment.LEFT);
                    fontSize = descriptionFontSize;
                    if (descriptionFontSize == 0)
                    {
                        fontSize = FindFontSize(text, textCanvas, descriptionRect);
                    }
                    text.SetFontSize(fontSize);
                    _ = textCanvas.Add(text);
                    return;
                case PdfSignatureAppearance.RenderingMode.DESCRIPTION:
                    // DESCRIPTION mode fills the whole box with text and needs no image; the
                    // default text drops the email line.
                    if (string.IsNullOrEmpty(SignatureDescription))
                    {
                        SignatureDescription = GetDefaultDescription(Certificate, true, false, true, true);
                    }
                    textCanvas = new Canvas(canvas, new Rectangle(rect.GetWidth(), rect.GetHeight()));
                    text = new Paragraph(SignatureDescription).SetFont(textFont).SetMargin(0).SetMultipliedLeading(1);
                    _ = text.SetTextAlignment(TextAlignment.LEFT);
                    _ = text.SetFontColor(TextColor);
                    if (descriptionStyleItalic)
                    {
                        _ = text.SetItalic();
                    }
                    fontSize = descriptionFontSize;
                    if (descriptionFontSize == 0)
                    {
                        fontSize = FindFontSize(text, textCanvas, rect);
                    }
                    _ = text.SetFontSize(fontSize);
                    _ = textCanvas.Add(text);
                    return;
            }
        }

        /// <summary>
        /// Rotation-aware overload used by Sign. It turns layer 2 so the appearance reads upright
        /// on a page with a /Rotate value, then lays content out in a textWidth × textHeight frame.
        /// Only 90, 180 and 270 change the frame, so Sign normalizes the angle before calling.
        /// </summary>
        private void CreateApperance(PdfDocument document, PdfSignatureAppearance appearance, Rectangle rect, int pageRotation)
        {
            PdfCanvas canvas = new PdfCanvas(appearance.GetLayer2(), document);
            float textWidth = rect.GetWidth();
            float textHeight = rect.GetHeight();

            // At 90 the frame's width and height swap, and the matrix maps a frame point (x, y) to
            // (W − y, x), where W is the box width; an H × W frame therefore lands exactly on the
            // W × H box.
            if (pageRotation == 90)
            {
                textWidth = rect.GetHeight();
                textHeight = rect.GetWidth();
                _ = canvas.ConcatMatrix(0, 1, -1, 0, rect.GetWidth(), 0);
            }
            else if (pageRotation == 180)
            {
                // At 180 the frame keeps its size and (x, y) maps to (W − x, H − y), turning the
                // drawing upside down inside the same box.
                _ = canvas.ConcatMatrix(-1, 0, 0, -1, rect.GetWidth(), rect.GetHeight());
            }
            else if (pageRotation == 270)
            {
                // At 270 the sizes swap again and (x, y) maps to (y, H − x), the opposite turn to
                // the 90 case.
                textWidth = rect.GetHeight();
                textHeight = rect.GetWidth();
                _ = canvas.ConcatMatrix(0, -1, 1, 0, 0, rect.GetHeight());
            }
            PdfFont textFont = PdfFontFactory.CreateFont(Resources.times, "Identity-H", PdfFontFactory.EmbeddingStrategy.PREFER_EMBEDDED);
            textFont.SetSubset(false);
            appearance.SetLayer2Font(textFont);

            Paragraph text = null;
            Canvas textCanvas = null;
            float fontSize = 6f;
            switch (RenderingMode)
            {
                case PdfSignatureAppearance.RenderingMode.GRAPHIC:
                    if (signatureImage == null) throw new Exception("Signature image is null");
                    Canvas graphicCanvas = new Canvas(canvas, new Rectangle(textWidth, textHeight));
                    Image img = new Image(signatureImage).SetAutoScale(true).SetHorizontalAlignment(HorizontalAlignment.CENTER);
                    Div graphicDiv = new Div().SetWidth(textWidth).SetHeight(textHeight).SetVerticalAlignment(VerticalAlignment.MIDDLE).SetHorizontalAlignment(HorizontalAlignment.CENTER);
                    img.SetMaxHeight(textHeight);
                    img.SetMaxWidth(textWidth);
                    graphicDiv.Add(img);
                    graphicCanvas.Add(graphicDiv);
                    return;
                case PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION:
                    if (signatureImage == null) { throw new Exception("Signature image is null"); }
                    if (string.IsNullOrEmpty(SignatureDescription))
                    {
                        // Here the default text leaves out the email line, matching DESCRIPTION
                        // mode.
                        SignatureDescription = GetDefaultDescription(Certificate, true, false, true, true);
                    }
                    float iw = SignatureImage.GetWidth();
                    float ih = SignatureImage.GetHeight();
                    float iar = iw / ih; // imageWidth / imageHeight

                    if (SignatureStyle == 1)
                    {
                        // Style 1 gives the image the top 7/20 of the frame and the text the rest;
                        // a frame 100 high gets a 35-high image strip starting at y = 65 and a
                        // 65-high text area from y = 0.
                        float graphicRectHeight = textHeight * 7 / 20;
                        Rectangle graphicRect2 = new Rectangle(0, textHeight - graphicRectHeight, textWidth, graphicRectHeight);
                        Rectangle descriptionRect = new Rectangle(0, 0, textWidth, textHeight - graphicRectHeight);
                        CreateGraphic(canvas, graphicRect2);
                        CreateText(canvas, textFont, descriptionRect, VerticalAlignment.MIDDLE);
                    }
                    else
                    {
                        // Same column rule as the unrotated overload, but computed in the rotated
                        // frame, so for 90 and 270 the box's height acts as the width.
                        float ar = textWidth / (0.4f * textHeight); // aspect ratio
                        float graphicRectWidth = textWidth / 2.5f;

                        // Looks prettier this way
                        if (ar > iar)
                        {
                            graphicRectWidth = (textHeight * iw) / ih;
                        }
                        Rectangle graphicRect = new Rectangle(0, 0, graphicRectWidth, textHeight);
                        Rectangle descriptionRect = new Rectangle(graphicRectWidth, 0, textWidth - graphicRectWidth, textHeight);

                        VerticalAlignment descriptionAlignment = VerticalAlignment.MIDDLE;
                        // Style 2 starts the text at the top of its strip; CreateText then adds
                        // the paragraph directly instead of inside a vertically centred Div.
                        if (SignatureStyle == 2)
                        {
                            descriptionAlignment = VerticalAlignment.TOP;
                        }
                        CreateGraphic(canvas, graphicRect);
                        CreateText(canvas, textFont, descriptionRect, descriptionAlignment);
                    }
                    return;
                case PdfSignatureAppearance.RenderingMode.DESCRIPTION:
                    if (string.IsNullOrEmpty(SignatureDescription))
                    {
                        SignatureDescription = GetDefaultDescription(Certificate, true, false, true, true);
                    }
                    Rectangle descriptionRect2 = new Rectangle(textWidth, textHeight);
                    textCanvas = new Canvas(canvas, descriptionRect2);
                    text = new Paragraph(SignatureDescription).SetFont(textFont).SetMargin(0).SetMultipliedLeading(1);
                    _ = text.SetTextAlignment(TextAlignment.LEFT);
                    _ = text.SetFontColor(TextColor);
                    if (DescriptionStyleItalic)
                    {
                        _ = text.SetItalic();
                    }
                    fontSize = DescriptionFontSize;
                    if (DescriptionFontSize == 0)
                    {
                        // The fit is measured against the whole frame, which for 90 and 270 has
                        // the box's sides swapped.
                        fontSize = FindFontSize(text, textCanvas, descriptionRect2);
                    }
                    _ = text.SetFontSize(fontSize);
                    _ = textCanvas.Add(text);
                    return;
            }
        }

        /// <summary>
        /// Binary-searches font sizes from 1 to 100 for the largest one at which the paragraph lays
        /// out completely inside rect.
        /// </summary>
        private float FindFontSize(Paragraph text, Canvas canvas, Rectangle rect)
        {
            float left = 1f;
            float right = 100f;
            // Stops once the bounds are within 0.02, which takes 13 halvings of the 99-wide range
            // (99 / 2^13 ≈ 0.012).
            while (Math.Abs(left - right) > 0.02f)
            {
                float fontSize = (left + right) / 2;
                text.SetFontSize(fontSize);
                // Each probe sets the size on the paragraph and builds a fresh renderer tied to
                // the canvas renderer, so layout uses the paragraph's current font and settings.
                iText.Layout.Renderer.IRenderer textRenderer = text.CreateRendererSubTree()
                            .SetParent(canvas.GetRenderer());
                iText.Layout.Layout.LayoutContext context =
                        new iText.Layout.Layout.LayoutContext(new iText.Layout.Layout.LayoutArea(1, rect));

                // A FULL result means everything fit, so the lower bound rises; a partial or
                // nothing result lowers the upper bound.
                if (textRenderer.Layout(context).GetStatus() != iText.Layout.Layout.LayoutResult.FULL)
                {
                    right = fontSize;
                }
                else
                {
                    left = fontSize;
                }
            }
            // Returns the last size known to fit, or 1 if no probe fit. The paragraph is left at
            // the last probed size, which is why callers set the returned size afterwards.
            return left;
        }

        /// <summary>
        /// Signs visibly at a box given as llx, lly, width and height on the chosen page. It maps
        /// the box into unrotated page coordinates, draws the appearance and signs through
        /// SignDetached. page is clamped into the document; tsc and ocsp go straight to iText and
        /// may be null. On any failure it logs, closes what it opened, deletes OutputPdf and
        /// rethrows.
        /// </summary>
        public void Sign(int page, int llx, int lly, int width, int height, ITSAClient tsc, IOcspClient ocsp = null)
        {
            if (Certificate == null)
            {
                throw new Exception("Signer certificate is null");
            }
            // These checks run before the try block and before OutputPdf is opened, so these
            // failures leave an existing output file untouched.
            if (!File.Exists(InputPdf)) { throw new Exception("InputPdf file doesn't exists"); }
            FileStream outputDocStream = null;
            PdfReader signerReader = null;
            try
            {
                lock (locker)
                {
                    int pageNumber = page;
                    Rectangle pageSize;
                    IList<String> signatures = null;

                    try
                    {
                        // FileMode.Create truncates an existing OutputPdf. Opening it before any
                        // PDF work makes a locked or forbidden output fail early with its own
                        // message.
                        outputDocStream = new FileStream(OutputPdf, FileMode.Create);
                    }
                    catch (System.Security.SecurityException)
                    {
                        throw new Exception("Don't have permission to sign");
                    }
                    catch (IOException)
                    {
                        throw new Exception("Output pdf file is locked. Please close the file.");
                    }

                    // A first, read-only pass gathers the page count, existing signature names,
                    // page rotation and size; that document is closed before the signer reopens
                    // InputPdf.
                    using (PdfReader reader = new PdfReader(inputPdf))
                    {
                        StampingProperties sp = new StampingProperties()
                                .UseAppendMode();
                        PdfDocument document = new PdfDocument(reader, sp);
                        int numOfPages = document.GetNumberOfPages();
                        // Out-of-range pages are clamped: in a 5-page file, page 9 becomes 5, and
                        // page 0 or −3 becomes 1.
                        if (page > numOfPages)
                        {
                            pageNumber = document.GetNumberOfPages();
                        }
                        else if (page <= 0)
                        {
                            pageNumber = 1;
                        }

                        // The existing signature names decide below whether this signature
                        // certifies the document.
                        signatures = new SignatureUtil(document).GetSignatureNames();

                        docPageRotation = document.GetPage(pageNumber).GetRotation();
                        // Normalizes the rotation into 0–359 so the switches match; −90 becomes
                        // ((−90 % 360) + 360) % 360 = 270, and 450 becomes 90.
                        docPageRotation = ((docPageRotation % 360) + 360) % 360;
                        // This is the unrotated page size, which the coordinate mapping below
                        // relies on.
                        pageSize = document.GetPage(pageNumber).GetPageSize();
                        document.Close();
                    }
                    // Append mode keeps the original bytes and earlier signatures; signerReader is
                    // kept in a variable so the catch block can close it.
                    iText.Signatures.PdfSigner pdfSigner = new iText.Signatures.PdfSigner(signerReader = new PdfReader(inputPdf), outputDocStream, new StampingProperties()
                            .UseAppendMode()
                            );
                    // When the file has no signatures yet, this one becomes a certification
                    // signature that still allows form filling; later signers add approval
                    // signatures.
                    if (signatures.Count <= 0)
                    {
                        pdfSigner.SetCertificationLevel(iText.Signatures.PdfSigner.CERTIFIED_FORM_FILLING);
                    }
                    PdfSignatureAppearance appearance = pdfSigner.GetSignatureAppearance();

                    // Tạo hiển thị chữ ký
                    Rectangle rect = new Rectangle(llx, lly, width, height);
                    // The edges are read from the caller's box before the box variable is replaced
                    // by the mapped rectangle.
                    float left = rect.GetLeft();
                    float bottom = rect.GetBottom();
                    float right = rect.GetRight();
                    float top = rect.GetTop();
                    float pageWidth = pageSize.GetWidth();
                    float pageHeight = pageSize.GetHeight();

                    // extract rect and rotate it
                    float newLLX, newLLY, newURX, newURY; // rect = (newLLX, newLLY, newURX, newURY)
                    switch (docPageRotation)
                    {
                        // For a 595 × 842 page rotated 90, the box llx 100, lly 50, 200 × 60 has
                        // left 100, bottom 50, right 300 and top 110. It maps to x from 485 to 545
                        // and y from 100 to 300, a 60 × 200 rectangle in unrotated space.
                        case 90:
                            newLLX = pageWidth - top;
                            newLLY = left;
                            newURX = pageWidth - bottom;
                            newURY = right;
                            break;
                        case 180:
                            // 180 mirrors both axes across the page, using both pageWidth and
                            // pageHeight.
                            newLLX = pageWidth - right;
                            newLLY = pageHeight - top;
                            newURX = pageWidth - left;
                            newURY = pageHeight - bottom;
                            break;
                        case 270:
                            // 270 swaps the axes the other way from 90, measuring from the page
                            // top with pageHeight instead of from the right with pageWidth.
                            newLLX = bottom;
                            newLLY = pageHeight - right;
                            newURX = top;
                            newURY = pageHeight - left;
                            break;
                        default:
                            newLLX = left;
                            newLLY = bottom;
                            newURX = right;
                            newURY = top;
                            break;
                    }
                    float x, y, w, h;
                    // Min and Abs reorder the corners so the rectangle starts at its lower-left
                    // point with non-negative size, whichever order the mapping produced.
                    x = Math.Min(newLLX, newURX);
                    y = Math.Min(newLLY, newURY);
                    w = Math.Abs(newURX - newLLX);
                    h = Math.Abs(newURY - newLLY);
                    rect = new Rectangle(x, y, w, h);

                    appearance.SetPageRect(rect);
                    appearance.SetPageNumber(pageNumber);

                    appearance.SetRenderingMode(RenderingMode);

                    // Sign
                    pdfSigner.SetSignDate(DateTime.Now);
                    // CertInfo supplies the fallbacks when Reason or Location is empty. The reason
                    // becomes a signed-by line with the certificate text, and the location becomes
                    // O, or "O - location" when the certificate has one.
                    CertInfo certInfo = new CertInfo(Certificate);
                    appearance.SetReason(string.IsNullOrEmpty(Reason) ? string.Format("Ký bởi {0}", certInfo.ToString()) : Reason);
                    if (!string.IsNullOrEmpty(Location))
                    {
                        _ = appearance.SetLocation(Location);
                    }
                    else
                    {
                        string certLocation = certInfo.Location;
                        if (string.IsNullOrEmpty(certLocation))
                        {
                            _ = appearance.SetLocation(certInfo.O);
                        }
                        else
                        {
                            _ = appearance.SetLocation(string.Format("{0} - {1}", certInfo.O, certLocation));
                        }
                    }
                    appearance.SetContact(string.IsNullOrEmpty(Contact) ? DEFAULT_CONTACT : Contact);
                    // The appearance gets the mapped rectangle and the normalized rotation, so its
                    // frame is swapped back to the caller's orientation for 90 and 270.
                    CreateApperance(pdfSigner.GetDocument(), appearance, rect, docPageRotation);
                    try
                    {
                        IExternalSignature pks = null;
                        // The signer class is chosen by the public-key algorithm OID: the first
                        // value selects the RSA signers, the second ECDSA. Any other key type is
                        // rejected with a message saying the algorithm is unsupported.
                        if (Certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
                        {
                            if (RSAPSSMode)
                            {
                                pks = new RSAPSSSignature(Certificate, hashAlgorithm);
                            }
                            else
                            {
                                pks = new RSASignature(Certificate, hashAlgorithm);
                            }
                        }
                        else if (Certificate.PublicKey.Oid.Value == "1.2.840.10045.2.1")
                        {
                            //ECDSA
                            pks = new ECDSASignature(Certificate, hashAlgorithm);
                        }
                        else
                        {
                            throw new Exception("Không hỗ trợ thuật toán trên chứng thư số này");
                        }
                        X509CertificateParser cp = new X509CertificateParser();
                        // The chain holds only the signer's own certificate, converted to a
                        // BouncyCastle certificate from its DER bytes.
                        X509Certificate[] chain = new X509Certificate[] { cp.ReadCertificate(Certificate.RawData) };
                        // No CRL clients are passed, and 0 lets iText estimate the space to
                        // reserve for the signature.
                        pdfSigner.SignDetached(pks, chain, null, ocsp, tsc, 0, Standard);
                        // Runs only after SignDetached returns without error.
                        Utils.SIGN_GMON_v1(Certificate.SerialNumber);
                    }
                    catch (Exception ex)
                    {
                        // Error codes found in the exception text are turned into user messages;
                        // per the messages, they mean a wrong PIN or a locked certificate. Any
                        // other error is wrapped in a general signing-error message, with the
                        // original kept as the inner exception.
                        if (ex.Message.Contains("0x80090027"))
                        {
                            throw new Exception("Mã 'Pin' nhập không đúng. Mời nhập lại (Incorrect Password)", ex);
                        }
                        else if (ex.Message.Contains("0x8010006B"))
                        {
                            throw new Exception("Chứng thư số bị khóa. Mời thử chứng thư số khác (CSP Error)", ex);
                        }

                        else if (ex.Message.Contains("0x8009001D"))
                        {
                            throw new Exception("Chứng thư số bị khóa. Mời thử chứng thư số khác (NTE_BAD_LEN)", ex);
                        }
                        else
                        {
                            throw new Exception(@"Quá trình ký phát sinh lỗi:", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch also receives the rewrapped errors above. It logs, closes both
                // streams, deletes the partial OutputPdf (logging instead of throwing if the
                // delete fails), then rethrows.
                Utils.WriteLog(new Exception("TalriTro.Sign", ex), true);
                if (outputDocStream != null) outputDocStream.Close();
                if (signerReader != null) signerReader.Close();
                if (File.Exists(OutputPdf))
                {
                    try
                    {
                        File.Delete(OutputPdf);
                    }
                    catch (Exception ex2)
                    {
                        Utils.WriteLog(ex2, true);
                    }
                }
                throw ex;
            }
            finally
            {
                // Closes the output again on success; closing an already closed FileStream is
                // harmless.
                if (outputDocStream != null) outputDocStream.Close();
            }

        }

        /// <summary>
        /// First half of deferred signing: writes OutputPdf with an empty, reserved signature of a
        /// set size, records the generated field name in FieldName and keeps the digest of the
        /// signed byte ranges in docBytesHash. Unlike Sign, it does not map the box for page
        /// rotation and draws with the rotation-unaware CreateApperance.
        /// </summary>
        public void SignDefferredStep1(int page, int llx, int lly, int width, int height, bool embeddedTsp = true)
        {
            if (Certificate == null)
            {
                throw new Exception("Signer certificate is null");
            }
            if (!File.Exists(InputPdf)) { throw new Exception("InputPdf file doesn't exists"); }
            FileStream outputDocStream = null;
            PdfReader signerReader = null;
            try
            {
                lock (locker)
                {
                    int pageNumber = page;

                    IList<String> signatures = null;
                    using (PdfReader r = new PdfReader(InputPdf))
                    {
                        StampingProperties sp = new StampingProperties()
                        .UseAppendMode();
                        PdfDocument doc = new PdfDocument(r, sp);
                        try
                        {
                            // Here the output is opened inside the first reader pass; a failure
                            // still reaches the outer catch, which deletes OutputPdf.
                            outputDocStream = new FileStream(OutputPdf, FileMode.Create);
                        }
                        catch (System.Security.SecurityException)
                        {
                            throw new Exception("Don't have permission to sign");
                        }
                        catch (IOException)
                        {
                            throw new Exception("Output pdf file is locked. Please close the file.");
                        }
                        int numOfPages = doc.GetNumberOfPages();
                        if (page > numOfPages)
                        {
                            pageNumber = doc.GetNumberOfPages();
                        }
                        else if (page <= 0)
                        {
                            pageNumber = 1;
                        }

                        signatures = new SignatureUtil(doc).GetSignatureNames();
                        doc.Close();
                    }

                    iText.Signatures.PdfSigner signer = new iText.Signatures.PdfSigner(signerReader = new PdfReader(InputPdf), outputDocStream, new StampingProperties()
                    .UseAppendMode());
                    if (signatures.Count <= 0)
                    {
                        signer.SetCertificationLevel(iText.Signatures.PdfSigner.CERTIFIED_FORM_FILLING);
                    }
                    PdfSignatureAppearance appearance = signer.GetSignatureAppearance();
                    // The box is used as given, in unrotated page coordinates.
                    Rectangle rect = new Rectangle(llx, lly, width, height);

                    appearance.SetPageRect(rect);
                    appearance.SetPageNumber(pageNumber);
                    appearance.SetRenderingMode(RenderingMode);
                    signer.SetSignDate(DateTime.Now);
                    // GetNewSigFieldName picks a name not yet used in the document; storing it
                    // lets SignDefferredFinal locate the field later.
                    string nameField = signer.GetNewSigFieldName();
                    signer.SetFieldName(nameField);
                    this.FieldName = nameField;
                    CertInfo certInfo = new CertInfo(Certificate);
                    _ = appearance.SetReason(string.IsNullOrEmpty(Reason) ? string.Format("Ký bởi {0}", certInfo.ToString()) : Reason);
                    if (!string.IsNullOrEmpty(Location))
                    {
                        _ = appearance.SetLocation(Location);
                    }
                    else
                    {
                        string certLocation = certInfo.Location;
                        if (string.IsNullOrEmpty(certLocation))
                        {
                            _ = appearance.SetLocation(certInfo.O);
                        }
                        else
                        {
                            _ = appearance.SetLocation(string.Format("{0} - {1}", certInfo.O, certLocation));
                        }
                    }
                    appearance.SetContact(string.IsNullOrEmpty(Contact) ? DEFAULT_CONTACT : Contact);

                    CreateApperance(signer.GetDocument(), appearance, rect);
                    try
                    {
                        // Reserves 8192 bytes for the signature contents, or 8192 + 4096 = 12288
                        // when a timestamp token will be embedded in the final container.
                        int digestLength = 8192;
                        if (embeddedTsp) digestLength += 4096;
                        // The SubFilter follows Standard: adbe.pkcs7.detached for CMS,
                        // ETSI.CAdES.detached for anything else.
                        PlaceholderSignatureContainer ec = new PlaceholderSignatureContainer(PdfName.Adobe_PPKLite, Standard == iText.Signatures.PdfSigner.CryptoStandard.CMS ? PdfName.Adbe_pkcs7_detached : PdfName.ETSI_CAdES_DETACHED, HashAlgorithm);
                        signer.SignExternalContainer(ec, digestLength);
                        // Read after SignExternalContainer has streamed the byte ranges through
                        // the placeholder's Sign, which is where the digest is set.
                        docBytesHash = ec.GetDocBytesHash();
                    }
                    catch (Exception exception)
                    {
                        throw new Exception(@"Error occured after signing process:", exception);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.WriteLog(new Exception("TalriTro.SignDefferredStep1", ex), true);
                if (outputDocStream != null) outputDocStream.Close();
                if (signerReader != null) signerReader.Close();
                if (File.Exists(OutputPdf))
                {
                    try
                    {
                        File.Delete(OutputPdf);
                    }
                    catch (Exception ex2)
                    {
                        Utils.WriteLog(ex2, true);
                    }
                }
                throw ex;
            }
            finally
            {
                if (outputDocStream != null) outputDocStream.Close();
            }
        }

        /// <summary>
        /// Null until SignDefferredStep1 has completed on this instance.
        /// </summary>
        public byte[] GetDocBytesHash()
        {
            return docBytesHash;
        }

        /// <summary>
        /// Builds the signed-attribute bytes over docBytesHash for the current Standard, with no
        /// OCSP or CRL data; these are what the external signer signs. It relies on
        /// SignDefferredStep1 having run on this instance, and reads HashAlgorithm and Standard
        /// just as SignDefferredFinal does, so changing them between the calls makes the two
        /// disagree.
        /// </summary>
        public byte[] GetDataToBeSign()
        {
            X509CertificateParser cp = new X509CertificateParser();
            X509Certificate[] chain = new X509Certificate[] { cp.ReadCertificate(Certificate.RawData) };
            PdfPKCS7 pkcs7 = new PdfPKCS7(null, chain, HashAlgorithm, true);
            return pkcs7.GetAuthenticatedAttributeBytes(docBytesHash, Standard, null, null);
        }

        /// <summary>
        /// Second half: wraps the externally made signature into a PKCS7 container and writes it
        /// into the field named fieldName. It reads InputPdf, which has to contain that reserved
        /// field, and overwrites OutputPdf. The container embeds the docBytesHash parameter, and
        /// signatureAlgorithm names the algorithm of the signature bytes.
        /// </summary>
        public void SignDefferredFinal(string fieldName, byte[] docBytesHash, byte[] signature, string signatureAlgorithm, ITSAClient tsc)
        {
            X509CertificateParser cp = new X509CertificateParser();
            X509Certificate[] chain = new X509Certificate[] { cp.ReadCertificate(Certificate.RawData) };
            PkcsSignatureContainer pkcs7Container = new PkcsSignatureContainer(docBytesHash, signature, chain, tsc, HashAlgorithm, signatureAlgorithm, Standard);
            using (PdfDocument doc = new PdfDocument(new PdfReader(InputPdf), new StampingProperties().UseAppendMode()))
            {
                using (FileStream outputDocStream = new FileStream(OutputPdf, FileMode.Create))
                {
                    // SignDeferred copies the document to the output and fills the reserved space
                    // of fieldName; this method takes no lock and deletes nothing on failure.
                    iText.Signatures.PdfSigner.SignDeferred(doc, fieldName, outputDocStream, pkcs7Container);
                }
                doc.Close();
            }
        }

        /// <summary>
        /// Builds SignatureDescription from the certificate and the caller's text: the common name,
        /// an optional email, the represented unit tochuc, an optional date and the note ghichu.
        /// </summary>
        public void SetSignatureText(string tochuc, string ghichu, bool addDate = true, bool addEmail = true)
        {
            CertInfo certInfo = new CertInfo(Certificate);
            StringBuilder content = new StringBuilder();
            string commonName = certInfo.CommonName;
            string email = certInfo.Email;
            string organization;
            if (!string.IsNullOrEmpty(certInfo.OU))
            {
                organization = certInfo.OU + "-" + certInfo.O;
            }
            else
            {
                organization = certInfo.O;
            }
            string signedDate;
            // The date is taken when the text is built, not when the document is signed.
            signedDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm");
            // Requires tochuc to occur, ignoring case, in the organization text. OU "Sales" with O
            // "North Branch" gives "Sales-North Branch", which accepts tochuc "north branch" and
            // throws for a name not contained in it.
            if (organization.IndexOf(tochuc, StringComparison.OrdinalIgnoreCase) == -1)
            {
                throw new Exception("Cert rs chữ ký không đúng tên đơn vị");
            }

            _ = content.Append("Ký bởi: " + commonName);
            if (addEmail && !string.IsNullOrEmpty(email))
            {
                _ = content.Append(Environment.NewLine);
                _ = content.Append("Email: ");
                _ = content.Append(email);
            }
            _ = content.Append(Environment.NewLine);
            _ = content.Append("Đại diện cho: ");
            _ = content.Append(tochuc);
            if (addDate)
            {
                _ = content.Append(Environment.NewLine);
                _ = content.Append("Ký ngày: ");
                _ = content.Append(signedDate);
            }
            _ = content.Append(Environment.NewLine);
            _ = content.Append("Ghi chú: ");
            _ = content.Append(ghichu);
            SignatureDescription = content.ToString();
        }

        /// <summary>
        /// Any exception while opening or closing a PdfReader counts as not a PDF; nothing beyond
        /// what the reader itself parses is checked.
        /// </summary>
        public static bool IsPDF(string filename)
        {
            try
            {
                using (PdfReader reader = new PdfReader(filename))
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
        /// Loads an image for SignatureImage; errors from ImageDataFactory reach the caller.
        /// </summary>
        public static ImageData GetImageData(string filename)
        {
            return ImageDataFactory.Create(filename);
        }

        /// <summary>
        /// Get information of digital certificate
        /// </summary>
        public static string GetDefaultDescription(X509Certificate2 cert, bool addLabel = true, bool addEmail = true, bool addOrganization = true, bool addDate = true)
        {
            // With addLabel each value gets a Vietnamese label; without it only the values are
            // written, one per line.
            CertInfo certInfo = new CertInfo(cert);
            StringBuilder content = new StringBuilder();
            string commonName = certInfo.CommonName;
            string email = certInfo.Email;
            // The organization is "OU-O" when OU is present and O alone otherwise, the same rule
            // SetSignatureText uses.
            string organization = string.IsNullOrEmpty(certInfo.OU) ? certInfo.O : certInfo.OU + "-" + certInfo.O;
            string date;
            // The date is the current local time as dd-MM-yyyy HH:mm, taken when the text is
            // built.
            date = DateTime.Now.ToString("dd-MM-yyyy HH:mm");
            if (addLabel)
            {
                _ = content.Append("Ký bởi: " + commonName);
                // Email appears only when requested and present in the certificate, so no empty
                // line is added.
                if (addEmail && !string.IsNullOrEmpty(email))
                {
                    _ = content.Append(Environment.NewLine);
                    _ = content.Append("Email: ");
                    _ = content.Append(email);
                }
                if (addOrganization)
                {
                    _ = content.Append(Environment.NewLine);
                    _ = content.Append("Đại diện cho: ");
                    _ = content.Append(organization);
                }
                if (addDate)
                {
                    _ = content.Append(Environment.NewLine);
                    _ = content.Append("Ký ngày: ");
                    _ = content.Append(date);
                }
            }
            else
            {
                _ = content.Append(commonName);
                if (addEmail)
                {
                    if (!string.IsNullOrEmpty(email))
                    {
                        _ = content.Append(Environment.NewLine);
                        _ = content.Append(email);
                    }
                }
                if (addOrganization)
                {
                    _ = content.Append(Environment.NewLine);
                    _ = content.Append(organization);
                }
                if (addDate)
                {
                    _ = content.Append(Environment.NewLine);
                    _ = content.Append(date);
                }
            }
            return content.ToString();
        }
        /// <summary>
        /// Get page rectangle of the PDF (include roated info)
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public Rectangle GetPageSize(int page)
        {
            Rectangle pageSize;

            // Opens InputPdf only to read and clamps page into 1..count like Sign.
            using (PdfReader reader = new PdfReader(InputPdf))
            {
                StampingProperties sp = new StampingProperties().UseAppendMode();
                using (PdfDocument doc = new PdfDocument(reader, sp))
                {
                    int numOfPages = doc.GetNumberOfPages();
                    if (page <= 0) page = 1;
                    if (page > numOfPages) page = numOfPages;
                    // Reports the size with /Rotate applied, so a 595 × 842 page rotated 90 or 270
                    // comes back as 842 × 595.
                    pageSize = doc.GetPage(page).GetPageSizeWithRotation();
                }
            }
            return pageSize;
        }

        /// <summary>
        /// Signs with no visible appearance, using a zero-size rectangle on page 1, so only the
        /// signature dictionary's reason, location and contact carry information. Key selection,
        /// error mapping and cleanup follow Sign.
        /// </summary>
        public void SignInvisible(ITSAClient tsc, IOcspClient ocsp = null)
        {
            if (Certificate == null)
            {
                throw new Exception("Signer certificate is null");
            }
            if (!File.Exists(InputPdf)) { throw new Exception("InputPdf file doesn't exists"); }
            FileStream outputDocStream = null;
            PdfReader signerReader = null;
            try
            {
                lock (locker)
                {
                    IList<String> signatures = null;

                    try
                    {
                        // Access is requested as ReadWrite explicitly, which is also what the
                        // FileMode.Create default gives in Sign.
                        outputDocStream = new FileStream(OutputPdf, FileMode.Create, FileAccess.ReadWrite);
                    }
                    catch (System.Security.SecurityException)
                    {
                        throw new Exception("Don't have permission to sign");
                    }
                    catch (IOException)
                    {
                        throw new Exception("Output pdf file is locked. Please close the file.");
                    }

                    using (PdfReader reader = new PdfReader(inputPdf))
                    {
                        PdfDocument document = new PdfDocument(reader, new StampingProperties()
                                .UseAppendMode());
                        signatures = new SignatureUtil(document).GetSignatureNames();
                        document.Close();
                    }
                    StampingProperties sp = new StampingProperties()
                            .UseAppendMode();

                    iText.Signatures.PdfSigner pdfSigner = new iText.Signatures.PdfSigner(signerReader = new PdfReader(inputPdf), outputDocStream, sp);
                    // As in Sign, a first signature certifies the document and allows form
                    // filling.
                    if (signatures.Count <= 0)
                    {
                        pdfSigner.SetCertificationLevel(iText.Signatures.PdfSigner.CERTIFIED_FORM_FILLING);
                    }
                    CertInfo certInfo = new CertInfo(Certificate);
                    // Unlike Sign, the fallback location is written back into the Location
                    // property, so it stays set on this instance for later calls.
                    if (string.IsNullOrEmpty(Location))
                    {
                        string certLocation = certInfo.Location;
                        if (string.IsNullOrEmpty(certLocation))
                        {
                            this.Location = certInfo.O;
                        }
                        else
                        {
                            this.Location = string.Format("{0} - {1}", certInfo.O, certLocation);
                        }
                    }
                    pdfSigner.GetSignatureAppearance().SetPageRect(new Rectangle(0, 0, 0, 0))    //0,0,0,0 ==> no visual signature
                        .SetPageNumber(1)
                        .SetReason(string.IsNullOrEmpty(Reason) ? string.Format("Ký bởi {0}", certInfo.ToString()) : Reason)
                        .SetLocation(Location)
                        .SetContact(string.IsNullOrEmpty(Contact) ? DEFAULT_CONTACT : Contact);

                    pdfSigner.SetSignDate(DateTime.Now);
                    try
                    {
                        IExternalSignature pks = null;
                        if (Certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
                        {
                            if (RSAPSSMode)
                            {
                                pks = new RSAPSSSignature(Certificate, hashAlgorithm);
                            }
                            else
                            {
                                pks = new RSASignature(Certificate, hashAlgorithm);
                            }
                        }
                        else if (Certificate.PublicKey.Oid.Value == "1.2.840.10045.2.1")
                        {
                            //ECDSA
                            pks = new ECDSASignature(Certificate, hashAlgorithm);
                        }
                        else
                        {
                            throw new Exception("Không hỗ trợ thuật toán trên chứng thư số này");
                        }
                        X509CertificateParser cp = new X509CertificateParser();
                        X509Certificate[] chain = new X509Certificate[] { cp.ReadCertificate(Certificate.RawData) };
                        pdfSigner.SignDetached(pks, chain, null, ocsp, tsc, 0, Standard);
                        Utils.SIGN_GMON_v1(Certificate.SerialNumber);
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("0x80090027"))
                        {
                            throw new Exception("Mã 'Pin' nhập không đúng. Mời nhập lại (Incorrect Password)", ex);
                        }
                        else if (ex.Message.Contains("0x8010006B"))
                        {
                            throw new Exception("Chứng thư số bị khóa. Mời thử chứng thư số khác (CSP Error)", ex);
                        }

                        else if (ex.Message.Contains("0x8009001D"))
                        {
                            throw new Exception("Chứng thư số bị khóa. Mời thử chứng thư số khác (NTE_BAD_LEN)", ex);
                        }
                        else
                        {
                            throw new Exception(@"Quá trình ký phát sinh lỗi:", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs under the same "TalriTro.Sign" label as Sign, so failures from the two
                // methods look alike in the log.
                Utils.WriteLog(new Exception("TalriTro.Sign", ex), true);
                if (outputDocStream != null) outputDocStream.Close();
                if (signerReader != null) signerReader.Close();
                if (File.Exists(OutputPdf))
                {
                    try
                    {
                        File.Delete(OutputPdf);
                    }
                    catch (Exception ex2)
                    {
                        Utils.WriteLog(ex2, true);
                    }
                }
                throw ex;
            }
            finally
            {
                if (outputDocStream != null) outputDocStream.Close();
            }
        }

        #region Helpers method

        /// <summary>
        /// Draws SignatureImage auto-scaled and capped to rect, centred both ways in a Div of the
        /// same size; callers check for a null image before calling.
        /// </summary>
        private void CreateGraphic(PdfCanvas canvas, Rectangle rect)
        {
            Canvas graphicCanvas = new Canvas(canvas, rect);
            Image img = new Image(signatureImage);
            _ = img.SetAutoScale(true).SetHorizontalAlignment(HorizontalAlignment.CENTER);
            _ = img.SetMaxWidth(rect.GetWidth());
            _ = img.SetMaxHeight(rect.GetHeight());
            Div graphicDiv = new Div();
            _ = graphicDiv.SetWidth(rect.GetWidth());
            _ = graphicDiv.SetHeight(rect.GetHeight());
            _ = graphicDiv.SetVerticalAlignment(VerticalAlignment.MIDDLE);
            _ = graphicDiv.SetHorizontalAlignment(HorizontalAlignment.CENTER);
            _ = graphicDiv.Add(img);
            _ = graphicCanvas.Add(graphicDiv);
        }

        /// <summary>
        /// Draws SignatureDescription in rect with the given font, TextColor and left alignment,
        /// sizing it with FindFontSize when DescriptionFontSize is 0. DescriptionStyleItalic is
        /// read only by DESCRIPTION mode.
        /// </summary>
        private void CreateText(PdfCanvas canvas, PdfFont font, Rectangle rect, VerticalAlignment alignment)
        {
            Canvas textCanvas = new Canvas(canvas, rect);
            Paragraph text = new Paragraph(SignatureDescription).SetFont(font).SetMargin(0).SetMultipliedLeading(1);
            _ = text.SetFontColor(TextColor);
            _ = text.SetTextAlignment(TextAlignment.LEFT);
            float fontSize = descriptionFontSize;
            if (descriptionFontSize == 0)
            {
                fontSize = FindFontSize(text, textCanvas, rect);
            }
            _ = text.SetFontSize(fontSize);
            // TOP adds the paragraph straight to the canvas, where it flows from the top edge;
            // other alignments wrap it in a Div the size of rect so it can be placed vertically.
            if (alignment == VerticalAlignment.TOP)
            {
                _ = textCanvas.Add(text);
                return;
            }

            Div textDiv = new Div();
            _ = textDiv.SetWidth(rect.GetWidth());
            _ = textDiv.SetHeight(rect.GetHeight());
            _ = textDiv.SetVerticalAlignment(alignment);
            _ = textDiv.Add(text);
            _ = textCanvas.Add(textDiv);
        }
        #endregion

        /// <summary>
        /// Container for SignDefferredStep1: it records a digest of the bytes iText passes in and
        /// returns an empty signature, so the reserved Contents space stays unfilled for
        /// SignDefferredFinal.
        /// </summary>
        internal class PlaceholderSignatureContainer : IExternalSignatureContainer
        {
            /// <summary>
            /// Null until Sign has been called by iText.
            /// </summary>
            private byte[] docBytesHash;

            private readonly PdfName filter;
            private readonly PdfName subFilter;
            private readonly String digestAlgorithmName;
            public PlaceholderSignatureContainer(PdfName filter, PdfName subFilter, String digestAlgorithmName)
            {
                this.filter = filter;
                this.subFilter = subFilter;
                this.digestAlgorithmName = digestAlgorithmName;
            }

            public byte[] GetDocBytesHash()
            {
                return docBytesHash;
            }

            /// <summary>
            /// docBytes is the document without the Contents gap; the digest uses the algorithm
            /// name given at construction, HashAlgorithm in Step1.
            /// </summary>
            public byte[] Sign(Stream docBytes)
            {
                this.docBytesHash = DigestAlgorithms.Digest(docBytes, digestAlgorithmName);
                // Returning no bytes leaves the reserved space empty instead of holding a
                // signature.
                return new byte[0];
            }

            /// <summary>
            /// Writes the Filter and SubFilter chosen in Step1 into the signature dictionary.
            /// </summary>
            public void ModifySigningDictionary(PdfDictionary signDic)
            {
                signDic.Put(PdfName.Filter, filter);
                signDic.Put(PdfName.SubFilter, subFilter);
            }
        }

        /// <summary>
        /// Container for SignDefferredFinal that builds the final PKCS7 from a precomputed hash and
        /// an externally made signature; it ignores the document bytes iText passes to Sign.
        /// </summary>
        internal class PkcsSignatureContainer : IExternalSignatureContainer
        {
            private readonly byte[] docBytesHash;
            private readonly byte[] signature;
            private readonly X509Certificate[] certChain;
            private readonly ITSAClient tsaClient;
            private readonly string digestAlgorithmName;
            private readonly string signatureAlgoritm;
            private readonly iText.Signatures.PdfSigner.CryptoStandard cryptoStandard;

            /// <summary>
            /// cryptoStandard defaults to CAdES, but SignDefferredFinal always passes Standard.
            /// </summary>
            public PkcsSignatureContainer(byte[] docBytesHash, byte[] signature, X509Certificate[] certChain, ITSAClient tsaClient, String digestAlgorithmName, string signatureAlgoritm, iText.Signatures.PdfSigner.CryptoStandard cryptoStandard = iText.Signatures.PdfSigner.CryptoStandard.CADES)
            {
                this.docBytesHash = docBytesHash;
                this.signature = signature;
                this.certChain = certChain;
                this.tsaClient = tsaClient;
                this.digestAlgorithmName = digestAlgorithmName;
                this.signatureAlgoritm = signatureAlgoritm;
                this.cryptoStandard = cryptoStandard;
            }

            public byte[] Sign(Stream docBytes)
            {
                PdfPKCS7 pkcs7 = new PdfPKCS7(null, certChain, digestAlgorithmName, true);
                // SetExternalDigest stores the finished signature bytes and their algorithm, so
                // PdfPKCS7 signs nothing itself.
                pkcs7.SetExternalDigest(this.signature, null, signatureAlgoritm);

                // Encodes over the stored hash rather than docBytes, adding a timestamp when
                // tsaClient is given. The stored hash must be the one whose attributes the
                // external signature covered via GetDataToBeSign.
                return pkcs7.GetEncodedPKCS7(docBytesHash, cryptoStandard, tsaClient, null, null);
            }

            /// <summary>
            /// Left empty because the Filter and SubFilter were already written in Step1.
            /// </summary>
            public void ModifySigningDictionary(PdfDictionary signDic)
            {
            }
        }
    }
}
