// Part of our stand-in for iText 7.2 (iText.Layout.Renderer), which is not available here: our own code, written from its callers.
// Block layout from the top of an area down: paragraphs wrap at spaces by the font's widths, a Div has a fixed or
// content height and aligns its content, an image scales to fit. Layout measures; Draw writes to a PdfCanvas.
using System;
using System.Collections.Generic;
using System.Linq;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas;
using iText.Layout.Element;
using iText.Layout.Layout;
using iText.Layout.Properties;

namespace iText.Layout.Renderer
{
    public interface IRenderer
    {
        LayoutResult Layout(LayoutContext layoutContext);

        IRenderer SetParent(IRenderer parent);
    }

    public abstract class RootRenderer : IRenderer
    {
        public abstract LayoutResult Layout(LayoutContext layoutContext);

        public abstract IRenderer SetParent(IRenderer parent);
    }

    /// <summary>Lays out the elements added to a Canvas one under the other.</summary>
    internal sealed class CanvasRenderer : RootRenderer
    {
        internal readonly List<BlockRenderer> children = new List<BlockRenderer>();

        public override LayoutResult Layout(LayoutContext layoutContext)
        {
            Rectangle area = layoutContext.GetArea().GetBBox();
            float used = children.Sum(c => c.GetHeight(area.GetWidth(), area.GetHeight()));
            return new LayoutResult(used <= area.GetHeight() + BlockRenderer.Tolerance ? LayoutResult.FULL : LayoutResult.PARTIAL);
        }

        public override IRenderer SetParent(IRenderer parent)
        {
            return this;
        }
    }

    internal abstract class BlockRenderer : IRenderer
    {
        internal const float Tolerance = 0.001f;

        internal static BlockRenderer For(object element)
        {
            return element switch
            {
                Paragraph p => new ParagraphRenderer(p),
                Div d => new DivRenderer(d),
                Image i => new ImageRenderer(i),
                _ => throw new ArgumentException("Unsupported element " + element),
            };
        }

        /// <summary>The height the element takes in an area of this size (infinite when it cannot fit the width).</summary>
        internal abstract float GetHeight(float width, float height);

        /// <summary>Draws the element from the top of the area (x, top) down; it may overflow the bottom.</summary>
        internal abstract void Draw(PdfCanvas canvas, float x, float top, float width, float height);

        public virtual LayoutResult Layout(LayoutContext layoutContext)
        {
            Rectangle area = layoutContext.GetArea().GetBBox();
            bool fits = GetHeight(area.GetWidth(), area.GetHeight()) <= area.GetHeight() + Tolerance;
            return new LayoutResult(fits ? LayoutResult.FULL : LayoutResult.NOTHING);
        }

        public IRenderer SetParent(IRenderer parent)
        {
            return this;
        }
    }

    internal sealed class ParagraphRenderer : BlockRenderer
    {
        private readonly Paragraph paragraph;

        internal ParagraphRenderer(Paragraph paragraph)
        {
            this.paragraph = paragraph;
        }

        /// <summary>FULL when every line fits the area, PARTIAL when only the first lines do, else NOTHING.</summary>
        public override LayoutResult Layout(LayoutContext layoutContext)
        {
            Rectangle area = layoutContext.GetArea().GetBBox();
            List<string> lines = Wrap(area.GetWidth());
            int fitting = lines == null ? 0 : Fitting(lines.Count, area.GetHeight());
            return new LayoutResult(lines != null && fitting == lines.Count ? LayoutResult.FULL
                : fitting > 0 ? LayoutResult.PARTIAL : LayoutResult.NOTHING);
        }

        internal override float GetHeight(float width, float height)
        {
            List<string> lines = Wrap(width);
            return lines == null ? float.PositiveInfinity : LinesHeight(lines.Count);
        }

        /// <summary>Draws the lines that fit the area (at least the first).</summary>
        internal override void Draw(PdfCanvas canvas, float x, float top, float width, float height)
        {
            Paragraph p = paragraph;
            List<string> lines = Wrap(width) ?? new List<string> { p.text };
            int count = Math.Max(1, Fitting(lines.Count, height));
            float inner = width - 2 * p.margin;
            for (int i = 0; i < count; i++)
            {
                if (lines[i].Length == 0)
                {
                    continue;
                }
                float free = inner - p.font.GetWidth(lines[i]) * p.fontSize / 1000;
                float shift = p.alignment == TextAlignment.CENTER ? free / 2 : p.alignment == TextAlignment.RIGHT ? free : 0;
                float baseline = top - p.margin - p.font.Ascent * p.fontSize - i * p.leading * p.fontSize;
                canvas.ShowText(p.font, p.fontSize, p.fontColor, p.italic, x + p.margin + shift, baseline, lines[i]);
            }
        }

        /// <summary>From the top of the first line's ascent to the bottom of the last line's descent, with the margins.</summary>
        private float LinesHeight(int count)
        {
            Paragraph p = paragraph;
            return 2 * p.margin + (p.font.Ascent - p.font.Descent) * p.fontSize + (count - 1) * p.leading * p.fontSize;
        }

        private int Fitting(int count, float height)
        {
            while (count > 0 && LinesHeight(count) > height + Tolerance)
            {
                count--;
            }
            return count;
        }

        /// <summary>
        /// Breaks the text at its line breaks and, where a line is too wide, at the last space that fits; a word wider than
        /// the area is broken between characters. Null when even one character does not fit.
        /// </summary>
        private List<string> Wrap(float width)
        {
            Paragraph p = paragraph;
            float available = (width - 2 * p.margin - (p.italic ? PdfCanvas.ItalicSkew * p.font.Ascent * p.fontSize : 0)) * 1000 / p.fontSize;
            List<string> lines = new List<string>();
            foreach (string source in p.text.Split('\n'))
            {
                string line = null;
                foreach (string word in source.Split(' '))
                {
                    string candidate = line == null ? word : line + " " + word;
                    if (p.font.GetWidth(candidate) <= available)
                    {
                        line = candidate;
                        continue;
                    }
                    if (line != null)
                    {
                        lines.Add(line);
                    }
                    string rest = word;
                    while (p.font.GetWidth(rest) > available)
                    {
                        int take = 0;
                        while (p.font.GetWidth(rest.Substring(0, take + 1)) <= available)
                        {
                            take++;
                        }
                        if (take == 0)
                        {
                            return null;
                        }
                        lines.Add(rest.Substring(0, take));
                        rest = rest.Substring(take);
                    }
                    line = rest;
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    internal sealed class DivRenderer : BlockRenderer
    {
        private readonly Div div;
        private readonly List<BlockRenderer> children;

        internal DivRenderer(Div div)
        {
            this.div = div;
            children = div.children.Select(For).ToList();
        }

        /// <summary>The set height, or that of the content; both are kept within the area.</summary>
        internal override float GetHeight(float width, float height)
        {
            float boxWidth = Math.Min(div.width ?? width, width);
            return div.height.HasValue ? Math.Min(div.height.Value, height) : ContentHeight(boxWidth, height);
        }

        internal override void Draw(PdfCanvas canvas, float x, float top, float width, float height)
        {
            float boxWidth = Math.Min(div.width ?? width, width);
            float boxHeight = GetHeight(width, height);
            float free = Math.Max(0, boxHeight - ContentHeight(boxWidth, boxHeight));
            x += div.horizontalAlignment == HorizontalAlignment.CENTER ? (width - boxWidth) / 2
                : div.horizontalAlignment == HorizontalAlignment.RIGHT ? width - boxWidth : 0;
            top -= div.verticalAlignment == VerticalAlignment.MIDDLE ? free / 2 : div.verticalAlignment == VerticalAlignment.BOTTOM ? free : 0;
            foreach (BlockRenderer child in children)
            {
                float childHeight = child.GetHeight(boxWidth, boxHeight);
                child.Draw(canvas, x, top, boxWidth, boxHeight);
                top -= childHeight;
                boxHeight -= childHeight;
            }
        }

        private float ContentHeight(float width, float height)
        {
            return children.Sum(c => c.GetHeight(width, height));
        }
    }

    internal sealed class ImageRenderer : BlockRenderer
    {
        private readonly Image image;

        internal ImageRenderer(Image image)
        {
            this.image = image;
        }

        internal override float GetHeight(float width, float height)
        {
            return Size(width, height).Height;
        }

        internal override void Draw(PdfCanvas canvas, float x, float top, float width, float height)
        {
            (float w, float h) = Size(width, height);
            x += image.horizontalAlignment == HorizontalAlignment.CENTER ? (width - w) / 2
                : image.horizontalAlignment == HorizontalAlignment.RIGHT ? width - w : 0;
            canvas.AddImage(image.data, x, top - h, w, h);
        }

        /// <summary>The pixel size in points, scaled to fit the area when auto-scaled, then kept within the maximum sizes.</summary>
        private (float Width, float Height) Size(float width, float height)
        {
            float w = image.data.GetWidth(), h = image.data.GetHeight();
            float scale = image.autoScale ? Math.Min(width / w, height / h) : 1;
            scale = Math.Min(scale, Math.Min(image.maxWidth / w, image.maxHeight / h));
            return (w * scale, h * scale);
        }
    }
}
