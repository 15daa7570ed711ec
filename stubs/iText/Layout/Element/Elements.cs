// Part of our stand-in for iText 7.2 (iText.Layout.Element), which is not available here: our own code, written from its callers.
using System;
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
        public Paragraph(string text)
        {
            throw new NotImplementedException("issue 6");
        }

        public Paragraph SetFont(PdfFont font)
        {
            throw new NotImplementedException("issue 6");
        }

        public Paragraph SetMargin(float commonMargin)
        {
            throw new NotImplementedException("issue 6");
        }

        public Paragraph SetMultipliedLeading(float leading)
        {
            throw new NotImplementedException("issue 6");
        }

        public Paragraph SetFontColor(Color fontColor)
        {
            throw new NotImplementedException("issue 6");
        }

        public Paragraph SetTextAlignment(TextAlignment? alignment)
        {
            throw new NotImplementedException("issue 6");
        }

        public Paragraph SetItalic()
        {
            throw new NotImplementedException("issue 6");
        }

        public Paragraph SetFontSize(float fontSize)
        {
            throw new NotImplementedException("issue 6");
        }

        public IRenderer CreateRendererSubTree()
        {
            throw new NotImplementedException("issue 6");
        }
    }

    public class Div : IBlockElement
    {
        public Div()
        {
            throw new NotImplementedException("issue 6");
        }

        public Div Add(IBlockElement element)
        {
            throw new NotImplementedException("issue 6");
        }

        public Div Add(Image element)
        {
            throw new NotImplementedException("issue 6");
        }

        public Div SetWidth(float width)
        {
            throw new NotImplementedException("issue 6");
        }

        public Div SetHeight(float height)
        {
            throw new NotImplementedException("issue 6");
        }

        public Div SetVerticalAlignment(VerticalAlignment? verticalAlignment)
        {
            throw new NotImplementedException("issue 6");
        }

        public Div SetHorizontalAlignment(HorizontalAlignment? horizontalAlignment)
        {
            throw new NotImplementedException("issue 6");
        }
    }

    public class Image
    {
        public Image(ImageData img)
        {
            throw new NotImplementedException("issue 6");
        }

        public Image SetAutoScale(bool autoScale)
        {
            throw new NotImplementedException("issue 6");
        }

        public Image SetMaxHeight(float maxHeight)
        {
            throw new NotImplementedException("issue 6");
        }

        public Image SetMaxWidth(float maxWidth)
        {
            throw new NotImplementedException("issue 6");
        }

        public Image SetHorizontalAlignment(HorizontalAlignment? horizontalAlignment)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
