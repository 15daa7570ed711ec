// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf), which is not available here: our own code, written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace iText.Kernel.Pdf
{
    /// <summary>Writes PDF objects as PDF syntax to a stream, counting the bytes written.</summary>
    internal sealed class PdfOutput
    {
        private const string Delimiters = "()<>[]{}/%#";

        private readonly Stream stream;
        private readonly bool dictionaryOnly;

        internal long position;
        /// <summary>New object numbers of a full write (null keeps the numbers).</summary>
        internal Dictionary<PdfIndirectReference, int> renumber;
        /// <summary>Objects whose [start, end) byte positions are recorded when written.</summary>
        internal Dictionary<PdfObject, long[]> tracked = new Dictionary<PdfObject, long[]>(ReferenceEqualityComparer.Instance);

        internal PdfOutput(Stream stream, bool dictionaryOnly)
        {
            this.stream = stream;
            this.dictionaryOnly = dictionaryOnly;
        }

        /// <summary>The object's syntax; for a stream only its dictionary (used to detect changes, and by ToString).</summary>
        internal static byte[] Serialize(PdfObject obj, bool top)
        {
            MemoryStream buffer = new MemoryStream();
            new PdfOutput(buffer, true).Write(obj, top);
            return buffer.ToArray();
        }

        internal PdfOutput WriteBytes(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            position += bytes.Length;
            return this;
        }

        internal PdfOutput WriteString(string text) => WriteBytes(Encoding.Latin1.GetBytes(text));

        internal int NumberOf(PdfIndirectReference reference)
        {
            return renumber != null && renumber.TryGetValue(reference, out int nr) ? nr : reference.GetObjNumber();
        }

        /// <summary>Writes obj; when top is false an indirect object is written as its reference.</summary>
        internal void Write(PdfObject obj, bool top)
        {
            long start = position;
            if (obj == null)
            {
                WriteString("null");
            }
            else if (obj is PdfIndirectReference || (!top && obj.indirectReference != null))
            {
                PdfIndirectReference reference = obj as PdfIndirectReference ?? obj.indirectReference;
                if (renumber == null)
                {
                    WriteString(reference.GetObjNumber() + " " + reference.GetGenNumber() + " R");
                }
                else
                {
                    // A full write drops objects the file does not hold: their references become null.
                    WriteString(renumber.TryGetValue(reference, out int nr) ? nr + " 0 R" : "null");
                }
            }
            else if (obj is PdfName name)
            {
                WriteName(name);
            }
            else if (obj is PdfNumber number)
            {
                WriteString(FormatNumber(number.GetValue(), number.IsInteger()));
            }
            else if (obj is PdfString text)
            {
                WriteText(text);
            }
            else if (obj is PdfBoolean boolean)
            {
                WriteString(boolean.GetValue() ? "true" : "false");
            }
            else if (obj is PdfLiteral literal)
            {
                WriteBytes(literal.GetInternalContent());
            }
            else if (obj is PdfArray array)
            {
                WriteString("[");
                for (int i = 0; i < array.Size(); i++)
                {
                    if (i > 0)
                    {
                        WriteString(" ");
                    }
                    Write(array.Get(i, false), false);
                }
                WriteString("]");
            }
            else if (obj is PdfStream pdfStream)
            {
                WriteStream(pdfStream);
            }
            else if (obj is PdfDictionary dictionary)
            {
                WriteDictionary(dictionary, null);
            }
            else
            {
                WriteString("null");
            }
            if (obj != null && tracked.ContainsKey(obj))
            {
                tracked[obj] = new long[] { start, position };
            }
        }

        private void WriteStream(PdfStream pdfStream)
        {
            if (dictionaryOnly)
            {
                WriteDictionary(pdfStream, null);
                return;
            }
            // The stored bytes are written exactly as held, and no filter is added. In iText, the
            // writer compresses a stream of plain bytes with Flate by default.
            byte[] data = pdfStream.GetBytes(false);
            WriteDictionary(pdfStream, data.Length);
            WriteString("\nstream\n").WriteBytes(data).WriteString("\nendstream");
        }

        /// <summary>Writes the entries; with a length, /Length is written as that number.</summary>
        private void WriteDictionary(PdfDictionary dictionary, int? length)
        {
            WriteString("<<");
            foreach (PdfName key in dictionary.KeySet())
            {
                if (length != null && key.Equals(PdfName.Length))
                {
                    continue;
                }
                WriteName(key);
                PdfObject value = dictionary.Get(key, false);
                if (!(value is PdfName || value is PdfString || value is PdfArray || (value is PdfDictionary && value.indirectReference == null)))
                {
                    WriteString(" ");
                }
                Write(value, false);
            }
            if (length != null)
            {
                WriteString("/Length " + length.Value.ToString(CultureInfo.InvariantCulture));
            }
            WriteString(">>");
        }

        private void WriteName(PdfName name)
        {
            StringBuilder text = new StringBuilder("/");
            string value = name.GetValue();
            bool latin1 = true;
            foreach (char c in value)
            {
                latin1 &= c <= 0xff;
            }
            foreach (byte b in latin1 ? Encoding.Latin1.GetBytes(value) : Encoding.UTF8.GetBytes(value))
            {
                if (b < 0x21 || b > 0x7e || Delimiters.IndexOf((char)b) >= 0)
                {
                    text.Append('#').Append(b.ToString("X2", CultureInfo.InvariantCulture));
                }
                else
                {
                    text.Append((char)b);
                }
            }
            WriteString(text.ToString());
        }

        private void WriteText(PdfString text)
        {
            byte[] bytes = text.GetValueBytes();
            if (text.IsHexWriting())
            {
                WriteString("<" + Convert.ToHexString(bytes) + ">");
                return;
            }
            MemoryStream escaped = new MemoryStream(bytes.Length + 2);
            escaped.WriteByte((byte)'(');
            foreach (byte b in bytes)
            {
                if (b == '(' || b == ')' || b == '\\' || b == '\r' || b == '\n')
                {
                    escaped.WriteByte((byte)'\\');
                }
                escaped.WriteByte(b == '\r' ? (byte)'r' : b == '\n' ? (byte)'n' : b);
            }
            escaped.WriteByte((byte)')');
            WriteBytes(escaped.ToArray());
        }

        internal static string FormatNumber(double value, bool isInteger)
        {
            if (isInteger || (Math.Abs(value - Math.Round(value)) < 1e-9 && Math.Abs(value) < 1e15))
            {
                return ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
            }
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
