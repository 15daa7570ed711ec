/*
 * Scans a PDF line by line to list each object header it recognizes, including objects packed
 * inside object streams, grouped by object number. FindObjectEntries drives the scan on the
 * inherited tokenizer and counts revisions whenever a line starts with a pooled marker. It hands
 * each stream object it reads to ReadObjectStream, which temporarily swaps the shared tokens field
 * to parse that stream's header. GetOrCreateList keeps one list per object number, so entries
 * accumulate in the order they are found.
 */
namespace Codec
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using iText.IO.Source;
    using iText.Kernel.Pdf;

    internal class RevisionReader : PdfReader
    {
        public RevisionReader(
            IRandomAccessSource source,
            ReaderProperties properties) : base(source, properties)
        {
        }

        /// <summary>
        /// Returns a map from object number to all occurrences found; the map is returned once no
        /// further line can be read.
        /// </summary>
        public Dictionary<int, List<Revision>> FindObjectEntries()
        {
            var dictionary = new Dictionary<int, List<Revision>>();
            this.tokens.Seek(0L);
            ByteBuffer lineBuffer = new ByteBuffer(0x18);
            // The line tokenizer reads from lineBuffer through a reusable source, so
            // CheckObjectStart below parses whatever line was just read into the buffer.
            PdfTokenizer lineTokenizer = new PdfTokenizer(new RandomAccessFileOrArray(new PdfReader.ReusableRandomAccessSource(lineBuffer)));
            // Revision index stamped on each entry: objects before the first marker line get 0,
            // and objects after one marker get 1.
            int revision = 0;
            while (true)
            {
                // Offset of the line start, recorded as the entry's position.
                long position = this.tokens.GetPosition();
                lineBuffer.Reset();
                if (!this.tokens.ReadLineSegment(lineBuffer, true))
                {
                    return dictionary;
                }
                if (lineBuffer.Get(0) == 's')
                {
                    bool matches = false;
                    // A line matches when it begins with all the marker's bytes; a line shorter
                    // than the marker cannot match.
                    byte[] bytes = Encoding.ASCII.GetBytes(StringPool.ReadString(19865));
                    if (bytes.Length <= lineBuffer.Size())
                    {
                        matches = true;
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            if (bytes[i] != lineBuffer.Get(i))
                            {
                                matches = false;
                            }
                        }
                    }
                    if (matches)
                    {
                        revision++;
                    }
                    continue;
                }
                // Only lines starting with an ASCII digit can hold an object header.
                if (lineBuffer.Get(0) < '0')
                {
                    continue;
                }
                if (lineBuffer.Get(0) > '9')
                {
                    continue;
                }
                int[] objectStart = PdfTokenizer.CheckObjectStart(lineTokenizer);
                if (objectStart == null)
                {
                    continue;
                }
                int objectNumber = objectStart[0];
                int generation = objectStart[1];
                Revision item = new Revision(this.pdfDocument, objectNumber, generation, revision, position);
                // ReadObject moves the shared tokenizer, so the finally block restores this spot
                // and the scan continues just after the header line. The entry is added whether or
                // not reading succeeded.
                long resumePosition = this.tokens.GetPosition();
                try
                {
                    PdfStream stream = this.ReadObject(item) as PdfStream;
                    if (stream != null)
                    {
                        this.ReadObjectStream(stream, dictionary, revision);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    this.tokens.Seek(resumePosition);
                }
                this.GetOrCreateList(dictionary, objectNumber).Add(item);
            }
        }

        // <summary>Reads from /ObjStm and adds to list.</summary>
        private void ReadObjectStream(
            PdfStream stream,
            Dictionary<int, List<Revision>> dictionary,
            int revision)
        {
            int first = stream.GetAsNumber(PdfName.First).IntValue();
            int count = stream.GetAsNumber(PdfName.N).IntValue();
            byte[] bytes = ReadStreamBytes(stream, true);
            // The tokens field is swapped for one over the decoded bytes and restored in finally,
            // because FindObjectEntries keeps scanning with the original tokenizer.
            PdfTokenizer savedTokens = tokens;
            try
            {
                tokens = new PdfTokenizer(new RandomAccessFileOrArray(new RandomAccessSourceFactory().CreateSource(bytes)));
                // The header holds count pairs of object number and offset; reading stops early on
                // a missing or non-numeric token.
                for (int i = 0; i < count; i++)
                {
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
                    // Packed entries get generation 0, their index within the stream as position,
                    // and the containing stream's object number.
                    Revision item = new Revision(this.pdfDocument, objectNumber, 0, revision, i);
                    item.SetObjectStreamNumber(stream.GetIndirectReference().GetObjNumber());
                    this.GetOrCreateList(dictionary, objectNumber).Add(item);
                }
            }
            finally
            {
                tokens = savedTokens;
            }
        }

        /// <summary>
        /// A repeated number returns the same list, so duplicates accumulate in discovery order.
        /// </summary>
        private List<Revision> GetOrCreateList(Dictionary<int, List<Revision>> dictionary, int objectNumber)
        {
            if (dictionary.ContainsKey(objectNumber))
            {
                return dictionary[objectNumber];
            }
            List<Revision> list = new List<Revision>();
            dictionary[objectNumber] = list;
            return list;
        }
    }
}
