
/*
 * Extends the iText indirect reference with a revision number and a public setter for its
 * inherited object-stream number.
 */
using iText.Kernel.Pdf;

namespace Codec;

internal class Revision(
    PdfDocument document, int objNr, int genNr, int revNr, long offset)
    : iText.Kernel.Pdf.PdfIndirectReference(document, objNr, genNr, offset)
{
    public void SetObjectStreamNumber(int nr)
    {
        this.objectStreamNumber = nr;
    }

    public int RevNr { get; private set; } = revNr;
}
