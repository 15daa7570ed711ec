// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf.Xobject), which is not available here: our own code, written from its callers.
using iText.Kernel.Geom;

namespace iText.Kernel.Pdf.Xobject
{
    public abstract class PdfXObject : PdfObjectWrapper<PdfStream>
    {
        protected PdfXObject(PdfStream stream) : base(stream)
        {
        }
    }

    /// <summary>A form XObject: /BBox, /Resources and a content stream.</summary>
    public class PdfFormXObject : PdfXObject
    {
        public PdfFormXObject(Rectangle bBox) : base(new PdfStream())
        {
            pdfObject.Put(PdfName.Type, PdfName.XObject);
            pdfObject.Put(PdfName.Subtype, PdfName.Form);
            pdfObject.Put(PdfName.BBox, new PdfArray(bBox));
            pdfObject.Put(PdfName.Resources, new PdfDictionary());
        }

        public PdfResources GetResources()
        {
            PdfDictionary resources = pdfObject.GetAsDictionary(PdfName.Resources);
            if (resources == null)
            {
                resources = new PdfDictionary();
                pdfObject.Put(PdfName.Resources, resources);
            }
            return new PdfResources(resources);
        }
    }

    public class PdfImageXObject : PdfXObject
    {
        public PdfImageXObject(PdfStream stream) : base(stream)
        {
        }
    }
}
