/*
 * Searches the text of a PDF for a string and reports each hit as a rectangle, grouped by page,
 * using the iText content parser. FindText opens the file and runs PdfTextExtractor on each
 * requested page with a fresh MatchingTextStrategy. The parser passes each rendered text piece to
 * EventOccurred, which stores it as a TextChunk, and then calls GetResultantText. That method
 * rebuilds the lines and records matches as a side effect. Matching drops the pooled string 6081
 * from the page text and compares under Unicode compatibility normalization, while widths and
 * offsets are measured with a Times font loaded from the resources.
 */
using System;
using System.Collections.Generic;
using iText.IO.Source;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using TalriTro.Properties;


namespace Codec
{
    class PdfTextLocator
    {
        public PdfTextLocator()
        {
        }

        /// <summary>
        /// Returns one PageMatches for each searched page that had at least one hit, in page order,
        /// and leaves out pages without hits, so an empty list means no match. A page of 0 scans
        /// the whole document, and any other value searches just that page. With findAll false each
        /// page stops after its first hit, but every requested page is still searched.
        /// </summary>
        public static List<PageMatches> FindText(
        string filePath, string searchText,
        int page = 0, // 0 searches all pages
        bool findAll = true)
        {
            List<PageMatches> results = new List<PageMatches>();

            // CreateBestSource reads the file at filePath, and the using block disposes the reader
            // even if parsing throws.
            using (PdfReader reader = new PdfReader(new RandomAccessSourceFactory().CreateBestSource(filePath), new ReaderProperties()))
            {
                PdfDocument document = new PdfDocument(reader);

                if (page != 0)
                {
                    MatchingTextStrategy strategy =
                        new MatchingTextStrategy(page, searchText, findAll);
                    // The returned text is discarded. Matches fill in because GetTextFromPage
                    // parses the page into the strategy and then calls its GetResultantText, where
                    // the search runs.
                    PdfTextExtractor.GetTextFromPage(document.GetPage(page),
                        strategy);
                    if (strategy.Matches.Locations.Count > 0)
                    {
                        results.Add(strategy.Matches);
                    }
                }
                else
                {
                    // iText page numbers are 1-based, so the loop runs from 1 up to and including
                    // the page count.
                    for (int pageNumber = 1; pageNumber <= document.GetNumberOfPages(); pageNumber++)
                    {
                        MatchingTextStrategy strategy =
                            new MatchingTextStrategy(pageNumber, searchText, findAll);
                        PdfTextExtractor.GetTextFromPage(document.GetPage(pageNumber), strategy);

                        if (strategy.Matches.Locations.Count > 0)
                        {
                            results.Add(strategy.Matches);
                        }
                    }
                }

                document.Close();
            }

            return results;
        }

        /// <summary>
        /// Holds one match box. X and Y come from the baseline end of the chunk that completed the
        /// match, with X shifted left by a measured offset. Width comes from the Times measure of
        /// the search text, and Height from the chunk's ascent-to-descent span.
        /// </summary>
        public class TextRectangle
        {
            private float x;
            private float y;
            private float width;
            private float height;

            public TextRectangle(
            float x, float y, float width, float height)
            {
                X = x;
                Y = y;
                Width = width;
                Height = height;
            }

            public float X
            {
                get { return x; }
                set { x = value; }
            }

            public float Y
            {
                get { return y; }
                set { y = value; }
            }

            public float Width
            {
                get { return width; }
                set { width = value; }
            }

            public float Height
            {
                get { return height; }
                set { height = value; }
            }
        }

        /// <summary>
        /// Holds the matches for one page; FindText returns only instances whose Locations list is
        /// non-empty.
        /// </summary>
        public class PageMatches
        {
            private int page;
            private List<TextRectangle> locations;

            public PageMatches(int page)
            {
                Page = page;
                Locations = new List<TextRectangle>();
            }

            public int Page
            {
                get { return page; }
                set { page = value; }
            }

            public List<TextRectangle> Locations
            {
                get { return locations; }
                set { locations = value; }
            }
        }

        /// <summary>
        /// Collects text pieces in the order the parser reports them, then joins them into lines
        /// and searches each line as it grows. Chunks and matches accumulate and are never cleared,
        /// so FindText creates a new instance for each page.
        /// </summary>
        internal class MatchingTextStrategy : LocationTextExtractionStrategy
        {
            private int pageNumber;
            private string searchText;
            private PageMatches matches;
            /// <summary>
            /// Height and width hold the size of the most recent match and are overwritten at each
            /// hit.
            /// </summary>
            private float height;
            private float width;
            private bool findAll = true;
            /// <summary>
            /// EventOccurred fills this list in parser order, and GetResultantText walks it without
            /// sorting, so line breaks follow content-stream order.
            /// </summary>
            private readonly IList<TextChunk> chunks = new List<TextChunk>();

            public MatchingTextStrategy(int pageNumber, string searchText, bool findAll = true)
            {
                this.pageNumber = pageNumber;
                this.searchText = searchText;
                matches = new PageMatches(pageNumber);
                this.findAll = findAll;
                // iText 7 skips spacing if text is presented with TJ operator
                // But, setting UseActualText will fix this
                SetUseActualText(true);
            }

            public PageMatches Matches
            {
                get { return matches; }
            }

            public IList<TextChunk> Chunks => chunks;

            /// <summary>
            /// Returns the largest index at which the rest of the line, with the pooled string 6081
            /// removed, still contains the key, or -1 if the whole line does not. Scanning down
            /// from the end finds the last occurrence first. For example, if neither string holds
            /// the pooled string, line "abab" with key "ab" is tried at index 2, whose tail "ab"
            /// matches, so 2 is returned. The index refers to the original text.
            /// </summary>
            private int FindMatchStart(string text, string searchText)
            {
                string compactText = text.Replace(StringPool.ReadString(6081), string.Empty);
                if (!ContainsIgnoringSpaces(compactText, searchText))
                {
                    return -1;
                }

                for (int index = text.Length - searchText.Length; index >= 0; index--)
                {
                    string tail = text.Substring(index).Replace(StringPool.ReadString(6081), string.Empty);
                    if (ContainsIgnoringSpaces(tail, searchText))
                    {
                        return index;
                    }
                }

                return -1;
            }

            /// <summary>
            /// Removes the pooled string only from text, then compares both strings after NFKD
            /// normalization with an ordinal Contains. Case therefore matters, but compatibility
            /// forms still meet: a page holding the ligature "ﬁ" matches a search for "fi".
            /// </summary>
            private bool ContainsIgnoringSpaces(string text, string searchText)
            {
                string compactText = text.Replace(StringPool.ReadString(6081), string.Empty);
                string normalizedSearch = searchText.Normalize(System.Text.NormalizationForm.FormKD);

                if (!compactText.Normalize(System.Text.NormalizationForm.FormKD)
                    .Contains(normalizedSearch))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// This method and EndsWithSpace test only the literal space character and return false
            /// for empty text.
            /// </summary>
            private bool StartsWithSpace(string text)
            {
                return text.Length > 0 && text[0] == ' ';
            }

            private bool EndsWithSpace(string text)
            {
                return text.Length > 0 && text[text.Length - 1] == ' ';
            }

            /// <summary>
            /// Decides whether the distance between two chunks on one line marks a word break. A
            /// space width under 0.1 gives no usable measure, so no break is reported. Otherwise
            /// the gap counts when it overlaps backwards by more than one space width or opens
            /// forward by more than half of one. With SpaceWidth 4, a gap of 3 or of -5 counts, and
            /// a gap of 1 does not.
            /// </summary>
            private bool IsChunkSpaced(TextChunk chunk, TextChunk previous)
            {
                if (chunk.SpaceWidth < 0.1f)
                {
                    return false;
                }

                float gap =
                    chunk.GetGapTo(previous);

                if (gap < -chunk.SpaceWidth ||
                    gap > chunk.SpaceWidth / 2f)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// A chunk starts a new line when it is the first chunk or fails IsOnSameLine against
            /// the previous one. lineCount numbers the lines from 1, matchedLine holds the number
            /// of the last line that produced a box, and lastMatchIndex holds the start of the last
            /// box on the current line. FindMatchStart returns the last occurrence, so later chunks
            /// that leave it unchanged return the same index and add no duplicate box.
            /// </summary>
            public override string GetResultantText()
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                TextChunk previous = null;
                string lineText = null;
                int lineCount = 0;
                int matchedLine = 0;
                int matchIndex = -1;
                int lastMatchIndex = -1;
                // The pooled string is removed from the key so it lines up with the compacted line
                // text; the width measures below still use the unmodified searchText.
                string searchKey = searchText.Replace(
                    StringPool.ReadString(6081),
                                                             string.Empty);

                foreach (TextChunk chunk in chunks)
                {
                    // The first chunk opens the first line, so it is searched like any new line.
                    if (previous != null && chunk.IsOnSameLine(previous))
                    {
                        float gap =
                            chunk.GetGapTo(previous);
                        // A zero space width falls back to 0.232, but only for the backward-jump
                        // test below; IsChunkSpaced still uses the chunk's own value.
                        float spaceWidth = chunk.SpaceWidth ==
                                                      0
                            ? 0.232f
                            : chunk.SpaceWidth;

                        // A chunk that starts more than one space width before the previous
                        // chunk's end gets a separator every time, even when either side already
                        // holds a space.
                        if (gap < -spaceWidth)
                        {
                            builder.Append(' ');
                            lineText += StringPool.ReadString(6081);
                        }
                        else if (IsChunkSpaced(chunk, previous))
                        {
                            // No space is inserted when one is already present at the boundary, so
                            // the joined text never gets two in a row.
                            if (!StartsWithSpace(chunk.Text) &&
                                !EndsWithSpace(previous.Text))
                            {
                                builder.Append(' ');
                                lineText += StringPool.ReadString(6081);
                            }
                        }

                        builder.Append(chunk.Text);
                        lineText += chunk.Text;

                        // The whole accumulated line is searched again after each chunk, so a
                        // match split across several chunks is found once its last piece arrives.
                        matchIndex = FindMatchStart(lineText, searchKey);
                        if (matchIndex != -1)
                        {
                            if (lineCount != matchedLine)
                            {
                                // First match on this line
                                string matchedText = lineText.Substring(matchIndex);
                                // This chunk's ascent-to-descent span serves as the box height and
                                // also as the font size for the Times measurements. X steps back
                                // from the chunk's end by the width of the line text from the
                                // match start onward. For example, a chunk ending at x 300 with a
                                // measured tail width of 40 gives X 260. Y is this chunk's
                                // baseline end.
                                float lineHeight =
                                    chunk.ascentLine.GetEndPoint().Get(1) -
                                    chunk.descentLine.GetEndPoint().Get(1);
                                float offset =
                                    GetTextWidth(lineHeight, matchedText);
                                width =
                                    GetTextWidth(lineHeight, searchText);
                                height = lineHeight;

                                matches.Locations.Add(new TextRectangle(
                                    chunk.EndPoint.Get(0) - offset,
                                    chunk.EndPoint.Get(1),
                                    width, height));

                                matchedLine = lineCount;
                            }
                            else if (matchIndex != lastMatchIndex)
                            {
                                // This branch runs when the line already has a box but the last
                                // occurrence has moved, meaning this chunk completed a later copy
                                // of the key. That copy gets its own box, measured the same way.
                                float lineHeight =
                                    chunk.ascentLine.GetEndPoint().Get(1) -
                                    chunk.descentLine.GetEndPoint().Get(1);
                                string matchedText = lineText.Substring(matchIndex);
                                float offset = GetTextWidth(
                                    lineHeight, matchedText);
                                width =
                                    GetTextWidth(lineHeight, searchText);
                                height = lineHeight;

                                matches.Locations.Add(new TextRectangle(
                                    chunk.EndPoint.Get(0) - offset,
                                    chunk.EndPoint.Get(1),
                                    width, height));

                                matchedLine = lineCount;
                            }

                            lastMatchIndex = matchIndex;

                            // With findAll false the loop ends at the first hit, so the rest of
                            // the page text is never appended and the returned text stops there as
                            // well.
                            if (!findAll)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A newline goes only between lines, never before the first one.
                        builder.Append(previous != null ? "\n" : string.Empty);
                        builder.Append(chunk.Text);
                        lineText = chunk.Text;
                        lineCount++;

                        // Reset
                        lastMatchIndex = -1;
                        // A new line is searched at once, because a single chunk can hold the
                        // whole key.
                        matchIndex = FindMatchStart(lineText, searchKey);
                        if (matchIndex != -1)
                        {
                            // X walks back from this chunk's end, so a match after other words on the
                            // line is placed too. The line is marked as matched, so the first-match
                            // branch above will not fire for this line again.
                            string matchedText = lineText.Substring(matchIndex);
                            float lineHeight =
                                chunk.ascentLine.GetEndPoint().Get(1) -
                                chunk.descentLine.GetEndPoint().Get(1);
                            float offset =
                                GetTextWidth(lineHeight, matchedText);
                            width =
                                GetTextWidth(lineHeight, searchText);
                            height = lineHeight;

                            matches.Locations.Add(new TextRectangle(
                                chunk.EndPoint.Get(0) - offset,
                                chunk.EndPoint.Get(1),
                                width, height));

                            matchedLine = lineCount;
                            lastMatchIndex = matchIndex;

                            if (!findAll)
                            {
                                break;
                            }
                        }
                    }

                    // previous is updated after both branches, so the next chunk is tested for
                    // line membership and gaps against this one.
                    previous = chunk;
                }

                return builder.ToString();
            }

            /// <summary>
            /// Overriding the base handler means only this class's chunk list is filled. Events
            /// other than RENDER_TEXT are ignored.
            /// </summary>
            public override void EventOccurred(IEventData data, EventType type)
            {
                if (!type.Equals(EventType.RENDER_TEXT))
                {
                    return;
                }

                TextRenderInfo renderInfo = (TextRenderInfo)data;
                LineSegment baseline = renderInfo.GetBaseline();
                // Each chunk keeps its baseline ends, single space width, and ascent and descent
                // lines, which GetResultantText later uses for gap tests and match boxes.
                TextChunk chunk = new TextChunk(
                    renderInfo.GetText(), baseline.GetStartPoint(), baseline.GetEndPoint(),
                    renderInfo.GetSingleSpaceWidth(),
                    renderInfo.GetAscentLine(), renderInfo.GetDescentLine());

                chunks.Add(chunk);
            }

            /// <summary>
            /// Builds a new font from the Resources.times data on every call, with an encoding read
            /// from the pool and forced embedding. The overloads without a font argument therefore
            /// load it again each time they run.
            /// </summary>
            internal static PdfFont LoadTimesFont()
            {
                return
                    PdfFontFactory.CreateFont(Resources.times, StringPool.ReadString(6521),
                        PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
            }

            /// <summary>
            /// Height is ascent minus descent of the given text at fontSize; the overload below
            /// does the same with a freshly loaded Times font.
            /// </summary>
            internal static float GetLineHeight(PdfFont font, float fontSize,
                string text)
            {
                float ascent = font.GetAscent(text, fontSize);
                float descent = font.GetDescent(text, fontSize);

                return ascent - descent;
            }

            internal static float GetLineHeight(float fontSize,
            string text)
            {
                PdfFont font = LoadTimesFont();
                float ascent = font.GetAscent(text, fontSize);
                float descent = font.GetDescent(text, fontSize);

                return ascent - descent;
            }

            internal static float GetTextWidth(PdfFont font, float fontSize,
                string text)
            {
                return font.GetWidth(text, fontSize);
            }

            /// <summary>
            /// Gives the width of text in the Times font at fontSize; GetResultantText passes the
            /// line height as the size.
            /// </summary>
            internal static float GetTextWidth(float fontSize,
            string text)
            {
                return LoadTimesFont().GetWidth(text, fontSize);
            }

            /// <summary>
            /// Holds a text piece with its baseline and the derived geometry used for line
            /// membership, gaps and sort order.
            /// </summary>
            internal class TextChunk : System.IComparable, System.ICloneable
            {
                private string text;
                private iText.Kernel.Geom.Vector startLocation;
                private iText.Kernel.Geom.Vector endLocation;
                private iText.Kernel.Geom.Vector orientationVector;
                private int orientationMagnitude;
                private int distPerpendicular;
                private float distParallelStart;
                private float distParallelEnd;
                private float charSpaceWidth;

                public LineSegment ascentLine;
                public LineSegment descentLine;

                public TextChunk(
                string text, iText.Kernel.Geom.Vector startLocation, iText.Kernel.Geom.Vector endLocation,
                float charSpaceWidth, LineSegment ascentLine, LineSegment descentLine)
                {
                    this.text = text;
                    this.startLocation = startLocation;
                    this.endLocation = endLocation;
                    this.charSpaceWidth = charSpaceWidth;
                    this.ascentLine = ascentLine;
                    this.descentLine = descentLine;

                    // For a left-to-right horizontal baseline the direction is (1,0,0), so
                    // orientationMagnitude is 0. A baseline running straight up gives 1570, which
                    // is atan2 of pi/2 times 1000, truncated.
                    orientationVector = this.endLocation.Subtract(this.startLocation).Normalize();
                    orientationMagnitude = (int)(System.Math.Atan2(orientationVector.Get(1), orientationVector.Get(0)) * 1000);
                    iText.Kernel.Geom.Vector origin =
                        new iText.Kernel.Geom.Vector(0, 0, 1);
                    // The z component of the cross product is the signed distance of the baseline
                    // from the origin. For a horizontal chunk starting at (x, 700.6, 0), start
                    // minus (0,0,1) is (x, 700.6, -1), whose cross with (1,0,0) has z component
                    // -700.6, stored as -700. Chunks that truncate to the same value pass that
                    // check in IsOnSameLine.
                    distPerpendicular =
                        (int)this.startLocation.Subtract(origin).Cross(orientationVector).
                            Get(iText.Kernel.Geom.Vector.I3);
                    // These are positions along the baseline direction; for horizontal text they
                    // are simply the x coordinates.
                    distParallelStart = orientationVector.Dot(this.startLocation);
                    distParallelEnd = orientationVector.Dot(this.endLocation);
                }

                /// <summary>
                /// Passes the same vector and line segment objects to the constructor, which
                /// recomputes the derived fields.
                /// </summary>
                public object Clone()
                {
                    return new TextChunk(text, startLocation,
                        endLocation,
                        charSpaceWidth, ascentLine, descentLine);
                }

                public string Text
                {
                    get { return text; }
                    set { text = value; }
                }

                public float SpaceWidth
                {
                    get { return charSpaceWidth; }
                    set { charSpaceWidth = value; }
                }

                public iText.Kernel.Geom.Vector StartPoint
                {
                    get { return startLocation; }
                    set { startLocation = value; }
                }

                public iText.Kernel.Geom.Vector EndPoint
                {
                    get { return endLocation; }
                    set { endLocation = value; }
                }

                /// <summary>
                /// An equal start y is enough on its own, whatever the direction. Otherwise both
                /// the truncated orientation and the truncated perpendicular distance must match.
                /// </summary>
                public bool IsOnSameLine(TextChunk other)
                {
                    if (startLocation.Get(1) == other.startLocation.Get(1))
                    {
                        return true;
                    }

                    if (orientationMagnitude != other.orientationMagnitude)
                    {
                        return false;
                    }

                    if (distPerpendicular != other.distPerpendicular)
                    {
                        return false;
                    }

                    return true;
                }

                /// <summary>
                /// Measures along the baseline from the previous chunk's end to this chunk's start.
                /// A previous end at 100 and a start at 103 give 3, and overlapping text gives a
                /// negative gap.
                /// </summary>
                public float GetGapTo(TextChunk previous)
                {
                    return distParallelStart - previous.distParallelEnd;
                }

                /// <summary>
                /// Orders chunks by orientation, then by perpendicular distance, then by start
                /// along the baseline. A null or a non-TextChunk argument throws. Only the same
                /// instance compares as 0, so two distinct chunks with equal keys both return 1,
                /// whichever one is asked.
                /// </summary>
                public int CompareTo(object obj)
                {
                    if (obj == null)
                    {
                        throw new System.ArgumentException(StringPool.ReadString(19917));
                    }

                    TextChunk other = obj as TextChunk;
                    if (other != null)
                    {
                        if (ReferenceEquals(this, other))
                        {
                            return 0;
                        }

                        int result = orientationMagnitude - other.orientationMagnitude;
                        if (result != 0)
                        {
                            return result;
                        }

                        result = distPerpendicular - other.distPerpendicular;
                        if (result != 0)
                        {
                            return result;
                        }

                        result = distParallelStart <
                                                other.distParallelStart
                            ? -1
                            : 1;

                        return result;
                    }

                    throw new System.ArgumentException(StringPool.ReadString(19917));
                }
            }
        }
    }
}
