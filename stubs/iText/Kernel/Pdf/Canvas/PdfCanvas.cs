// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf.Canvas), which is not available here: our own code, written from its callers.
// Appends content-stream operators to a form XObject; the fonts and images drawn are added to its resources.
// This namespace must hold no type named Canvas (PdfSigner's Canvas is iText.Layout.Canvas).
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf.Xobject;

namespace iText.Kernel.Pdf.Canvas
{
    public class PdfCanvas
    {
        // Tangent of the slant that simulates italic text.
        internal const float ItalicSkew = 0.21256f;

        private readonly PdfStream contentStream;
        private readonly PdfResources resources;
        private readonly PdfDocument document;
        private readonly MemoryStream content = new MemoryStream();

        public PdfCanvas(PdfFormXObject xObj, PdfDocument document)
        {
            contentStream = xObj.GetPdfObject();
            resources = xObj.GetResources();
            this.document = document;
            content.Write(contentStream.GetBytes());
        }

        /// <summary>Appends a cm operator: the following drawing is transformed by the matrix.</summary>
        public PdfCanvas ConcatMatrix(double a, double b, double c, double d, double e, double f)
        {
            return Write(Numbers(a, b, c, d, e, f) + " cm");
        }

        /// <summary>Shows one line of text with its left end of baseline at (x, y).</summary>
        internal PdfCanvas ShowText(PdfFont font, float size, Color color, bool italic, float x, float y, string text)
        {
            PdfName name = resources.AddResource(font.GetPdfObject(document), PdfName.Font, "F");
            string hex = System.Convert.ToHexString(font.Encode(text));
            return Write("q " + Numbers(color.GetColorValue().Select(v => (double)v).ToArray()) + " rg BT " + name + " " + Numbers(size)
                + " Tf " + Numbers(1, 0, italic ? ItalicSkew : 0, 1, x, y) + " Tm <" + hex + "> Tj ET Q");
        }

        /// <summary>Draws the image into the rectangle (x, y, width, height).</summary>
        internal PdfCanvas AddImage(ImageData image, float x, float y, float width, float height)
        {
            PdfStream stream = image.CreateStream();
            if (document != null)
            {
                stream.MakeIndirect(document);
            }
            PdfName name = resources.AddImage(new PdfImageXObject(stream));
            return Write("q " + Numbers(width, 0, 0, height, x, y) + " cm " + name + " Do Q");
        }

        private PdfCanvas Write(string operators)
        {
            content.Write(Encoding.ASCII.GetBytes(operators + "\n"));
            contentStream.SetData(content.ToArray());
            return this;
        }

        private static string Numbers(params double[] values)
        {
            return string.Join(" ", values.Select(v => System.Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture)));
        }
    }
}
