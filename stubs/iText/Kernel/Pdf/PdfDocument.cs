// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf), which is not available here: our own code, written from its callers.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using iText.Kernel.Exceptions;
using iText.Kernel.Geom;

namespace iText.Kernel.Pdf
{
    public class DocumentProperties
    {
    }

    public class StampingProperties : DocumentProperties
    {
        internal bool appendMode;

        /// <summary>Writes the changes as an incremental update after the original bytes.</summary>
        public StampingProperties UseAppendMode()
        {
            appendMode = true;
            return this;
        }
    }

    public abstract class PdfObjectWrapper<T> where T : PdfObject
    {
        protected readonly T pdfObject;

        protected PdfObjectWrapper(T pdfObject)
        {
            this.pdfObject = pdfObject;
        }

        public T GetPdfObject() => pdfObject;
    }

    public class PdfCatalog : PdfObjectWrapper<PdfDictionary>
    {
        internal PdfCatalog(PdfDictionary catalog) : base(catalog)
        {
        }
    }

    public class PdfEncryption
    {
        /// <summary>16 fresh random bytes.</summary>
        public static byte[] GenerateNewDocumentId() => RandomNumberGenerator.GetBytes(16);
    }

    /// <summary>
    /// A PDF document: read from a PdfReader, written to a PdfWriter on Close, or both (rewritten whole, or
    /// with StampingProperties.UseAppendMode() as an incremental update).
    /// </summary>
    public class PdfDocument : IDisposable
    {
        private readonly PdfReader reader;
        private readonly PdfWriter writer;
        private readonly bool appendMode;
        private readonly PdfDictionary trailer;
        private readonly PdfCatalog catalog;
        private readonly List<PdfPage> pages = new List<PdfPage>();
        private bool closeReader = true;
        private bool closed;
        private int maxObjectNumber;

        /// <summary>Every indirect reference of the document by object number.</summary>
        internal readonly Dictionary<int, PdfIndirectReference> table;

        public PdfDocument(PdfReader reader) : this(reader, null, null)
        {
        }

        public PdfDocument(PdfReader reader, DocumentProperties properties) : this(reader, null, properties)
        {
        }

        public PdfDocument(PdfWriter writer) : this(null, writer, null)
        {
        }

        public PdfDocument(PdfReader reader, PdfWriter writer, StampingProperties properties) : this(reader, writer, (DocumentProperties)properties)
        {
        }

        private PdfDocument(PdfReader reader, PdfWriter writer, DocumentProperties properties)
        {
            this.reader = reader;
            this.writer = writer;
            appendMode = reader != null && writer != null && properties is StampingProperties stamping && stamping.appendMode;
            if (reader != null)
            {
                reader.pdfDocument = this;
                reader.ReadXref();
                table = reader.table;
                trailer = reader.trailer;
                foreach (PdfIndirectReference reference in table.Values)
                {
                    reference.document = this;
                    maxObjectNumber = Math.Max(maxObjectNumber, reference.GetObjNumber());
                }
                maxObjectNumber = Math.Max(maxObjectNumber, (trailer.GetAsNumber(PdfName.Size)?.IntValue() ?? 1) - 1);
                PdfDictionary root = trailer.GetAsDictionary(PdfName.Root) ?? throw new PdfException("The document has no catalog.");
                catalog = new PdfCatalog(root);
                CollectPages(root.GetAsDictionary(PdfName.Pages), new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance));
            }
            else
            {
                table = new Dictionary<int, PdfIndirectReference>();
                trailer = new PdfDictionary();
                PdfDictionary pageTree = new PdfDictionary();
                pageTree.Put(PdfName.Type, PdfName.Pages);
                pageTree.Put(PdfName.Kids, new PdfArray());
                pageTree.Put(PdfName.Count, new PdfNumber(0));
                PdfDictionary root = new PdfDictionary();
                root.Put(PdfName.Type, PdfName.Catalog);
                root.Put(PdfName.Pages, pageTree.MakeIndirect(this));
                trailer.Put(PdfName.Root, root.MakeIndirect(this));
                catalog = new PdfCatalog(root);
            }
        }

        private void CollectPages(PdfDictionary node, HashSet<PdfDictionary> seen)
        {
            if (node == null || !seen.Add(node))
            {
                return;
            }
            PdfArray kids = node.GetAsArray(PdfName.Kids);
            if (kids == null || PdfName.Page.Equals(node.GetAsName(PdfName.Type)))
            {
                pages.Add(new PdfPage(node));
                return;
            }
            for (int i = 0; i < kids.Size(); i++)
            {
                CollectPages(kids.GetAsDictionary(i), seen);
            }
        }

        public PdfCatalog GetCatalog() => catalog;

        public PdfDictionary GetTrailer() => trailer;

        public PdfReader GetReader() => reader;

        public PdfWriter GetWriter() => writer;

        internal bool IsAppendMode() => appendMode;

        public int GetNumberOfPages() => pages.Count;

        /// <summary>The page by its 1-based number.</summary>
        public PdfPage GetPage(int pageNum)
        {
            if (pageNum < 1 || pageNum > pages.Count)
            {
                throw new PdfException("Requested page number " + pageNum + " is out of bounds.");
            }
            return pages[pageNum - 1];
        }

        /// <summary>The 1-based number of the page (matched by its dictionary), or -1.</summary>
        public int GetPageNumber(PdfPage page)
        {
            for (int i = 0; page != null && i < pages.Count; i++)
            {
                if (pages[i].GetPdfObject() == page.GetPdfObject())
                {
                    return i + 1;
                }
            }
            return -1;
        }

        /// <summary>Appends a page of the given size (MediaBox) to the root of the page tree.</summary>
        public PdfPage AddNewPage(Rectangle pageSize)
        {
            PdfDictionary pageTree = catalog.GetPdfObject().GetAsDictionary(PdfName.Pages);
            PdfDictionary page = new PdfDictionary();
            page.Put(PdfName.Type, PdfName.Page);
            page.Put(PdfName.Parent, pageTree);
            page.Put(PdfName.MediaBox, new PdfArray(pageSize));
            page.Put(PdfName.Resources, new PdfDictionary());
            pageTree.GetAsArray(PdfName.Kids).Add(page.MakeIndirect(this));
            pageTree.Put(PdfName.Count, new PdfNumber(pageTree.GetAsNumber(PdfName.Count).IntValue() + 1));
            PdfPage pdfPage = new PdfPage(page);
            pages.Add(pdfPage);
            return pdfPage;
        }

        /// <summary>Gives a new object the next object number (no-op for an indirect object); returns its reference.</summary>
        internal PdfIndirectReference AddIndirect(PdfObject obj)
        {
            if (obj.indirectReference != null)
            {
                return obj.indirectReference;
            }
            if (obj is PdfIndirectReference || obj is PdfName || obj is PdfBoolean || obj is PdfNull)
            {
                throw new PdfException("This object cannot be made indirect.");
            }
            PdfIndirectReference reference = new PdfIndirectReference(null, this, ++maxObjectNumber, 0)
            {
                refersTo = obj,
                loaded = true,
                isNew = true,
            };
            obj.indirectReference = reference;
            table[reference.GetObjNumber()] = reference;
            return reference;
        }

        internal int GetMaxObjectNumber() => maxObjectNumber;

        public void SetCloseReader(bool closeReader)
        {
            this.closeReader = closeReader;
        }

        /// <summary>Writes the document when it has a writer, then closes the reader (unless told not to). Idempotent.</summary>
        public void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            if (writer != null)
            {
                writer.WriteDocument(this);
            }
            if (closeReader && reader != null)
            {
                reader.Close();
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
