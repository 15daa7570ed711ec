// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf.Annot), which is not available here: our own code, written from its callers.
using iText.Kernel.Geom;

namespace iText.Kernel.Pdf.Annot
{
    public abstract class PdfAnnotation : PdfObjectWrapper<PdfDictionary>
    {
        protected PdfAnnotation(PdfDictionary pdfObject) : base(pdfObject)
        {
        }

        /// <summary>/Rect.</summary>
        public PdfArray GetRectangle() => pdfObject.GetAsArray(PdfName.Rect);

        /// <summary>The /P page, or the page whose /Annots holds this annotation; null when neither is found.</summary>
        public PdfPage GetPage()
        {
            PdfDictionary page = pdfObject.GetAsDictionary(PdfName.P);
            if (page != null)
            {
                return new PdfPage(page);
            }
            PdfDocument document = pdfObject.GetIndirectReference()?.GetDocument();
            for (int i = 1; document != null && i <= document.GetNumberOfPages(); i++)
            {
                PdfArray annots = document.GetPage(i).GetPdfObject().GetAsArray(PdfName.Annots);
                for (int k = 0; annots != null && k < annots.Size(); k++)
                {
                    if (annots.Get(k) == pdfObject)
                    {
                        return document.GetPage(i);
                    }
                }
            }
            return null;
        }

        /// <summary>/AP /N: a stream, or a dictionary of state appearances; null when missing.</summary>
        public PdfDictionary GetNormalAppearanceObject() => pdfObject.GetAsDictionary(PdfName.AP)?.GetAsDictionary(PdfName.N);

        public PdfAnnotation SetNormalAppearance(PdfDictionary appearance)
        {
            PdfDictionary ap = pdfObject.GetAsDictionary(PdfName.AP);
            if (ap == null)
            {
                ap = new PdfDictionary();
                pdfObject.Put(PdfName.AP, ap);
            }
            ap.Put(PdfName.N, appearance);
            return this;
        }
    }

    public class PdfWidgetAnnotation : PdfAnnotation
    {
        public PdfWidgetAnnotation(PdfDictionary pdfObject) : base(pdfObject)
        {
        }

        /// <summary>A new widget annotation with the given /Rect.</summary>
        public PdfWidgetAnnotation(Rectangle rect) : base(new PdfDictionary())
        {
            pdfObject.Put(PdfName.Type, PdfName.Annot);
            pdfObject.Put(PdfName.Subtype, PdfName.Widget);
            pdfObject.Put(PdfName.Rect, new PdfArray(rect));
        }
    }
}
