// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf.Canvas.Parser.Data), which is not available here: our own code, written from its callers.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Xobject;

namespace iText.Kernel.Pdf.Canvas.Parser.Data
{
    public interface IEventData
    {
    }

    /// <summary>An image drawn by Do or an inline image; its CTM maps the image's unit square to user space.</summary>
    public class ImageRenderInfo : IEventData
    {
        private readonly PdfImageXObject image;
        private readonly Matrix ctm;

        internal ImageRenderInfo(PdfImageXObject image, Matrix ctm)
        {
            this.image = image;
            this.ctm = ctm;
        }

        public PdfImageXObject GetImage()
        {
            return image;
        }

        public Matrix GetImageCtm()
        {
            return ctm;
        }
    }

    /// <summary>One shown string: its text and its baseline in user space.</summary>
    public class TextRenderInfo : IEventData
    {
        private readonly string text;
        private readonly LineSegment baseline;
        private readonly float spaceWidth;

        internal TextRenderInfo(string text, LineSegment baseline, float spaceWidth)
        {
            this.text = text;
            this.baseline = baseline;
            this.spaceWidth = spaceWidth;
        }

        public string GetText()
        {
            return text;
        }

        public LineSegment GetBaseline()
        {
            return baseline;
        }

        /// <summary>The width of a space of the font at its size, in user space.</summary>
        public float GetSingleSpaceWidth()
        {
            return spaceWidth;
        }
    }
}
