// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf), which is not available here: our own code, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using iText.IO.Source;
using iText.IO.Util;
using iText.Kernel.Exceptions;

namespace iText.Kernel.Pdf
{
    /// <summary>
    /// This class has no members here. In iText it carries the user or owner password and the
    /// certificate settings used to open encrypted files, so none of those can be passed through
    /// this stub.
    /// </summary>
    public class ReaderProperties
    {
    }

    /// <summary>
    /// Reads a PDF held in memory: the header at once, the cross-reference sections (tables, streams, hybrid,
    /// /Prev chains) when a document opens, and each object when it is first used.
    /// </summary>
    public class PdfReader : IDisposable
    {
        protected PdfTokenizer tokens;
        protected internal PdfDocument pdfDocument;

        private readonly IRandomAccessSource source;
        private readonly Dictionary<int, ObjectStream> objectStreams = new Dictionary<int, ObjectStream>();
        private bool xrefRead;
        private bool closed;

        /// <summary>The indirect references of the file by object number (each object has one reference instance).</summary>
        internal readonly Dictionary<int, PdfIndirectReference> table = new Dictionary<int, PdfIndirectReference>();
        internal PdfDictionary trailer;
        /// <summary>The startxref offset of the newest section.</summary>
        internal long lastXref;

        public PdfReader(IRandomAccessSource byteSource, ReaderProperties properties)
        {
            source = byteSource;
            tokens = new PdfTokenizer(new RandomAccessFileOrArray(source));
            byte[] head = tokens.GetSafeFile().ReadBytes(0, 1024);
            if (Encoding.Latin1.GetString(head).IndexOf("%PDF-", StringComparison.Ordinal) < 0)
            {
                throw new PdfException("PDF header not found.");
            }
        }

        public PdfReader(Stream @is) : this(new RandomAccessSourceFactory().CreateSource(StreamUtil.InputStreamToArray(@is)), new ReaderProperties())
        {
        }

        public PdfReader(string filename) : this(new RandomAccessSourceFactory().CreateBestSource(filename), new ReaderProperties())
        {
        }

        /// <summary>
        /// Returns this. iText lets files restricted only by an owner password open with it; this reader cannot
        /// decrypt, so every encrypted file is refused with BadPasswordException either way.
        /// </summary>
        public PdfReader SetUnethicalReading(bool unethicalReading) => this;

        public void Close()
        {
            if (!closed)
            {
                closed = true;
                source.Close();
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>The whole file.</summary>
        internal byte[] GetOriginalBytes()
        {
            return source is ArrayRandomAccessSource array ? array.array : tokens.GetSafeFile().ReadBytes(0, (int)source.Length());
        }

        public byte[] ReadStreamBytes(PdfStream stream, bool decode) => stream.GetBytes(decode);

        /// <summary>Parses "n g obj ... endobj" at the reference's offset (or inside its object stream).</summary>
        protected internal PdfObject ReadObject(PdfIndirectReference reference)
        {
            PdfObject obj = reference.GetObjStreamNumber() > 0
                ? ReadFromObjectStream(reference.GetObjStreamNumber(), (int)reference.GetOffset(), reference.GetObjNumber())
                : ReadObjectAt(tokens, reference.GetOffset());
            obj.indirectReference = reference;
            return obj;
        }

        /// <summary>The canonical reference for an object number.</summary>
        internal PdfIndirectReference GetOrCreateReference(int objNr, int genNr)
        {
            if (!table.TryGetValue(objNr, out PdfIndirectReference reference))
            {
                reference = new PdfIndirectReference(this, pdfDocument, objNr, genNr);
                table[objNr] = reference;
            }
            return reference;
        }

        /// <summary>Reads a canonical reference's object; null when the file does not hold it.</summary>
        internal PdfObject ReadIndirect(PdfIndirectReference reference)
        {
            long position = tokens.GetPosition();
            try
            {
                ReadXref();
                if (reference.GetOffset() < 0)
                {
                    return null;
                }
                PdfObject obj = ReadObject(reference);
                if (pdfDocument != null && pdfDocument.IsAppendMode())
                {
                    reference.snapshot = PdfOutput.Serialize(obj, true);
                }
                return obj;
            }
            finally
            {
                tokens.Seek(position);
            }
        }

        /// <summary>Reads the cross-reference sections and the trailer; encrypted files are refused.</summary>
        internal void ReadXref()
        {
            if (xrefRead)
            {
                return;
            }
            xrefRead = true;
            long length = tokens.Length();
            long from = Math.Max(0, length - 2048);
            string tail = Encoding.Latin1.GetString(tokens.GetSafeFile().ReadBytes(from, (int)(length - from)));
            int at = tail.LastIndexOf("startxref", StringComparison.Ordinal);
            if (at < 0)
            {
                throw new PdfException("PDF startxref not found.");
            }
            tokens.Seek(from + at + 9);
            tokens.NextToken();
            lastXref = long.Parse(tokens.GetStringValue());
            HashSet<long> seen = new HashSet<long>();
            for (long offset = lastXref; offset > 0 && seen.Add(offset);)
            {
                PdfDictionary sectionTrailer = ReadXrefSection(offset);
                trailer ??= sectionTrailer;
                PdfNumber xrefStm = sectionTrailer.GetAsNumber(PdfName.XRefStm);
                if (xrefStm != null && seen.Add(xrefStm.LongValue()))
                {
                    ReadXrefSection(xrefStm.LongValue());
                }
                PdfNumber prev = sectionTrailer.GetAsNumber(PdfName.Prev);
                offset = prev == null ? 0 : prev.LongValue();
            }
            if (trailer.ContainsKey(PdfName.Encrypt))
            {
                throw new BadPasswordException("The document is encrypted; this reader cannot decrypt it.");
            }
        }

        /// <summary>Reads one xref table (with its trailer) or xref stream; entries already known are kept.</summary>
        private PdfDictionary ReadXrefSection(long offset)
        {
            tokens.Seek(offset);
            tokens.NextToken();
            if (tokens.GetTokenType() == PdfTokenizer.TokenType.Obj)
            {
                return ReadXrefStream(offset);
            }
            if (!tokens.TokenValueEqualsTo("xref"))
            {
                // A damaged or misplaced cross-reference section stops reading with an exception
                // here. iText instead falls back to rebuilding the cross-reference table by
                // scanning the file for objects.
                throw new PdfException("Invalid cross-reference section at " + offset + ".");
            }
            while (tokens.NextToken() && tokens.GetTokenType() == PdfTokenizer.TokenType.Number)
            {
                int start = tokens.GetIntValue();
                tokens.NextToken();
                int count = tokens.GetIntValue();
                for (int i = 0; i < count; i++)
                {
                    tokens.NextToken();
                    long entryOffset = long.Parse(tokens.GetStringValue());
                    tokens.NextToken();
                    int gen = tokens.GetIntValue();
                    tokens.NextToken();
                    if (tokens.TokenValueEqualsTo("n"))
                    {
                        SetEntry(start + i, entryOffset, 0, gen);
                    }
                }
            }
            if (!tokens.TokenValueEqualsTo("trailer"))
            {
                throw new PdfException("Trailer not found at " + offset + ".");
            }
            tokens.NextToken();
            return (PdfDictionary)ParseCurrent(tokens);
        }

        private PdfDictionary ReadXrefStream(long offset)
        {
            PdfStream stream = (PdfStream)ReadObjectAt(tokens, offset);
            byte[] data = stream.GetBytes();
            PdfArray w = stream.GetAsArray(PdfName.W);
            int w0 = w.GetAsNumber(0).IntValue(), w1 = w.GetAsNumber(1).IntValue(), w2 = w.GetAsNumber(2).IntValue();
            PdfArray index = stream.GetAsArray(PdfName.Index) ?? new PdfArray(new float[] { 0, stream.GetAsNumber(PdfName.Size).IntValue() });
            int pos = 0;
            for (int k = 0; k + 1 < index.Size(); k += 2)
            {
                int start = index.GetAsNumber(k).IntValue(), count = index.GetAsNumber(k + 1).IntValue();
                for (int i = 0; i < count && pos + w0 + w1 + w2 <= data.Length; i++)
                {
                    long type = w0 == 0 ? 1 : Field(data, ref pos, w0);
                    long f2 = Field(data, ref pos, w1), f3 = Field(data, ref pos, w2);
                    if (type == 1)
                    {
                        SetEntry(start + i, f2, 0, (int)f3);
                    }
                    else if (type == 2)
                    {
                        SetEntry(start + i, f3, (int)f2, 0);
                    }
                }
            }
            return stream;
        }

        private static long Field(byte[] data, ref int pos, int width)
        {
            long value = 0;
            for (int i = 0; i < width; i++)
            {
                value = (value << 8) | data[pos++];
            }
            return value;
        }

        private void SetEntry(int objNr, long offset, int objectStream, int gen)
        {
            PdfIndirectReference reference = GetOrCreateReference(objNr, gen);
            if (objNr > 0 && reference.GetOffset() < 0 && !reference.isNew)
            {
                reference.SetLocation(offset, objectStream, gen);
            }
        }

        /// <summary>Parses an indirect object (with its stream data) at offset.</summary>
        private PdfObject ReadObjectAt(PdfTokenizer t, long offset)
        {
            t.Seek(offset);
            if (!t.NextToken() || t.GetTokenType() != PdfTokenizer.TokenType.Obj)
            {
                throw new PdfException("Invalid indirect object at offset " + offset + ".");
            }
            t.NextToken();
            PdfObject obj = ParseCurrent(t);
            if (!(obj is PdfDictionary dictionary))
            {
                return obj;
            }
            long afterDictionary = t.GetPosition();
            if (!t.NextToken() || !t.TokenValueEqualsTo("stream"))
            {
                t.Seek(afterDictionary);
                return obj;
            }
            int c = t.Read();
            if (c == '\r' && t.Read() != '\n')
            {
                t.Seek(t.GetPosition() - 1);
            }
            else if (c != '\n' && c != '\r')
            {
                t.Seek(t.GetPosition() - 1);
            }
            long start = t.GetPosition();
            PdfStream stream = new PdfStream();
            foreach (PdfName key in dictionary.KeySet())
            {
                stream.Put(key, dictionary.Get(key, false));
            }
            stream.SetEncodedData(t.GetSafeFile().ReadBytes(start, StreamLength(t, dictionary, start)));
            return stream;
        }

        /// <summary>The /Length when "endstream" follows it, else the distance to the next "endstream".</summary>
        private int StreamLength(PdfTokenizer t, PdfDictionary dictionary, long start)
        {
            long length = -1;
            try
            {
                PdfNumber number = dictionary.Get(PdfName.Length, false) is PdfIndirectReference reference
                    ? GetOrCreateReference(reference.GetObjNumber(), 0).GetRefersTo() as PdfNumber
                    : dictionary.GetAsNumber(PdfName.Length);
                length = number == null ? -1 : number.LongValue();
            }
            catch (Exception)
            {
            }
            if (length >= 0 && IsAt(t, start + length, true, "endstream"))
            {
                return (int)length;
            }
            for (long pos = start; pos < t.Length(); pos++)
            {
                if (IsAt(t, pos, false, "endstream"))
                {
                    long end = pos;
                    if (end > start && t.GetSafeFile().ReadBytes(end - 1, 1)[0] == '\n')
                    {
                        end--;
                    }
                    if (end > start && t.GetSafeFile().ReadBytes(end - 1, 1)[0] == '\r')
                    {
                        end--;
                    }
                    return (int)(end - start);
                }
            }
            throw new PdfException("Stream without endstream at " + start + ".");
        }

        private static bool IsAt(PdfTokenizer t, long pos, bool skipWhitespace, string keyword)
        {
            t.Seek(pos);
            int c = t.Read();
            while (skipWhitespace && PdfTokenizer.IsWhitespace(c, true))
            {
                c = t.Read();
            }
            for (int i = 0; i < keyword.Length; i++, c = t.Read())
            {
                if (c != keyword[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Builds the object that starts with the tokenizer's current token.</summary>
        internal PdfObject ParseCurrent(PdfTokenizer t) => ParseObject(t, this);

        /// <summary>
        /// Builds the object that starts with the tokenizer's current token; references resolve through reader
        /// (a null reader, e.g. for content-stream operands, reads them as null).
        /// </summary>
        internal static PdfObject ParseObject(PdfTokenizer t, PdfReader reader)
        {
            switch (t.GetTokenType())
            {
                case PdfTokenizer.TokenType.StartDic:
                    PdfDictionary dictionary = new PdfDictionary();
                    while (t.NextToken() && t.GetTokenType() != PdfTokenizer.TokenType.EndDic)
                    {
                        if (t.GetTokenType() != PdfTokenizer.TokenType.Name)
                        {
                            throw new PdfException("Dictionary key is not a name at " + t.GetPosition() + ".");
                        }
                        PdfName key = new PdfName(t.GetStringValue());
                        if (!t.NextToken() || t.GetTokenType() == PdfTokenizer.TokenType.EndDic)
                        {
                            break;
                        }
                        PdfObject value = ParseObject(t, reader);
                        if (!(value is PdfNull))
                        {
                            dictionary.Put(key, value);
                        }
                    }
                    return dictionary;
                case PdfTokenizer.TokenType.StartArray:
                    PdfArray array = new PdfArray();
                    while (t.NextToken() && t.GetTokenType() != PdfTokenizer.TokenType.EndArray)
                    {
                        array.Add(ParseObject(t, reader));
                    }
                    return array;
                case PdfTokenizer.TokenType.Number:
                    string number = t.GetStringValue();
                    if (number.IndexOf('.') < 0 && long.TryParse(number, out long integer))
                    {
                        return new PdfNumber(integer);
                    }
                    return new PdfNumber(double.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double real) ? real : 0);
                case PdfTokenizer.TokenType.String:
                    return new PdfString(t.GetByteContent(), t.IsHexString());
                case PdfTokenizer.TokenType.Name:
                    return new PdfName(t.GetStringValue());
                case PdfTokenizer.TokenType.Ref:
                    return reader == null ? PdfNull.PDF_NULL : reader.GetOrCreateReference(t.GetObjNr(), t.GetGenNr());
                case PdfTokenizer.TokenType.Other:
                    switch (t.GetStringValue())
                    {
                        case "true": return PdfBoolean.TRUE;
                        case "false": return PdfBoolean.FALSE;
                        case "null": return PdfNull.PDF_NULL;
                    }
                    break;
            }
            throw new PdfException("Unexpected token '" + t.GetStringValue() + "' at " + t.GetPosition() + ".");
        }

        private PdfObject ReadFromObjectStream(int streamNr, int index, int objNr)
        {
            if (!objectStreams.TryGetValue(streamNr, out ObjectStream objects))
            {
                PdfStream stream = (PdfStream)GetOrCreateReference(streamNr, 0).GetRefersTo();
                int count = stream.GetAsNumber(PdfName.N).IntValue();
                objects = new ObjectStream
                {
                    first = stream.GetAsNumber(PdfName.First).IntValue(),
                    numbers = new int[count],
                    offsets = new int[count],
                    tokens = new PdfTokenizer(new RandomAccessFileOrArray(new RandomAccessSourceFactory().CreateSource(stream.GetBytes()))),
                };
                for (int i = 0; i < count; i++)
                {
                    objects.tokens.NextToken();
                    objects.numbers[i] = objects.tokens.GetIntValue();
                    objects.tokens.NextToken();
                    objects.offsets[i] = objects.tokens.GetIntValue();
                }
                objectStreams[streamNr] = objects;
            }
            if (index >= objects.numbers.Length || objects.numbers[index] != objNr)
            {
                index = Array.IndexOf(objects.numbers, objNr);
            }
            objects.tokens.Seek(objects.first + objects.offsets[index]);
            objects.tokens.NextToken();
            return ParseCurrent(objects.tokens);
        }

        /// <summary>Applies the stream's Flate filters (with PNG predictors); other filters (DCTDecode...) stop decoding.</summary>
        internal static byte[] DecodeBytes(byte[] data, PdfDictionary dictionary)
        {
            PdfObject filter = dictionary.Get(PdfName.Filter);
            PdfObject parms = dictionary.Get(PdfName.DecodeParms);
            PdfArray filters = filter as PdfArray ?? new PdfArray(filter == null ? new PdfObject[0] : new[] { filter });
            for (int i = 0; i < filters.Size(); i++)
            {
                string name = filters.GetAsName(i)?.GetValue();
                PdfDictionary parameters = parms is PdfArray array ? array.GetAsDictionary(i) : parms as PdfDictionary;
                if (name == "FlateDecode" || name == "Fl")
                {
                    data = Predict(Inflate(data), parameters);
                }
                else
                {
                    // Any filter other than Flate ends decoding here, and the bytes decoded up to
                    // that filter are returned. iText also decodes LZWDecode, ASCIIHexDecode,
                    // ASCII85Decode and RunLengthDecode, and passes through only image filters
                    // such as DCTDecode.
                    break;
                }
            }
            return data;
        }

        private static byte[] Inflate(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            try
            {
                using (ZLibStream zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    zlib.CopyTo(output);
                }
            }
            catch (InvalidDataException)
            {
                // A damaged or truncated stream keeps what was inflated.
            }
            return output.ToArray();
        }

        /// <summary>Undoes the PNG predictors (Predictor 10-15).</summary>
        private static byte[] Predict(byte[] data, PdfDictionary parameters)
        {
            int predictor = parameters?.GetAsNumber(PdfName.Predictor)?.IntValue() ?? 1;
            // Any Predictor below 10 returns the data unchanged, including 2. iText also undoes
            // the TIFF predictor (Predictor 2).
            if (predictor < 10)
            {
                return data;
            }
            int colors = parameters.GetAsNumber(PdfName.Colors)?.IntValue() ?? 1;
            int bits = parameters.GetAsNumber(PdfName.BitsPerComponent)?.IntValue() ?? 8;
            int columns = parameters.GetAsNumber(PdfName.Columns)?.IntValue() ?? 1;
            int bpp = Math.Max(1, colors * bits / 8);
            int rowLength = (colors * bits * columns + 7) / 8;
            MemoryStream output = new MemoryStream();
            byte[] previous = new byte[rowLength];
            for (int pos = 0; pos < data.Length; pos += rowLength + 1)
            {
                int type = data[pos];
                byte[] row = new byte[rowLength];
                Array.Copy(data, pos + 1, row, 0, Math.Min(rowLength, data.Length - pos - 1));
                for (int i = 0; i < rowLength; i++)
                {
                    int left = i >= bpp ? row[i - bpp] : 0, up = previous[i], upLeft = i >= bpp ? previous[i - bpp] : 0;
                    switch (type)
                    {
                        case 1: row[i] += (byte)left; break;
                        case 2: row[i] += (byte)up; break;
                        case 3: row[i] += (byte)((left + up) / 2); break;
                        case 4:
                            int p = left + up - upLeft, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                            row[i] += (byte)(pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft);
                            break;
                    }
                }
                output.Write(row);
                previous = row;
            }
            return output.ToArray();
        }

        private sealed class ObjectStream
        {
            internal int first;
            internal int[] numbers;
            internal int[] offsets;
            internal PdfTokenizer tokens;
        }

        /// <summary>A live view of the first Size() bytes of a buffer.</summary>
        protected internal class ReusableRandomAccessSource : IRandomAccessSource
        {
            private readonly ByteBuffer buffer;

            public ReusableRandomAccessSource(ByteBuffer buffer)
            {
                this.buffer = buffer;
            }

            public int Get(long position) => position >= 0 && position < buffer.Size() ? buffer.Get((int)position) : -1;

            public long Length() => buffer.Size();

            public void Close()
            {
            }
        }
    }
}
