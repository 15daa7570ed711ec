// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf), which is not available here: our own code, written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace iText.Kernel.Pdf
{
    /// <summary>
    /// Writes a document on Close: all objects reachable from the trailer (renumbered, with an xref table),
    /// or in append mode the original bytes followed by the new and changed objects, an xref section and a
    /// trailer with /Prev.
    /// </summary>
    public class PdfWriter : IDisposable
    {
        private readonly Stream output;
        private readonly Dictionary<PdfObject, long[]> tracked = new Dictionary<PdfObject, long[]>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<PdfIndirectReference, long> offsets = new Dictionary<PdfIndirectReference, long>();

        public PdfWriter(Stream os)
        {
            output = os;
        }

        public PdfWriter(string filename) : this(new FileStream(filename, FileMode.Create, FileAccess.Write))
        {
        }

        /// <summary>Asks the writer to record where obj (a direct value, e.g. a placeholder) is written.</summary>
        internal void TrackPosition(PdfObject obj)
        {
            tracked[obj] = null;
        }

        /// <summary>The absolute [start, end) output offsets of a tracked object after the write, or null.</summary>
        internal long[] GetPosition(PdfObject obj) => tracked.TryGetValue(obj, out long[] position) ? position : null;

        public void Close()
        {
            output.Flush();
            output.Dispose();
        }

        public void Dispose()
        {
            Close();
        }

        internal void WriteDocument(PdfDocument document)
        {
            PdfOutput pdf = new PdfOutput(output, false) { tracked = tracked };
            PdfDictionary oldTrailer = document.GetTrailer();
            List<PdfIndirectReference> objects;
            PdfReader reader = document.GetReader();
            if (document.IsAppendMode())
            {
                byte[] original = reader.GetOriginalBytes();
                pdf.WriteBytes(original);
                if (original.Length > 0 && original[^1] != '\n' && original[^1] != '\r')
                {
                    pdf.WriteString("\n");
                }
                // In append mode, an object read from the file is written if its current
                // serialized form differs from the snapshot taken when it was read, even if it was
                // never marked modified. iText's append mode writes a read object only when it has
                // been flagged as modified.
                objects = Collect(document, document.table.Values.Where(IsChanged).ToList(), false);
            }
            else
            {
                pdf.WriteString("%PDF-1.7\n%\u00e2\u00e3\u00cf\u00d3\n");
                List<PdfIndirectReference> roots = new List<PdfIndirectReference>();
                foreach (PdfName key in new[] { PdfName.Root, PdfName.Info })
                {
                    if (oldTrailer.Get(key) is PdfObject value && value.indirectReference == null)
                    {
                        document.AddIndirect(value);
                    }
                    if (oldTrailer.Get(key) is PdfObject indirect)
                    {
                        roots.Add(indirect.indirectReference);
                    }
                }
                objects = Collect(document, roots, true);
                // A full rewrite renumbers the reachable objects from 1 in the order they were
                // collected, all with generation 0. In iText, each object keeps its number from
                // the source document when it is written out.
                pdf.renumber = new Dictionary<PdfIndirectReference, int>();
                foreach (PdfIndirectReference reference in objects)
                {
                    pdf.renumber[reference] = pdf.renumber.Count + 1;
                }
            }
            foreach (PdfIndirectReference reference in objects)
            {
                PdfObject obj = reference.GetRefersTo();
                if (obj is PdfStream stream && !stream.IsEncoded && stream.GetBytes(false).Length > 0)
                {
                    MemoryStream compressed = new MemoryStream();
                    using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                    {
                        zlib.Write(stream.GetBytes(false));
                    }
                    stream.Put(PdfName.Filter, PdfName.FlateDecode);
                    stream.SetEncodedData(compressed.ToArray());
                }
                offsets[reference] = pdf.position;
                pdf.WriteString(pdf.NumberOf(reference) + " " + (pdf.renumber != null ? 0 : reference.GetGenNumber()) + " obj\n");
                pdf.Write(obj, true);
                pdf.WriteString("\nendobj\n");
            }
            long xref = pdf.position;
            pdf.WriteString("xref\n");
            if (pdf.renumber != null)
            {
                pdf.WriteString("0 " + (objects.Count + 1) + "\n0000000000 65535 f\r\n");
                foreach (PdfIndirectReference reference in objects)
                {
                    pdf.WriteString(offsets[reference].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n\r\n");
                }
            }
            else
            {
                for (int i = 0; i < objects.Count;)
                {
                    int run = 1;
                    while (i + run < objects.Count && objects[i + run].GetObjNumber() == objects[i].GetObjNumber() + run)
                    {
                        run++;
                    }
                    pdf.WriteString(objects[i].GetObjNumber() + " " + run + "\n");
                    for (int k = i; k < i + run; k++)
                    {
                        pdf.WriteString(offsets[objects[k]].ToString("D10", CultureInfo.InvariantCulture) + " "
                            + objects[k].GetGenNumber().ToString("D5", CultureInfo.InvariantCulture) + " n\r\n");
                    }
                    i += run;
                }
            }
            PdfDictionary trailer = new PdfDictionary();
            trailer.Put(PdfName.Size, new PdfNumber(pdf.renumber != null ? objects.Count + 1 : document.GetMaxObjectNumber() + 1));
            trailer.Put(PdfName.Root, oldTrailer.Get(PdfName.Root, false));
            if (oldTrailer.Get(PdfName.Info, false) != null)
            {
                trailer.Put(PdfName.Info, oldTrailer.Get(PdfName.Info, false));
            }
            PdfString firstId = oldTrailer.GetAsArray(PdfName.ID)?.GetAsString(0);
            byte[] newId = PdfEncryption.GenerateNewDocumentId();
            trailer.Put(PdfName.ID, new PdfArray(new PdfObject[]
            {
                new PdfString(firstId?.GetValueBytes() ?? newId, true),
                new PdfString(newId, true),
            }));
            if (document.IsAppendMode())
            {
                trailer.Put(PdfName.Prev, new PdfNumber(reader.lastXref));
            }
            pdf.WriteString("trailer\n");
            pdf.Write(trailer, true);
            pdf.WriteString("\nstartxref\n" + xref + "\n%%EOF\n");
            Close();
        }

        /// <summary>An object read from the file that changed since it was read, or a new object.</summary>
        private static bool IsChanged(PdfIndirectReference reference)
        {
            if (reference.isNew || reference.modified)
            {
                return reference.GetRefersTo() != null;
            }
            return reference.snapshot != null && reference.refersTo != null
                && !reference.snapshot.AsSpan().SequenceEqual(PdfOutput.Serialize(reference.refersTo, true));
        }

        /// <summary>
        /// The objects to write, by number: the given ones and, when following, all they reach. Direct streams
        /// found inside them are made indirect (a stream must be an indirect object).
        /// </summary>
        private static List<PdfIndirectReference> Collect(PdfDocument document, List<PdfIndirectReference> start, bool follow)
        {
            HashSet<PdfIndirectReference> found = new HashSet<PdfIndirectReference>(start);
            List<PdfIndirectReference> order = new List<PdfIndirectReference>(start);
            Stack<PdfObject> pending = new Stack<PdfObject>();
            for (int i = 0; i < order.Count; i++)
            {
                pending.Push(order[i].GetRefersTo());
                while (pending.Count > 0)
                {
                    PdfObject obj = pending.Pop();
                    IEnumerable<PdfObject> children = obj is PdfDictionary dictionary
                        ? dictionary.KeySet().Select(key => dictionary.Get(key, false))
                        : obj is PdfArray array ? Enumerable.Range(0, array.Size()).Select(k => array.Get(k, false)) : Enumerable.Empty<PdfObject>();
                    foreach (PdfObject child in children)
                    {
                        PdfIndirectReference reference = child as PdfIndirectReference ?? child?.indirectReference;
                        if (reference == null && child is PdfStream)
                        {
                            reference = document.AddIndirect(child);
                        }
                        if (reference == null)
                        {
                            pending.Push(child);
                        }
                        else if ((follow || reference.isNew) && reference.GetRefersTo() != null && found.Add(reference))
                        {
                            order.Add(reference);
                        }
                    }
                }
            }
            if (!follow)
            {
                order.Sort((a, b) => a.GetObjNumber().CompareTo(b.GetObjNumber()));
            }
            return order;
        }
    }
}
