// Part of our stand-in for iText 7.2 (iText.Layout.Layout), which is not available here: our own code, written from its callers.
using iText.Kernel.Geom;

namespace iText.Layout.Layout
{
    public class LayoutArea
    {
        private readonly Rectangle bBox;

        /// <summary>
        /// This stub ignores the page number and does not store it. iText's LayoutArea keeps the
        /// page number and returns it from GetPageNumber.
        /// </summary>
        public LayoutArea(int pageNumber, Rectangle bBox)
        {
            this.bBox = bBox;
        }

        public Rectangle GetBBox()
        {
            return bBox;
        }
    }

    public class LayoutContext
    {
        private readonly LayoutArea area;

        public LayoutContext(LayoutArea area)
        {
            this.area = area;
        }

        public LayoutArea GetArea()
        {
            return area;
        }
    }

    public class LayoutResult
    {
        public const int FULL = 1;
        public const int PARTIAL = 2;
        public const int NOTHING = 3;

        private readonly int status;

        public LayoutResult(int status)
        {
            this.status = status;
        }

        public int GetStatus()
        {
            return status;
        }
    }
}
