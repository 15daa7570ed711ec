/*
 * Scans a PDF at two levels. CompressedObjectReader walks the raw file line by line and maps each
 * object number to every place it is defined, tagged with a revision count, including objects
 * packed inside object streams. HiddenTextExtractor renders each page's text and, whenever an
 * image is drawn, splits off the text chunks whose centers fall outside a fixed box in that
 * image's own coordinate space. The reader shares one tokenizer field between the line scan and
 * the object-stream parse, so each step saves and restores either the tokenizer's position or the
 * tokenizer itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using iText.IO.Source;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace Lookup{
  /// <summary>
  /// Indirect reference that also records the revision it was found in; for an object inside an
  /// object stream, the base offset holds its index in that stream and the stream number is set
  /// afterwards.
  /// </summary>
  class CompressedObjectReference : PdfIndirectReference{

    private int revisionNumber;

    public CompressedObjectReference(PdfDocument document, int objectNumber, int generation, int revision, long offset) : base(document, objectNumber, generation, offset)
    {
      this.RevisionNumber = revision;
    }

    /// <summary>
    /// Writes the base class's protected object stream number, which marks this reference as living
    /// in that stream.
    /// </summary>
    public void SetObjectStreamNumber(int streamNumber)
    {
      this.objectStreamNumber = streamNumber;
    }

    public int RevisionNumber{
      get{
        return this.revisionNumber;
      }

      private set{
        this.revisionNumber = value;
      }
    }
  }

  class CompressedObjectReader : PdfReader
  {
    public CompressedObjectReader(IRandomAccessSource source, ReaderProperties properties) : base(source, properties)
    {
    }

    /// <summary>
    /// Maps object number to every definition found, in file order; an object defined once before
    /// and once after a marker line gets two references, with RevisionNumber 0 and 1.
    /// </summary>
    public Dictionary<int, List<CompressedObjectReference>> ReadCompressedObjects()
    {
      Dictionary<int, List<CompressedObjectReference>> result = new Dictionary<int, List<CompressedObjectReference>>();
      this.tokens.Seek(0L);
      ByteBuffer lineBuffer = new ByteBuffer();
      // lineTokenizer reads from lineBuffer, so after each ReadLineSegment it sees only the
      // current line.
      PdfTokenizer lineTokenizer = new PdfTokenizer(new RandomAccessFileOrArray(new PdfReader.ReusableRandomAccessSource(lineBuffer)));
      int revision = 0;
      while (true)
      {
        // The line's start is taken before reading and becomes the offset of any object header
        // found on it.
        long position = this.tokens.GetPosition();
        lineBuffer.Reset();
        if (!this.tokens.ReadLineSegment(lineBuffer, false))
        {
          break;
        }
        // A line whose first byte is 120 is compared byte by byte with the StringTable marker; a
        // match raises the revision for every later object.
        if (lineBuffer.Get(0) == 120)
        {
          byte[] marker = Encoding.ASCII.GetBytes(StringTable.GetString(19865));
          bool matches = false;
          // A line shorter than the marker cannot match.
          if (marker.Length <= lineBuffer.Size())
          {
            matches = true;
            for (int index = 0; index < marker.Length; index++)
            {
              if (marker[index] != lineBuffer.Get(index))
              {
                matches = false;
              }
            }
          }
          if (matches)
          {
            revision++;
          }
        }
        else if (lineBuffer.Get(0) >= 48 && lineBuffer.Get(0) <= 57)
        {
          // Only lines starting with an ASCII digit reach here; CheckObjectStart gives the object
          // and generation numbers when the line opens an object, or null otherwise.
          int[] objectStart = PdfTokenizer.CheckObjectStart(lineTokenizer);
          if (objectStart != null)
          {
            int objectNumber = objectStart[0];
            int generation = objectStart[1];
            CompressedObjectReference reference = new CompressedObjectReference(pdfDocument, objectNumber, generation, revision, position);
            // ReadObject moves the shared tokenizer, so the position after the header line is
            // saved and restored in finally, letting the line scan resume where it was.
            long savedPosition = tokens.GetPosition();
            try
            {
              // Any stream object is tried as an object stream; exceptions from reading or
              // expanding are swallowed, so the top-level reference below is still recorded.
              if (ReadObject(reference) is PdfStream objectStream)
              {
                ReadObjectStream(objectStream, result, revision);
              }
            }
            catch (Exception) { }
            finally
            {
              this.tokens.Seek(savedPosition);
            }
            // Added after the stream's contents, so an object stream's packed objects enter the
            // map before the stream itself.
            GetOrCreateList(result, objectNumber).Add(reference);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Reads the header of an object stream: N pairs of object number and offset at the start of
    /// its decoded bytes.
    /// </summary>
    private void ReadObjectStream(PdfStream objectStream, Dictionary<int, List<CompressedObjectReference>> references, int revision)
    {
      int firstOffset = objectStream.GetAsNumber(PdfName.First).IntValue();
      int count = objectStream.GetAsNumber(PdfName.N).IntValue();
      byte[] content = this.ReadStreamBytes(objectStream, true);
      // The shared tokens field is swapped for a tokenizer over the decoded bytes and restored in
      // finally, even on an early return, so the caller's line scan is undisturbed.
      PdfTokenizer tokens_backup = tokens;
      try
      {
        this.tokens = new PdfTokenizer(new RandomAccessFileOrArray(new RandomAccessSourceFactory().CreateSource(content)));

        for (int index = 0; index < count; index++)
        {
          // A missing or non-number token ends the parse early; pairs already read stay in the
          // map.
          if (!this.tokens.NextToken())
          {
            return;
          }
          if (this.tokens.GetTokenType() != PdfTokenizer.TokenType.Number)
          {
            return;
          }
          int objectNumber = this.tokens.GetIntValue();
          if (!this.tokens.NextToken())
          {
            return;
          }
          if (this.tokens.GetTokenType() != PdfTokenizer.TokenType.Number)
          {
            return;
          }
          int offset = this.tokens.GetIntValue();
          // Generation is fixed at 0 and the offset slot holds the pair's index; the third pair,
          // for example, gets 2.
          CompressedObjectReference reference = new CompressedObjectReference(pdfDocument, objectNumber, 0, revision, index);
          reference.SetObjectStreamNumber(objectStream.GetIndirectReference().GetObjNumber());
          GetOrCreateList(references, objectNumber).Add(reference);
        }
      }
      finally
      {
        this.tokens = tokens_backup;
      }
    }

    /// <summary>
    /// Returns the list for objectNumber, first storing an empty one if it is absent, so top-level
    /// and stream entries for one number share a list.
    /// </summary>
    private List<CompressedObjectReference> GetOrCreateList(Dictionary<int, List<CompressedObjectReference>> references, int objectNumber)
    {
      if (references.ContainsKey(objectNumber))
      {
        return references[objectNumber];
      }
      List<CompressedObjectReference> list = new List<CompressedObjectReference>();
      references[objectNumber] = list;
      return list;
    }
  }

  /// <summary>
  /// Owns a PdfDocument opened with unethical reading turned off; ExtractHiddenTexts must run
  /// before Dispose, which closes the document.
  /// </summary>
  class HiddenTextExtractor : IDisposable
  {
    private PdfDocument document;
    
    public HiddenTextExtractor(IRandomAccessSource source, ReaderProperties properties)
    {
      PdfReader reader = new PdfReader(source, properties);
      reader.SetUnethicalReading(false);
      this.document = new PdfDocument(reader);
    }

    public void Dispose()
    {
      this.document.Close();
    }
    
    /// <summary>
    /// Runs a fresh strategy over each page from 1 to the page count; a page with no matches maps
    /// to an empty list.
    /// </summary>
    public Dictionary<int, List<ImageOccurrence>> ExtractHiddenTexts()
    {
      Dictionary<int, List<ImageOccurrence>> result = new Dictionary<int, List<ImageOccurrence>>();
      int pageNumber = 1;
      while (pageNumber <= this.document.GetNumberOfPages())
      {
        PdfPage page = this.document.GetPage(pageNumber);
        HiddenTextStrategy strategy = new HiddenTextStrategy(pageNumber);
        PdfTextExtractor.GetTextFromPage(page, strategy);
        result[pageNumber] = strategy.HiddenTexts;
        pageNumber++;
      }
      return result;
    }

    /// <summary>
    /// For each image drawn on a page, collects the text seen so far whose position falls outside a
    /// fixed box in that image's coordinates.
    /// </summary>
    private class HiddenTextStrategy : LocationTextExtractionStrategy
    {
      private int pageNumber;
      private List<TextChunk> textChunks;
      private List<ImageOccurrence> hiddenTexts = new List<ImageOccurrence>();

      public HiddenTextStrategy(int pageNumber) : base()
      {
        this.PageNr = pageNumber;
        // Fetches a private instance list of the base class by reflection, with its field name
        // taken from StringTable; textChunks is that same list object, so edits here change what
        // the base strategy holds.
        System.Reflection.FieldInfo field = typeof(LocationTextExtractionStrategy).GetField(StringTable.GetString(20084), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        this.textChunks = (List<TextChunk>)field.GetValue(this);
      }

      /// <summary>
      /// The image check runs before base.EventOccurred, so only text rendered before this image is
      /// considered.
      /// </summary>
      public override void EventOccurred(IEventData data, EventType type)
      {
        if (type == EventType.RENDER_IMAGE)
        {
          ImageRenderInfo imageInfo = (ImageRenderInfo)data;
          iText.Kernel.Geom.Matrix imageMatrix = imageInfo.GetImageCtm();
          iText.Kernel.Geom.AffineTransform inverse = this.InvertMatrix(imageMatrix);
          // remaining keeps the chunks inside the box, and every chunk when the image matrix
          // cannot be inverted.
          List<TextChunk> remaining = new List<TextChunk>(this.textChunks.Count);
          foreach (TextChunk chunk in this.textChunks)
          {
            iText.Kernel.Geom.Point center = this.GetCenter(chunk.GetLocation());
            iText.Kernel.Geom.Point imagePoint = inverse?.Transform(center, null);
            if (imagePoint == null || !this.IsOutsideImage(imagePoint))
            {
              remaining.Add(chunk);
            }
          }
          // When at least one chunk lies outside, the shared list is cut down to those chunks so
          // GetResultantText builds text from them alone; the list is then reset to remaining, so
          // those chunks are not reported again for a later image.
          if (remaining.Count < this.textChunks.Count)
          {
            this.textChunks.RemoveAll(remaining.Contains);
            string hiddenText = this.GetResultantText();
            ImageOccurrence occurrence = new ImageOccurrence(this.PageNr, imageMatrix, hiddenText, imageInfo.GetImage());
            this.HiddenTexts.Add(occurrence);
            this.textChunks.Clear();
            this.textChunks.AddRange(remaining);
          }
        }
        base.EventOccurred(data, type);
      }

      /// <summary>
      /// Midpoint of the chunk's start and end; (10,20) to (30,20) gives (20,20).
      /// </summary>
      private iText.Kernel.Geom.Point GetCenter(ITextChunkLocation location)
      {
        iText.Kernel.Geom.Vector start = location.GetStartLocation();
        iText.Kernel.Geom.Vector end = location.GetEndLocation();
        return new iText.Kernel.Geom.Point((start.Get(0) + end.Get(0)) / 2.0, (start.Get(1) + end.Get(1)) / 2.0);
      }

      /// <summary>
      /// True unless the point lies in the inclusive box x 70–500, y 100–740; (80,200) gives false,
      /// (20,200) gives true.
      /// </summary>
      private bool IsOutsideImage(iText.Kernel.Geom.Point point)
      {
        double x = point.GetX();
        double y = point.GetY();
        if (70.0 <= x && x <= 500.0 && 100.0 <= y && y <= 740.0)
        {
          return false;
        }
        return true;
      }

      /// <summary>
      /// Builds an AffineTransform from the six matrix entries and inverts it, mapping page space
      /// into image space; a singular matrix yields null.
      /// </summary>
      private iText.Kernel.Geom.AffineTransform InvertMatrix(iText.Kernel.Geom.Matrix matrix)
      {
        try
        {
          return new iText.Kernel.Geom.AffineTransform(matrix.Get(iText.Kernel.Geom.Matrix.I11), matrix.Get(iText.Kernel.Geom.Matrix.I12), matrix.Get(iText.Kernel.Geom.Matrix.I21), matrix.Get(iText.Kernel.Geom.Matrix.I22), matrix.Get(iText.Kernel.Geom.Matrix.I31), matrix.Get(iText.Kernel.Geom.Matrix.I32)).CreateInverse();
        }
        catch (iText.Kernel.Geom.NoninvertibleTransformException)
        {
          return null;
        }
      }

      public int PageNr
      {
        get{
          return this.pageNumber;
        }
        private set{
          this.pageNumber = value;
        }
      }

      public List<ImageOccurrence> HiddenTexts{
        get{
          return this.hiddenTexts;
        }
        private set{
          this.hiddenTexts = value;
        }
      }
    }
  }
}
