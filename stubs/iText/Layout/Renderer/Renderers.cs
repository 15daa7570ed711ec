// Part of our stand-in for iText 7.2 (iText.Layout.Renderer), which is not available here: our own code, written from its callers.
using iText.Layout.Layout;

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
}
