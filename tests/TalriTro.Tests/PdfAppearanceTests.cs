using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using RenderingMode = iText.Signatures.PdfSignatureAppearance.RenderingMode;

namespace TalriTro.Tests
{
    /// <summary>Visible signatures: what PdfSigner draws on layer 2 (fonts, images, layout) and its text helpers.</summary>
    public class PdfAppearanceTests : IDisposable
    {
        /// <summary>
        /// The Vietnamese name checks that the fonts used for the description can draw its
        /// diacritics, since the extracted text must match it exactly.
        /// </summary>
        private const string Name = "Nguyễn Văn Ả";
        private readonly string dir = Directory.CreateTempSubdirectory("appearance").FullName;
        /// <summary>
        /// One certificate is shared by all tests, and its subject supplies the name, email, OU and
        /// O that the description lines are built from.
        /// </summary>
        private static readonly X509Certificate2 cert = Certificate();

        private static X509Certificate2 Certificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var subject = new X500DistinguishedName($"CN={Name}, E=a@vidu.vn, OU=Phòng Ký, O=Công ty Thử Nghiệm, L=Hà Nội, C=VN");
                return new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            }
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Rows cover GRAPHIC with a JPEG, DESCRIPTION with no image, and both together with a GIF
        /// under style 1 and a PNG under style 2.
        /// </summary>
        [Theory]
        [InlineData(RenderingMode.GRAPHIC, 0, "jpg")]
        [InlineData(RenderingMode.DESCRIPTION, 0, null)]
        [InlineData(RenderingMode.GRAPHIC_AND_DESCRIPTION, 1, "gif")]
        [InlineData(RenderingMode.GRAPHIC_AND_DESCRIPTION, 2, "png")]
        public void SignDrawsImageAndText(RenderingMode mode, int style, string image)
        {
            PdfSigner signer = Signer(0);
            signer.RenderingMode = mode;
            signer.SignatureStyle = style;
            signer.DescriptionStyleItalic = true;
            signer.SignatureImage = image == null ? null : PdfSigner.GetImageData(MakeImage(image));
            // Page 1, lower-left corner at (50, 600), 240 wide and 90 high, so the widget
            // rectangle must be [50 600 290 690].
            signer.Sign(1, 50, 600, 240, 90, null);

            Drawn drawn = Appearance(signer.OutputPdf);
            Assert.Equal(new[] { 50f, 600, 290, 690 }, drawn.Rect);
            Assert.Equal(image != null, drawn.Content.Contains("/Im1 Do"));
            // A JPEG is expected as DCT-encoded RGB with no mask. GIF and PNG, which carry
            // transparency, must become Flate-encoded RGB with a DeviceGray soft mask.
            Assert.Equal(image == null ? null : image == "jpg" ? "/DCTDecode /DeviceRGB" : "/FlateDecode /DeviceRGB /DeviceGray", drawn.Image);
            Assert.Equal(mode != RenderingMode.GRAPHIC, drawn.Text.Contains("Ký bởi: " + Name));
            if (mode == RenderingMode.DESCRIPTION)
            {
                // "Đại diện cho" joins OU and O with a hyphen.
                Assert.Contains("Đại diện cho: Phòng Ký-Công ty Thử Nghiệm", drawn.Text);
                Assert.Contains(" 0.2126 1 ", drawn.Content);
            }
        }

        [Fact]
        public void LongerDescriptionIsFittedSmaller()
        {
            // Signs a 200 by 60 box with only the given description and returns the font size read
            // from the first "n Tf" in the layer's content.
            float Fitted(string description)
            {
                PdfSigner signer = Signer(0);
                signer.RenderingMode = RenderingMode.DESCRIPTION;
                signer.SignatureDescription = description;
                signer.Sign(1, 50, 600, 200, 60, null);
                Drawn drawn = Appearance(signer.OutputPdf);
                Assert.Equal(description, drawn.Text);
                return float.Parse(Regex.Match(drawn.Content, "([0-9.]+) Tf").Groups[1].Value, CultureInfo.InvariantCulture);
            }

            float small = Fitted("Ký bởi: " + Name);
            float smaller = Fitted(string.Join(" ", Enumerable.Repeat("Ký bởi: " + Name, 8)));
            // Eight repetitions must shrink the font by at least one point while keeping it at 1
            // or more.
            Assert.InRange(smaller, 1, small - 1);
        }

        [Fact]
        public void RotatedPageGetsRotatedWidgetAndMatrix()
        {
            PdfSigner signer = Signer(90);
            signer.RenderingMode = RenderingMode.DESCRIPTION;
            signer.Sign(1, 50, 60, 200, 80, null);

            Drawn drawn = Appearance(signer.OutputPdf);
            // The box is given in the rotated view: x 50 to 250, y 60 to 140. With /Rotate 90 on a
            // 595-wide page it maps to unrotated x from 595-140 to 595-60 and y from 50 to 250.
            Assert.Equal(new[] { 595f - 140, 50, 595 - 60, 250 }, drawn.Rect);
            // The matrix maps (x, y) to (80 - y, x), so text laid out in the 200 by 80 box fills
            // the widget that is 80 wide and 200 high.
            Assert.StartsWith("0 1 -1 0 80 0 cm\n", drawn.Content);
            Assert.Contains("Ký bởi: " + Name, drawn.Text);
        }

        [Fact]
        public void GraphicWithoutImageThrows()
        {
            PdfSigner signer = Signer(0);
            signer.RenderingMode = RenderingMode.GRAPHIC;
            var e = Assert.Throws<Exception>(() => signer.Sign(1, 50, 600, 200, 60, null));
            Assert.Equal("Signature image is null", e.Message);
            // The failure must come before any output is written.
            Assert.False(File.Exists(signer.OutputPdf));
        }

        [Fact]
        public void SignatureTextNeedsTheCertificatesOrganisation()
        {
            PdfSigner signer = Signer(0);
            signer.SetSignatureText("Thử Nghiệm", "hợp đồng 7", addDate: false);
            // Lines are joined with Environment.NewLine and normalised here. With addDate false,
            // no date line is added after the note.
            Assert.Equal($"Ký bởi: {Name}\nEmail: a@vidu.vn\nĐại diện cho: Thử Nghiệm\nGhi chú: hợp đồng 7", signer.SignatureDescription.Replace(Environment.NewLine, "\n"));

            // "Thử Nghiệm" was accepted although O is "Công ty Thử Nghiệm", so an exact match is
            // not required. A name outside O is refused with this exact message.
            var e = Assert.Throws<Exception>(() => signer.SetSignatureText("Công ty Khác", "x"));
            Assert.Equal("Cert rs chữ ký không đúng tên đơn vị", e.Message);
        }

        [Fact]
        public void DefaultDescriptionWithAndWithoutLabels()
        {
            string labelled = PdfSigner.GetDefaultDescription(cert, addDate: false).Replace(Environment.NewLine, "\n");
            Assert.Equal($"Ký bởi: {Name}\nEmail: a@vidu.vn\nĐại diện cho: Phòng Ký-Công ty Thử Nghiệm", labelled);
            string plain = PdfSigner.GetDefaultDescription(cert, false, false, true, true).Replace(Environment.NewLine, "\n");
            // With these flags the labels and the email line are dropped, and a date in dd-MM-yyyy
            // HH:mm form is appended.
            Assert.Matches($"^{Name}\nPhòng Ký-Công ty Thử Nghiệm\n\\d\\d-\\d\\d-\\d{{4}} \\d\\d:\\d\\d$", plain);
        }

        [Fact]
        public void GetImageDataReadsSizesAndRefusesOtherFormats()
        {
            foreach (string kind in new[] { "png", "gif", "jpg" })
            {
                var data = PdfSigner.GetImageData(MakeImage(kind));
                // Width and height come back as the 60 by 30 pixel size for all three formats.
                Assert.Equal((60f, 30f), (data.GetWidth(), data.GetHeight()));
            }
            string text = Path.Combine(dir, "x.png");
            File.WriteAllText(text, "not an image");
            // The .png extension alone is not enough: unreadable content must throw.
            Assert.ThrowsAny<Exception>(() => PdfSigner.GetImageData(text));
        }

        private PdfSigner Signer(int rotation)
        {
            string input = Path.Combine(dir, "in" + rotation + ".pdf");
            using (var doc = new PdfDocument(new PdfWriter(input)))
            {
                // A fresh 595 by 842 page with no annotations, so the signature widget is its
                // first annotation.
                doc.AddNewPage(new iText.Kernel.Geom.Rectangle(595, 842)).GetPdfObject().Put(PdfName.Rotate, new PdfNumber(rotation));
            }
            // Each signer writes to its own GUID-named output in the temp directory that Dispose
            // removes.
            return Licensed.Create<PdfSigner>(input, Path.Combine(dir, Guid.NewGuid() + ".pdf"), cert);
        }

        /// <summary>A 60x30 red ellipse on a transparent ground (JPEG: on white).</summary>
        private string MakeImage(string kind)
        {
            string path = Path.Combine(dir, "sig." + kind);
            using (var image = new Image<Rgba32>(60, 30))
            {
                for (int y = 0; y < 30; y++)
                {
                    for (int x = 0; x < 60; x++)
                    {
                        // Integer division truncates. On row y 15 the ellipse spans x 2 to 58,
                        // since (x-30)² must be at most 799. On column x 30 it spans y 1 to 29.
                        bool inside = (x - 30) * (x - 30) / 4 + (y - 15) * (y - 15) < 200;
                        // JPEG has no alpha, so the ground is white there and transparent in the
                        // other formats.
                        image[x, y] = inside ? new Rgba32(200, 0, 0) : kind == "jpg" ? new Rgba32(255, 255, 255) : new Rgba32(0, 0, 0, 0);
                    }
                }
                image.Save(path);
            }
            return path;
        }

        private sealed class Drawn
        {
            public float[] Rect;
            public string Content;
            public string Text;
            public string Image;
        }

        /// <summary>Reads the widget of page 1 and what its layer 2 XObject (/n2) draws: content, text (spaces joined) and image.</summary>
        private static Drawn Appearance(string path)
        {
            using (var doc = new PdfDocument(new PdfReader(path)))
            {
                PdfDictionary widget = doc.GetPage(1).GetPdfObject().GetAsArray(PdfName.Annots).GetAsDictionary(0);
                PdfStream normal = widget.GetAsDictionary(PdfName.AP).GetAsStream(PdfName.N);
                // The layer-2 XObject is found by name among the normal appearance's resources.
                // Missing entries make this chain throw rather than return a partial result.
                PdfStream layer = normal.GetAsDictionary(PdfName.Resources).GetAsDictionary(PdfName.XObject).GetAsStream(new PdfName("n2"));
                PdfDictionary resources = layer.GetAsDictionary(PdfName.Resources);
                var strategy = new LocationTextExtractionStrategy();
                // The layer's bytes are parsed with the layer's own resources so its fonts
                // resolve.
                new PdfCanvasProcessor(strategy).ProcessContent(layer.GetBytes(), new PdfResources(resources));
                PdfStream image = resources.GetAsDictionary(PdfName.XObject)?.GetAsStream(new PdfName("Im1"));
                return new Drawn
                {
                    Rect = widget.GetAsArray(PdfName.Rect).Select(n => ((PdfNumber)n).FloatValue()).ToArray(),
                    Content = Encoding.ASCII.GetString(layer.GetBytes()),
                    Text = Regex.Replace(strategy.GetResultantText(), "\\s+", " ").Trim(),
                    Image = image == null ? null : $"{image.Get(PdfName.Filter)} {image.Get(PdfName.ColorSpace)} {image.GetAsStream(PdfName.SMask)?.Get(PdfName.ColorSpace)}".Trim(),
                };
            }
        }
    }
}
