/*
 * Finds text that an image is drawn over on each page of a PDF. GetHiddenTexts runs one
 * text-extraction pass per page with a fresh HiddenTextStrategy. On each image event, the strategy
 * checks the text chunks collected so far on that page. Chunks whose centre lies inside the image
 * are rendered into an ImageOccurrence, and only the rest are left for the base strategy. Text
 * drawn after an image is therefore not checked against it. Results are keyed by page number, and
 * Dispose closes the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using iText.IO.Source;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Xobject;

namespace Codec;

internal class XObjectReader : IDisposable
{
    private PdfDocument _document;

    public XObjectReader(IRandomAccessSource byteSource, ReaderProperties properties)
    {
        PdfReader reader = new PdfReader(byteSource, properties);
        reader = reader.SetUnethicalReading(true);
        _document = new PdfDocument(reader);
    }

    public void Dispose()
    {
        // Closing releases the underlying reader, so GetHiddenTexts must not be called after
        // Dispose.
        _document.Close();
    }

    public Dictionary<int, List<ImageOccurrence>> GetHiddenTexts()
    {
        Dictionary<int, List<ImageOccurrence>> hiddenTextsOfPages = new();
        // iText numbers pages from 1, so the loop bound is inclusive.
        for (int pageNr = 1; pageNr <= _document.GetNumberOfPages(); ++pageNr)
        {
            PdfPage page = _document.GetPage(pageNr);
            // A new strategy per page makes the chunk list and HiddenTexts start empty, and a page
            // with no covered text still gets an empty list.
            HiddenTextStrategy detector = new HiddenTextStrategy(pageNr);
            // The returned page text is discarded; the call only drives EventOccurred for every
            // content event on the page.
            PdfTextExtractor.GetTextFromPage(page, detector);
            hiddenTextsOfPages[pageNr] = detector.HiddenTexts;
        }

        return hiddenTextsOfPages;
    }

    private class HiddenTextStrategy : LocationTextExtractionStrategy
    {
        public int PageNr { get; private set; }

        /// <summary>
        /// One entry is added per image that covered text, in drawing order.
        /// </summary>
        public List<ImageOccurrence> HiddenTexts { get; private set; } = new();

        private List<TextChunk> m_locationalResult;

        public HiddenTextStrategy(int pageNr)
        {
            PageNr = pageNr;
            // Reflection fetches a non-public chunk list of the base strategy and keeps that same
            // list object, so removing or adding chunks here changes what GetResultantText and
            // later base processing see; if the lookup finds no field, GetValue throws.
            FieldInfo field = typeof(LocationTextExtractionStrategy).GetField(StringPool.ReadString(19884),
                BindingFlags.NonPublic | BindingFlags.Instance);
            this.m_locationalResult = (List<TextChunk>) field.GetValue(this);
        }

        public override void EventOccurred(IEventData data, EventType type)
        {
            // Only image events are inspected; all events are still passed to the base class
            // below.
            if (type == EventType.RENDER_IMAGE)
            {
                ImageRenderInfo renderInfo = (ImageRenderInfo) data;
                Matrix matrix = renderInfo.GetImageCtm();
                AffineTransform transformationMatrix = CreateAffineTransform(matrix);

                List<TextChunk> textOutsideImage = new List<TextChunk>(m_locationalResult.Count);

                foreach (TextChunk textChunk in m_locationalResult)
                {
                    // The centre is the midpoint of the chunk's start and end, e.g. start
                    // (100,200) and end (140,200) give (120,200).
                    Point actualPdfCoordinates = CalculateCenterPoint(textChunk.GetLocation());
                    // With an image CTM scaling by 200×100 at (50,50), the inverse maps (120,200)
                    // to (0.35,1.5), which lies outside the unit square.
                    Point imageNormalizedCoordinates =
                        transformationMatrix?.Transform(actualPdfCoordinates, null);

                    // Chunks whose centre falls outside the image are set aside here, and so is every
                    // chunk when the image has no area (no inverse); the rest lie under it.
                    if (imageNormalizedCoordinates == null || !IsPointInUnitSquare(imageNormalizedCoordinates))
                        textOutsideImage.Add(textChunk);
                }

                // A smaller outside list means at least one chunk lies under the image; otherwise
                // nothing is recorded and the chunk list stays unchanged.
                if (textOutsideImage.Count < m_locationalResult.Count)
                {
                    //Keep only the text within the image
                    m_locationalResult.RemoveAll(textOutsideImage.Contains);

                    //Add the hidden text to list 
                    string hiddenText = GetResultantText();
                    // At this point GetResultantText saw only the covered chunks, so Text holds
                    // just that text.
                    ImageOccurrence entry = new ImageOccurrence(PageNr, matrix, hiddenText, renderInfo.GetImage());
                    HiddenTexts.Add(entry);

                    //Add back all original text that wasn't inside the image
                    m_locationalResult.Clear();
                    // Keeping only the outside chunks also stops a later image on the page from
                    // reporting the same covered text again.
                    m_locationalResult.AddRange(textOutsideImage);
                }
            }


            base.EventOccurred(data, type);
        }


        private Point CalculateCenterPoint(ITextChunkLocation location)
        {
            Vector startLocation = location.GetStartLocation();
            Vector endLocation = location.GetEndLocation();
            return new Point((startLocation.Get(0) + endLocation.Get(0)) / 2, (startLocation.Get(1) + endLocation.Get(1)) / 2);
        }

        private bool IsPointInUnitSquare(Point point)
        {
            double x = point.GetX();
            double y = point.GetY();
            // Bounds are inclusive, so a centre exactly on the image edge counts as covered.
            return (0 <= x) && (x <= 1) && (0 <= y) && (y <= 1);
        }

        /// <summary>
        /// Inverts the image CTM so that page points map into image space; null when the image has
        /// zero width or height.
        /// </summary>
        private AffineTransform CreateAffineTransform(Matrix pdfTransformationMatrix)
        {
            try
            {
                // I11, I12, I21, I22, I31 and I32 are the PDF matrix values a to f, in the order
                // AffineTransform takes them.
                return new AffineTransform(pdfTransformationMatrix.Get(Matrix.I11),
                    pdfTransformationMatrix.Get(Matrix.I12), pdfTransformationMatrix.Get(Matrix.I21),
                    pdfTransformationMatrix.Get(Matrix.I22), pdfTransformationMatrix.Get(Matrix.I31),
                    pdfTransformationMatrix.Get(Matrix.I32)).CreateInverse();
            }
            catch (NoninvertibleTransformException)
            {
                return null;
            }
        }
    }

}

/// <summary>
/// Records one image that covered text: its page, its CTM, the covered text and the image XObject.
/// </summary>
internal class ImageOccurrence
{
    public int Page { get; private set; }
    public Matrix ImageMatrix { get; private set; }
    public string Text { get; private set; }

    public PdfXObject Xobject { get; private set; }

    public ImageOccurrence(int page, Matrix imageMatrix, string text, PdfXObject xobject)
    {
        this.Page = page;
        this.ImageMatrix = imageMatrix;
        this.Text = text;
        this.Xobject = xobject;
    }
}
