// Part of our stand-in for iText 7.2 (iText.Layout), which is not available here: our own code, written from its callers.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas;
using iText.Layout.Element;
using iText.Layout.Renderer;

namespace iText.Layout
{
    /// <summary>Lays elements out in a rectangle of a PdfCanvas, one under the other from its top, and draws each at once.</summary>
    public class Canvas
    {
        private readonly PdfCanvas pdfCanvas;
        private readonly Rectangle rootArea;
        private readonly CanvasRenderer renderer = new CanvasRenderer();
        private float used;

        public Canvas(PdfCanvas pdfCanvas, Rectangle rootArea)
        {
            this.pdfCanvas = pdfCanvas;
            this.rootArea = rootArea;
        }

        public Canvas Add(IBlockElement element)
        {
            BlockRenderer child = BlockRenderer.For(element);
            float height = rootArea.GetHeight() - used;
            child.Draw(pdfCanvas, rootArea.GetLeft(), rootArea.GetTop() - used, rootArea.GetWidth(), height);
            used += child.GetHeight(rootArea.GetWidth(), height);
            renderer.children.Add(child);
            return this;
        }

        public RootRenderer GetRenderer()
        {
            return renderer;
        }
    }
}
