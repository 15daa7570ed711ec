// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf.Canvas.Parser), which is not available here: our own code, written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using iText.IO.Source;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Xobject;

namespace iText.Kernel.Pdf.Canvas.Parser
{
    /// <summary>
    /// Only these two events are ever raised here; iText's processor also raises BEGIN_TEXT,
    /// END_TEXT, RENDER_PATH and CLIP_PATH_CHANGED, which listeners of this processor never
    /// receive.
    /// </summary>
    public enum EventType
    {
        RENDER_TEXT,
        RENDER_IMAGE,
    }

    public sealed class PdfTextExtractor
    {
        /// <summary>Runs the page content (with its form XObjects and images) through the strategy and returns its text.</summary>
        public static string GetTextFromPage(PdfPage page, ITextExtractionStrategy strategy)
        {
            new PdfCanvasProcessor(strategy).ProcessContent(page.GetContentBytes(), page.GetResources());
            return strategy.GetResultantText();
        }
    }

    /// <summary>Interprets a content stream: graphics and text state, text showing, form XObjects and images, as events.</summary>
    public class PdfCanvasProcessor
    {
        private class GraphicsState
        {
            internal Matrix Ctm = new Matrix();
            internal TextFont Font;
            internal float FontSize, CharSpacing, WordSpacing, Scale = 1, Leading, Rise;

            internal GraphicsState Copy()
            {
                return (GraphicsState)MemberwiseClone();
            }
        }

        private readonly IEventListener listener;
        private readonly Stack<GraphicsState> states = new Stack<GraphicsState>();
        private readonly Dictionary<PdfDictionary, TextFont> fonts = new Dictionary<PdfDictionary, TextFont>(ReferenceEqualityComparer.Instance);
        private Matrix textMatrix = new Matrix(), lineMatrix = new Matrix();
        private int formDepth, stateFloor = 1;

        public PdfCanvasProcessor(IEventListener eventListener)
        {
            listener = eventListener;
            states.Push(new GraphicsState());
        }

        public void ProcessContent(byte[] contentBytes, PdfResources resources)
        {
            PdfTokenizer tokens = new PdfTokenizer(new RandomAccessFileOrArray(new RandomAccessSourceFactory().CreateSource(contentBytes)));
            List<PdfObject> operands = new List<PdfObject>();
            while (tokens.NextToken())
            {
                string op = tokens.GetStringValue();
                if (tokens.GetTokenType() != PdfTokenizer.TokenType.Other || op == "true" || op == "false" || op == "null")
                {
                    operands.Add(ReadObject(tokens));
                    continue;
                }
                if (op == "BI")
                {
                    InlineImage(tokens, contentBytes);
                }
                else
                {
                    Invoke(op, operands, resources);
                }
                operands.Clear();
            }
        }

        private static PdfObject ReadObject(PdfTokenizer tokens)
        {
            switch (tokens.GetTokenType())
            {
                case PdfTokenizer.TokenType.Number:
                    double.TryParse(tokens.GetStringValue(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number);
                    return new PdfNumber(number);
                case PdfTokenizer.TokenType.String:
                    return new PdfString(tokens.GetByteContent(), tokens.IsHexString());
                case PdfTokenizer.TokenType.Name:
                    return new PdfName(tokens.GetStringValue());
                case PdfTokenizer.TokenType.StartArray:
                    PdfArray array = new PdfArray();
                    while (tokens.NextToken() && tokens.GetTokenType() != PdfTokenizer.TokenType.EndArray)
                    {
                        array.Add(ReadObject(tokens));
                    }
                    return array;
                case PdfTokenizer.TokenType.StartDic:
                    return ReadDictionary(tokens, null);
            }
            string text = tokens.GetStringValue();
            return text == "true" ? PdfBoolean.TRUE : text == "false" ? PdfBoolean.FALSE : PdfNull.PDF_NULL;
        }

        /// <summary>Reads "/key value" pairs up to >> (or up to the keyword endKeyword, for inline images).</summary>
        private static PdfDictionary ReadDictionary(PdfTokenizer tokens, string endKeyword)
        {
            PdfDictionary dictionary = endKeyword == null ? new PdfDictionary() : new PdfStream();
            while (tokens.NextToken() && tokens.GetTokenType() != PdfTokenizer.TokenType.EndDic
                && !(tokens.GetTokenType() == PdfTokenizer.TokenType.Other && tokens.TokenValueEqualsTo(endKeyword)))
            {
                PdfName key = new PdfName(tokens.GetStringValue());
                if (!tokens.NextToken())
                {
                    break;
                }
                dictionary.Put(key, ReadObject(tokens));
            }
            return dictionary;
        }

        /// <summary>BI dictionary ID data EI: the data runs to an "EI" between white-space.</summary>
        private void InlineImage(PdfTokenizer tokens, byte[] content)
        {
            PdfStream image = (PdfStream)ReadDictionary(tokens, "ID");
            int start = (int)tokens.GetPosition() + 1, end = start;
            while (end + 1 < content.Length && !(content[end] == 'E' && content[end + 1] == 'I' && PdfTokenizer.IsWhitespace(content[end - 1], true)
                && (end + 2 == content.Length || PdfTokenizer.IsWhitespace(content[end + 2], true))))
            {
                end++;
            }
            image.SetEncodedData(content.AsSpan(Math.Min(start, end), Math.Max(0, end - 1 - start)).ToArray());
            tokens.Seek(Math.Min(end + 2, content.Length));
            listener.EventOccurred(new ImageRenderInfo(new PdfImageXObject(image), states.Peek().Ctm), EventType.RENDER_IMAGE);
        }

        private void Invoke(string op, List<PdfObject> operands, PdfResources resources)
        {
            GraphicsState state = states.Peek();
            float F(int i) => i < operands.Count && operands[i] is PdfNumber n ? n.FloatValue() : 0;
            // Operators not listed below, including gs, paths, clipping and colour, fall through
            // and do nothing; unlike iText, a font set through an ExtGState dictionary with gs
            // therefore never reaches the text state.
            switch (op)
            {
                case "q":
                    states.Push(state.Copy());
                    break;
                case "Q":
                    if (states.Count > stateFloor)
                    {
                        states.Pop();
                    }
                    break;
                case "cm":
                    state.Ctm = new Matrix(F(0), F(1), F(2), F(3), F(4), F(5)).Multiply(state.Ctm);
                    break;
                case "BT":
                    textMatrix = lineMatrix = new Matrix();
                    break;
                case "Tf":
                    state.Font = GetFont(resources, operands.Count > 0 ? operands[0] as PdfName : null);
                    state.FontSize = F(1);
                    break;
                case "Tc":
                    state.CharSpacing = F(0);
                    break;
                case "Tw":
                    state.WordSpacing = F(0);
                    break;
                case "Tz":
                    state.Scale = F(0) / 100;
                    break;
                case "TL":
                    state.Leading = F(0);
                    break;
                case "Ts":
                    state.Rise = F(0);
                    break;
                case "TD":
                    state.Leading = -F(1);
                    MoveLine(F(0), F(1));
                    break;
                case "Td":
                    MoveLine(F(0), F(1));
                    break;
                case "Tm":
                    textMatrix = lineMatrix = new Matrix(F(0), F(1), F(2), F(3), F(4), F(5));
                    break;
                case "T*":
                    MoveLine(0, -state.Leading);
                    break;
                case "Tj":
                    Show(state, operands.Count > 0 ? operands[0] as PdfString : null);
                    break;
                case "'":
                    MoveLine(0, -state.Leading);
                    Show(state, operands.Count > 0 ? operands[0] as PdfString : null);
                    break;
                case "\"":
                    state.WordSpacing = F(0);
                    state.CharSpacing = F(1);
                    MoveLine(0, -state.Leading);
                    Show(state, operands.Count > 2 ? operands[2] as PdfString : null);
                    break;
                case "TJ":
                    foreach (PdfObject item in operands.Count > 0 && operands[0] is PdfArray array ? array : new PdfArray())
                    {
                        if (item is PdfNumber adjust)
                        {
                            textMatrix = new Matrix(-adjust.FloatValue() / 1000 * state.FontSize * state.Scale, 0).Multiply(textMatrix);
                        }
                        Show(state, item as PdfString);
                    }
                    break;
                case "Do":
                    DrawXObject(state, resources, operands.Count > 0 ? operands[0] as PdfName : null);
                    break;
            }
        }

        private void MoveLine(float tx, float ty)
        {
            textMatrix = lineMatrix = new Matrix(tx, ty).Multiply(lineMatrix);
        }

        private TextFont GetFont(PdfResources resources, PdfName name)
        {
            PdfDictionary font = name == null ? null : resources.GetResource(PdfName.Font)?.GetAsDictionary(name);
            if (font == null)
            {
                return new TextFont(new PdfDictionary());
            }
            if (!fonts.TryGetValue(font, out TextFont decoded))
            {
                fonts[font] = decoded = new TextFont(font);
            }
            return decoded;
        }

        /// <summary>Sends one RENDER_TEXT event for the string and moves the text matrix past it.</summary>
        private void Show(GraphicsState state, PdfString text)
        {
            if (text == null)
            {
                return;
            }
            TextFont font = state.Font ?? GetFont(null, null);
            StringBuilder unicode = new StringBuilder();
            float advance = 0;
            foreach (TextGlyph glyph in font.Decode(text.GetValueBytes()))
            {
                unicode.Append(glyph.Text);
                advance += (glyph.Width / 1000 * state.FontSize + state.CharSpacing + (glyph.IsSpace ? state.WordSpacing : 0)) * state.Scale;
            }
            Matrix toUser = textMatrix.Multiply(state.Ctm);
            Vector space = new Vector(font.SpaceWidth() / 1000 * state.FontSize * state.Scale, 0, 0).Cross(toUser);
            LineSegment baseline = new LineSegment(new Vector(0, state.Rise, 1).Cross(toUser), new Vector(advance, state.Rise, 1).Cross(toUser));
            listener.EventOccurred(new TextRenderInfo(unicode.ToString(), baseline,
                (float)Math.Sqrt(space.Get(0) * space.Get(0) + space.Get(1) * space.Get(1))), EventType.RENDER_TEXT);
            textMatrix = new Matrix(advance, 0).Multiply(textMatrix);
        }

        /// <summary>Do: a form is run with its /Matrix and resources; an image gives a RENDER_IMAGE event.</summary>
        private void DrawXObject(GraphicsState state, PdfResources resources, PdfName name)
        {
            PdfStream xObject = name == null ? null : resources.GetResource(PdfName.XObject)?.GetAsStream(name);
            if (PdfName.Image.Equals(xObject?.GetAsName(PdfName.Subtype)))
            {
                listener.EventOccurred(new ImageRenderInfo(new PdfImageXObject(xObject), state.Ctm), EventType.RENDER_IMAGE);
            }
            else if (PdfName.Form.Equals(xObject?.GetAsName(PdfName.Subtype)) && formDepth < 16)
            {
                PdfArray m = xObject.GetAsArray(PdfName.Matrix);
                GraphicsState inner = state.Copy();
                if (m != null && m.Size() == 6)
                {
                    inner.Ctm = new Matrix(m.GetAsNumber(0).FloatValue(), m.GetAsNumber(1).FloatValue(), m.GetAsNumber(2).FloatValue(),
                        m.GetAsNumber(3).FloatValue(), m.GetAsNumber(4).FloatValue(), m.GetAsNumber(5).FloatValue()).Multiply(state.Ctm);
                }
                PdfDictionary formResources = xObject.GetAsDictionary(PdfName.Resources);
                int depth = states.Count, floor = stateFloor;
                states.Push(inner);
                stateFloor = states.Count;
                formDepth++;
                try
                {
                    ProcessContent(xObject.GetBytes(), formResources == null ? resources : new PdfResources(formResources));
                }
                finally
                {
                    formDepth--;
                    stateFloor = floor;
                    while (states.Count > depth)
                    {
                        states.Pop();
                    }
                }
            }
        }
    }
}
