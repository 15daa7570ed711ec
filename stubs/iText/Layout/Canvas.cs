// Part of our stand-in for iText 7.2 (iText.Layout), which is not available here: our own code, written from its callers.
using System;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas;
using iText.Layout.Element;
using iText.Layout.Renderer;

namespace iText.Layout
{
    public class Canvas
    {
        public Canvas(PdfCanvas pdfCanvas, Rectangle rootArea)
        {
            throw new NotImplementedException("issue 6");
        }

        public Canvas Add(IBlockElement element)
        {
            throw new NotImplementedException("issue 6");
        }

        public RootRenderer GetRenderer()
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
