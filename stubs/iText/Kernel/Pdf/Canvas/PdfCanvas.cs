// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf.Canvas), which is not available here: our own code, written from its callers.
// This namespace must hold no type named Canvas (PdfSigner's Canvas is iText.Layout.Canvas).
using System;
using iText.Kernel.Pdf.Xobject;

namespace iText.Kernel.Pdf.Canvas
{
    public class PdfCanvas
    {
        public PdfCanvas(PdfFormXObject xObj, PdfDocument document)
        {
            throw new NotImplementedException("issue 6");
        }

        public PdfCanvas ConcatMatrix(double a, double b, double c, double d, double e, double f)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
