using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using iText.IO.Source;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using TalriTro.Properties;

namespace TalriTro
{
    /// <summary>
    /// Finds a phrase in a PDF and reports, per page, rectangles placed from the text layout and
    /// widths measured with the bundled Times font.
    /// </summary>
    public class PdfTextDetector
    {       



        /// <summary>
        /// Plain float rectangle in PDF user space. X and Y are taken from a chunk's baseline end,
        /// so Y is a baseline, not a box corner.
        /// </summary>
        public class RectangleJ
        {
            public RectangleJ(float x, float y, float width, float height)
            {
                X = x;
                Y = y;
                Width = width;
                Height = height;
            }

            public float X { get; set; }

            public float Y { get; set; }

            public float Width { get; set; }

            public float Height { get; set; }
        }

        public class TextPosition
        {
            /// <summary>
            /// Every construction runs the license check, so one check happens per page searched.
            /// </summary>
            public TextPosition(int page)
            {
                Page = page;
                Locations = new System.Collections.Generic.List<RectangleJ>();
                Authorization.CheckLicense();
            }

            public int Page { get; set; }
            public System.Collections.Generic.List<RectangleJ> Locations { get; set; }
        }

        /// <summary>
        /// Collects text chunks while a page is parsed, then finds the phrase and records match
        /// rectangles in GetResultantText. Matches exist only after GetResultantText has run.
        /// </summary>
        internal class LocationTextExtractionStrategyEx : LocationTextExtractionStrategy
        {
            private readonly IList<TextChunk> _locationalResult = new List<TextChunk>();
            private int pagina;
            private string searchText;
            private TextPosition Position;
            private float matchHeight;
            private float matchWidth;
            /// <summary>
            /// When false, scanning stops after the first recorded match on the page.
            /// </summary>
            private bool findAll = true;

            public LocationTextExtractionStrategyEx(int pagina, string searchText, bool findAll = true)
            {
                this.pagina = pagina;
                this.searchText = searchText;
                Position = new TextPosition(pagina);
                this.findAll = findAll;
                // Uses ActualText replacements where present, so the searched text can differ from
                // the drawn glyphs.
                SetUseActualText(true);
            }

            public TextPosition GetTextPosition { get { return Position; } }

            /**
             * @return the _locationalResult
             */
            public IList<TextChunk> LocationalResult
            {
                get { return _locationalResult; }
            }

            //<summary>
            //Given a search string, find the last position in the text where it starts
            //<param name="text">The existing text to check against</param>
            //<param name="str">The string you are looking for</param>
            //<returns>The index of the match, -1 if there is none</returns>
            private int IndexFullString(string text, string str)
            {
                // Quick reject: if the marker-free line does not contain the phrase at all, the
                // backward scan is skipped.
                string normalText = text.Replace(A.decode(6195), string.Empty);
                if (!FindSubstring(normalText, str))
                    return -1;
                // Scans start positions from the end, so the result is the last index in the raw
                // line, marker characters included, whose suffix still holds the phrase. This
                // index points into lineStr, not the marker-free text.
                for(int i = text.Length - str.Length; i >= 0; i--)
                {
                    string sbstText = text.Substring(i).Replace(A.decode(6195), string.Empty);
                    if (FindSubstring(sbstText, str))
                        return i;
                }
                return -1;
            }

            /// <summary>
            /// Both sides go through compatibility decomposition (FormKD), so ligatures and
            /// full-width forms match their plain letters. Markers are removed from the text only;
            /// callers strip them from the phrase.
            /// </summary>
            private bool FindSubstring(string text, string str)
            {
                string compactText = text.Replace(A.decode(6195), string.Empty);
                string normalizedSearch = str.Normalize(NormalizationForm.FormKD);
                if (!compactText.Normalize(NormalizationForm.FormKD).Contains(normalizedSearch))
                    return false;
                return true;
            }

            private bool StartsWithSpace(string str)
            {
                if (str.Length == 0)
                    return false;
                return str[0] == ' ';
            }

            private bool EndsWithSpace(string str)
            {
                if (str.Length == 0)
                    return false;
                return str[str.Length - 1] == ' ';
            }



            /// <summary>
            /// True when the gap from the previous chunk is more than half a space, or when the
            /// chunk starts more than one space width before the previous chunk ends. A space width
            /// below 0.1 disables the check.
            /// </summary>
            private bool IsChunkSpaced(TextChunk chunk, TextChunk lastChunk)
            {
                if (chunk.singleSpaceWidth < 0.1f)
                    return false;

                float dist = chunk.DistanceFromEndOf(lastChunk);

                if (dist < -chunk.singleSpaceWidth || dist > chunk.singleSpaceWidth / 2)
                    return true;

                return false;
            }

            /// <summary>
            /// Rebuilds the page text line by line and records a rectangle for each match while
            /// doing so. Chunks are read in the order they were rendered, since no sort is applied
            /// here.
            /// </summary>
            override public String GetResultantText()
            {                

                StringBuilder sb = new StringBuilder();

                TextChunk lastChunk = null;

                string lineStr = null;
                // linea counts lines seen and lineaanterior holds the line of the last recorded
                // match. On a new line the first match is always taken; later ones on the same
                // line need a new start index.
                int linea = 0;
                int lineaanterior = 0;
                int locationFind = -1;
                int locationFindPrev = -1;
                string searchtext_normal = searchText.Replace(A.decode(6195), string.Empty);

                foreach (TextChunk chunk in _locationalResult)
                {
                    // The first chunk opens the first line, so it is searched like any new line.
                    if (lastChunk != null && chunk.sameLine(lastChunk))
                    {                            
                        float dist = chunk.DistanceFromEndOf(lastChunk);

                        // A zero space width falls back to 0.232, so a backward jump still
                        // counts as a word break.
                        float singleSpaceWidth = chunk.singleSpaceWidth == 0 ? 0.232f : chunk.singleSpaceWidth;

                        // A chunk that starts before the previous one ends is treated as a
                        // word break. It adds a space to the page text and a marker to the
                        // search line.
                        if (dist < -singleSpaceWidth)
                        {
                            sb.Append(' ');
                            lineStr += A.decode(6195);
                        }
                        else if (IsChunkSpaced(chunk, lastChunk))
                        {
                            // Adds a separator for a wide gap only when neither side already
                            // has a space, so words are not split twice.
                            if (!StartsWithSpace(chunk.text) && EndsWithSpace(lastChunk.text) == false)
                            {
                                sb.Append(' ');
                                lineStr += A.decode(6195);
                            }
                        }
                           

                        sb.Append(chunk.text);
                        lineStr += chunk.text;
                        // The search is repeated on the whole line so far, so a phrase that
                        // spans several chunks is found once its last chunk arrives.
                        locationFind = IndexFullString(lineStr, searchtext_normal);

                        if (locationFind != -1)
                        {                                
                            if (linea != lineaanterior)
                            {
                                string matchedText = lineStr.Substring(locationFind);
                                // The font size is the chunk's height, taken as ascent end y
                                // minus descent end y, and all widths are measured in Times at
                                // that size.
                                float lineHeight = chunk.ascentLine.GetEndPoint().Get(1) - chunk.descentLine.GetEndPoint().Get(1);
                                var offset = Pwidth(lineHeight, matchedText);
                                matchWidth = Pwidth(lineHeight, searchText);
                                matchHeight = lineHeight;
                                // X moves back from the chunk end by the width of the text
                                // from the match start to the line end. For example, with a
                                // chunk end at x=300 and a width of 40, X=260.
                                Position.Locations.Add(new RectangleJ(chunk.endLocation.Get(0) - offset, chunk.endLocation.Get(1), matchWidth, matchHeight));
                                lineaanterior = linea;
                            }
                            else
                            {
                                // Records a match only when its start index differs from the
                                // last one, so the same occurrence seen again as more chunks
                                // arrive is not added twice.
                                if (locationFind != locationFindPrev)
                                {
                                    float lineHeight = chunk.ascentLine.GetEndPoint().Get(1) - chunk.descentLine.GetEndPoint().Get(1);
                                    string matchedText = lineStr.Substring(locationFind);
                                    var offset = Pwidth(lineHeight, matchedText);
                                    matchWidth = Pwidth(lineHeight, searchText);
                                    matchHeight = lineHeight;
                                    Position.Locations.Add(new RectangleJ(chunk.endLocation.Get(0) - offset, chunk.endLocation.Get(1), matchWidth, matchHeight));
                                    lineaanterior = linea;
                                }
                            }

                            locationFindPrev = locationFind;
                            if (findAll == false)
                                break;
                        }                            
                    }
                    else
                    {
                        sb.Append(lastChunk != null ? "\n" : string.Empty);
                        sb.Append(chunk.text);
                        lineStr = chunk.text;
                        linea++;
                        // A new line resets the previous index, so an equal index on this line
                        // is still treated as a new match.
                        locationFindPrev = -1;
                        locationFind = IndexFullString(lineStr, searchtext_normal);
                        if (locationFind != -1)
                        {
                            // X is measured back from this single chunk's end, so a match after
                            // other words in the chunk is placed too.
                            string matchedText = lineStr.Substring(locationFind);
                            float lineHeight = chunk.ascentLine.GetEndPoint().Get(1) - chunk.descentLine.GetEndPoint().Get(1);
                            var offset = Pwidth(lineHeight, matchedText);
                            matchWidth = Pwidth(lineHeight, searchText);
                            matchHeight = lineHeight;
                            Position.Locations.Add(new RectangleJ(chunk.endLocation.Get(0) - offset, chunk.endLocation.Get(1), matchWidth, matchHeight));
                            lineaanterior = linea;
                            locationFindPrev = locationFind;

                            if (findAll == false)
                                break;
                        }
                    }

                    lastChunk = chunk;
                }

                return sb.ToString();
            }

            public override void EventOccurred(IEventData data, EventType type)
            {
                if (!type.Equals(EventType.RENDER_TEXT))
                    return;



                // Only text render events reach this point, so the cast holds.
                TextRenderInfo renderInfo = (TextRenderInfo)data;
                LineSegment baseline = renderInfo.GetBaseline();


                // Chunks are stored in content stream order together with their ascent and descent
                // lines, which later give the font height.
                TextChunk location =  new TextChunk(renderInfo.GetText(), baseline.GetStartPoint(), baseline.GetEndPoint(), renderInfo.GetSingleSpaceWidth(), renderInfo.GetAscentLine(), renderInfo.GetDescentLine());

                _locationalResult.Add(location);
            }

            /**
             * Represents a chunk of text, it's orientation, and location relative to the orientation vector
             */
            internal class TextChunk : System.IComparable, ICloneable
            {
                /** the text of the chunk */
                private string _text;
                /** the starting location of the chunk */
                private Vector _startLocation;
                /** the ending location of the chunk */
                private Vector _endLocation;
                /** unit vector in the orientation of the chunk */
                private Vector _orientationVector;
                /** the orientation as degrees with cosine similarity of ~.001 (to account for float errors) */
                private int _orientationMagnitude;
                /** perpendicular distance to the orientation unit vector (i.e. the Y position in an unrotated coordinate system)
                 * we round to the nearest integer to handle the fuzziness of comparing floats */
                private int _distPerpendicular;
                /** distance of the start of the chunk parallel to the orientation unit vector (i.e. the X position in an unrotated coordinate system) */
                private float _distParallelStart;
                /** distance of the end of the chunk parallel to the orientation unit vector (i.e. the X position in an unrotated coordinate system) */
                private float _distParallelEnd;
                /** the width of a single space character in the font of the chunk */
                private float _charSpaceWidth;
                public LineSegment ascentLine;
                public LineSegment descentLine;
                /**
                 * Constructs a TextChunk
                 * @param string the string to use for the TextChunk
                 * @param startLocation the start location of the chunk
                 * @param endLocation the end location of the chunk
                 * @param charSpaceWidth the width of a single space character in the font of the chunk
                 */
                public TextChunk(String _string, Vector startLocation, Vector endLocation,
                    float charSpaceWidth, LineSegment ascentLine, LineSegment descentLine)
                {
                    this._text = _string;
                    this._startLocation = startLocation;
                    this._endLocation = endLocation;
                    this._charSpaceWidth = charSpaceWidth;
                    this.ascentLine = ascentLine;
                    this.descentLine = descentLine;
                    // Unit vector along the baseline. Orientation is stored as atan2 in
                    // milliradians, truncated to an int, so 0 means horizontal left to right.
                    _orientationVector = endLocation.Subtract(startLocation).Normalize();
                    _orientationMagnitude = (int)(System.Math.Atan2(_orientationVector.Get(Vector.I2),
                            _orientationVector.Get(Vector.I1)) * 1000);


                    // see http://mathworld.wolfram.com/Point-LineDistance2-Dimensional.html
                    // the two vectors we are crossing are in the same plane, so the result will be purely
                    // in the z-axis (out of plane) direction, so we just take the I3 component of the result
                    Vector origin = new Vector(0, 0, 1);
                    // Signed perpendicular distance of the baseline from the origin, truncated to
                    // an int. Baselines less than a unit apart compare as the same line.
                    _distPerpendicular = (int)(startLocation.Subtract(origin)).Cross(_orientationVector).Get(Vector.I3);


                    // Start and end positions projected on the orientation vector give positions
                    // along the line, which DistanceFromEndOf subtracts.
                    _distParallelStart = _orientationVector.Dot(startLocation);
                    _distParallelEnd = _orientationVector.Dot(endLocation);
                }

                public Object Clone()
                {
                    return new TextChunk(_text, _startLocation, _endLocation, _charSpaceWidth, this.ascentLine, this.descentLine);
                }

                /**
                 * @return the text captured by this chunk
                 */
                public String text
                {
                    get { return _text; }
                    set { _text = value; }
                }

                /**
                 * @return the width of a single space character as rendered by this chunk
                 */
                public float singleSpaceWidth
                {
                    get { return _charSpaceWidth; }
                    set { _charSpaceWidth = value; }
                }

                /**
                 * @return the start location of the text
                 */
                public Vector startLocation
                {
                    get { return _startLocation; }
                    set { _startLocation = value; }
                }

                /**
                 * @return the end location of the text
                 */
                public Vector endLocation
                {
                    get { return _endLocation; }
                    set { _endLocation = value; }
                }

                /**
                     * Checks whether 'chunk' lies on the same line as this chunk: the same baseline height,
                     * or the same orientation and perpendicular distance.
                     * @param chunk the other chunk
                     * @return true if both chunks are on the same line
                     */
                public bool sameLine(TextChunk chunk)
                {
                    // Exact equality of start y is tested first, so horizontal chunks at the same
                    // height match even if their orientation differs.
                    if (_startLocation.Get(Vector.I2) == chunk._startLocation.Get(Vector.I2))
                        return true;

                    if (_orientationMagnitude != chunk._orientationMagnitude)
                        return false;

                    if (_distPerpendicular != chunk._distPerpendicular)
                        return false;

                    return true;
                }



                /**
                     * Computes the distance between the end of 'other' and the beginning of this chunk
                     * in the direction of this chunk's orientation vector.  Note that it's a bad idea
                     * to call this for chunks that aren't on the same line and orientation, but we don't
                     * explicitly check for that condition for performance reasons.
                     * @param other the other chunk
                     * @return the number of spaces between the end of 'other' and the beginning of this chunk
                     */
                public float DistanceFromEndOf(TextChunk other)
                {
                    return _distParallelStart - other._distParallelEnd;
                }


                /**
                 * Compares based on orientation, perpendicular distance, then parallel distance
                 * @see java.lang.Comparable#compareTo(java.lang.Object)
                 */
                public int CompareTo(object obj)
                {
                    if (obj == null)
                        throw new System.ArgumentException("Parameter Object is null");

                    TextChunk textChunk = obj as TextChunk;

                    if (textChunk != null)
                    {

                        if (this == textChunk)
                            return 0; // not really needed, but just in case


                        int rslt;
                        rslt = _orientationMagnitude - textChunk._orientationMagnitude;
                        if (rslt != 0)
                            return rslt;

                        rslt = _distPerpendicular - textChunk._distPerpendicular;
                        if (rslt != 0)
                            return rslt;

                        // Never returns 0 for distinct chunks with equal start positions, so the
                        // order among them is not symmetric.
                        rslt = (_distParallelStart < textChunk._distParallelStart) ? -1 : 1;
                        return rslt;
                    }
                    else
                        throw new System.ArgumentException("Object is not a TextChunk");
                }
            }



            internal static PdfFont CreateTimesFont()
            {
                // Loads the embedded Times font from resources. Each call creates a new PdfFont.
                return PdfFontFactory.CreateFont(Resources.times, A.decode(6635), PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
            }

            internal static float Pheight(PdfFont font, float size, string text)
            {
                // Descent is usually negative, so ascent minus descent gives the full glyph height
                // at this size.
                float ascent = font.GetAscent(text, size);
                float descent = font.GetDescent(text, size);
                return ascent - descent;
            }

            internal static float Pheight(float size, string text)
            {
                PdfFont font = CreateTimesFont();
                float ascent = font.GetAscent(text, size);
                float descent = font.GetDescent(text, size);
                return ascent - descent;
            }

            internal static float Pwidth(PdfFont font, float size, string text)
            {
                return font.GetWidth(text, size);
            }

            internal static float Pwidth(float size, string text)
            {
                // Creates a new font instance for each measurement.
                return CreateTimesFont().GetWidth(text, size);
            }
        }

       
        /// <summary>
        /// page 0 searches every page, and any other value is a 1-based page number. Only pages
        /// with at least one rectangle are returned, so the list can be empty.
        /// </summary>
        public static List<TextPosition> GetTextPosition(string pdf, string text, int page = 0, bool findAll=true)
        {

            List<TextPosition> textpositions = new List<TextPosition>();


            // The reader is opened from the file path, and the using block disposes it even if
            // extraction throws.
            using (PdfReader pdfReader = new PdfReader(new RandomAccessSourceFactory().CreateBestSource(pdf), new ReaderProperties()))
            {
                PdfDocument pdfDoc = new PdfDocument(pdfReader);

                if (page != 0)
                {

                    LocationTextExtractionStrategyEx strategy = new LocationTextExtractionStrategyEx(page, text, findAll);

                    // GetTextFromPage calls GetResultantText, which fills the strategy's
                    // rectangles. The returned text itself is not used further.
                    PdfTextExtractor.GetTextFromPage(pdfDoc.GetPage(page), strategy);

                    if (strategy.GetTextPosition.Locations.Count > 0)
                    {
                        textpositions.Add(strategy.GetTextPosition);
                    }


                }
                else
                {
                    // PDF pages are numbered from 1 to the page count inclusive.
                    for (int i = 1; i <= pdfDoc.GetNumberOfPages(); i++)
                    {


                        LocationTextExtractionStrategyEx strategy = new LocationTextExtractionStrategyEx(i, text, findAll);


                        PdfTextExtractor.GetTextFromPage(pdfDoc.GetPage(i), strategy);

                        if (strategy.GetTextPosition.Locations.Count > 0)
                        {
                            textpositions.Add(strategy.GetTextPosition);
                        }
                    }
                }

                // Closes the document before the reader is disposed.
                pdfDoc.Close();
            }

            return textpositions;
        }
    }
}
