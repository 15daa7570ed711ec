// Part of our stand-in for iText 7.2 (iText.Layout.Element), which is not available here: our own code, written from its callers.
// The elements only hold their properties; the renderers in iText.Layout.Renderer lay them out and draw them.
using System.Collections.Generic;
using System.Text;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Layout.Properties;
using iText.Layout.Renderer;

namespace iText.Layout.Element
{
    public interface IBlockElement
    {
    }

    public class Paragraph : IBlockElement
    {
        internal readonly string text;
        internal PdfFont font;
        internal float fontSize = 12;
        internal float margin;
        internal float leading = 1.35f;
        internal Color fontColor = ColorConstants.BLACK;
        internal TextAlignment alignment = TextAlignment.LEFT;
        internal bool italic;

        /// <summary>The text, with precomposed characters (so that each accented letter is one glyph) and \n line breaks.</summary>
        public Paragraph(string text)
        {
            this.text = text.Normalize(NormalizationForm.FormC).Replace("\r\n", "\n").Replace('\r', '\n');
        }

        public Paragraph SetFont(PdfFont font)
        {
            this.font = font;
            return this;
        }

        public Paragraph SetMargin(float commonMargin)
        {
            margin = commonMargin;
            return this;
        }

        /// <summary>The distance between baselines, as a multiple of the font size.</summary>
        public Paragraph SetMultipliedLeading(float leading)
        {
            this.leading = leading;
            return this;
        }

        public Paragraph SetFontColor(Color fontColor)
        {
            this.fontColor = fontColor;
            return this;
        }

        /// <summary>Lines are laid out flush left; LEFT is the only alignment the callers use.</summary>
        public Paragraph SetTextAlignment(TextAlignment? alignment)
        {
            this.alignment = alignment ?? TextAlignment.LEFT;
            return this;
        }

        /// <summary>A simulated italic: the glyphs are slanted by the text matrix.</summary>
        public Paragraph SetItalic()
        {
            italic = true;
            return this;
        }

        public Paragraph SetFontSize(float fontSize)
        {
            this.fontSize = fontSize;
            return this;
        }

        public IRenderer CreateRendererSubTree()
        {
            return new ParagraphRenderer(this);
        }
    }

    public class Div : IBlockElement
    {
        internal readonly List<object> children = new List<object>();
        internal float? width, height;
        internal VerticalAlignment verticalAlignment = VerticalAlignment.TOP;
        internal HorizontalAlignment horizontalAlignment = HorizontalAlignment.LEFT;

        public Div()
        {
        }

        public Div Add(IBlockElement element)
        {
            children.Add(element);
            return this;
        }

        public Div Add(Image element)
        {
            children.Add(element);
            return this;
        }

        public Div SetWidth(float width)
        {
            this.width = width;
            return this;
        }

        public Div SetHeight(float height)
        {
            this.height = height;
            return this;
        }

        public Div SetVerticalAlignment(VerticalAlignment? verticalAlignment)
        {
            this.verticalAlignment = verticalAlignment ?? VerticalAlignment.TOP;
            return this;
        }

        /// <summary>Where the Div sits across its area when it is narrower.</summary>
        public Div SetHorizontalAlignment(HorizontalAlignment? horizontalAlignment)
        {
            this.horizontalAlignment = horizontalAlignment ?? HorizontalAlignment.LEFT;
            return this;
        }
    }

    public class Image
    {
        internal readonly ImageData data;
        internal bool autoScale;
        internal float maxWidth = float.MaxValue, maxHeight = float.MaxValue;
        internal HorizontalAlignment horizontalAlignment = HorizontalAlignment.LEFT;

        public Image(ImageData img)
        {
            data = img;
        }

        /// <summary>Scales the image, up or down, to fit its area, keeping its aspect ratio.</summary>
        public Image SetAutoScale(bool autoScale)
        {
            this.autoScale = autoScale;
            return this;
        }

        public Image SetMaxHeight(float maxHeight)
        {
            this.maxHeight = maxHeight;
            return this;
        }

        public Image SetMaxWidth(float maxWidth)
        {
            this.maxWidth = maxWidth;
            return this;
        }

        public Image SetHorizontalAlignment(HorizontalAlignment? horizontalAlignment)
        {
            this.horizontalAlignment = horizontalAlignment ?? HorizontalAlignment.LEFT;
            return this;
        }
    }
}
