// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;

namespace iText.Signatures
{
    /// <summary>
    /// Where the signature widget goes and what the signature dictionary says. The program draws the visible
    /// appearance on layer 2; a zero page rectangle makes an invisible signature.
    /// </summary>
    public class PdfSignatureAppearance
    {
        public enum RenderingMode
        {
            DESCRIPTION,
            GRAPHIC_AND_DESCRIPTION,
            GRAPHIC,
        }

        internal Rectangle pageRect = new Rectangle(0, 0, 0, 0);
        internal int pageNumber = 1;
        internal string reason;
        internal string location;
        internal string contact;
        private PdfFormXObject layer2;

        public PdfSignatureAppearance SetPageNumber(int pageNumber)
        {
            this.pageNumber = pageNumber;
            return this;
        }

        public PdfSignatureAppearance SetPageRect(Rectangle pageRect)
        {
            this.pageRect = pageRect;
            return this;
        }

        /// <summary>The layer the program draws on, a form XObject with BBox (0, 0, width, height) of the page rect.</summary>
        public PdfFormXObject GetLayer2()
        {
            if (layer2 == null)
            {
                layer2 = new PdfFormXObject(new Rectangle(0, 0, pageRect.GetWidth(), pageRect.GetHeight()));
            }
            return layer2;
        }

        /// <summary>Informational: the program draws layer 2 itself.</summary>
        public PdfSignatureAppearance SetRenderingMode(RenderingMode renderingMode)
        {
            return this;
        }

        public PdfSignatureAppearance SetReason(string reason)
        {
            this.reason = reason;
            return this;
        }

        public PdfSignatureAppearance SetLocation(string location)
        {
            this.location = location;
            return this;
        }

        public PdfSignatureAppearance SetContact(string contact)
        {
            this.contact = contact;
            return this;
        }

        /// <summary>Informational: the program draws layer 2 itself.</summary>
        public PdfSignatureAppearance SetLayer2Font(PdfFont layer2Font)
        {
            return this;
        }

        internal bool IsInvisible()
        {
            return pageRect.GetWidth() == 0 || pageRect.GetHeight() == 0;
        }

        /// <summary>
        /// The widget's normal appearance: for a visible signature a form XObject of the page rect's size that
        /// draws layer 2 (/n2), for an invisible one an empty form XObject.
        /// </summary>
        internal PdfFormXObject GetAppearance()
        {
            if (IsInvisible())
            {
                PdfFormXObject empty = new PdfFormXObject(new Rectangle(0, 0, 0, 0));
                empty.GetPdfObject().SetData(new byte[0]);
                return empty;
            }
            PdfFormXObject top = new PdfFormXObject(new Rectangle(0, 0, pageRect.GetWidth(), pageRect.GetHeight()));
            top.GetResources().GetPdfObject().Put(PdfName.XObject, new PdfDictionary());
            top.GetResources().GetResource(PdfName.XObject).Put(new PdfName("n2"), GetLayer2().GetPdfObject());
            top.GetPdfObject().SetData(System.Text.Encoding.ASCII.GetBytes("q 1 0 0 1 0 0 cm /n2 Do Q"));
            return top;
        }
    }
}
