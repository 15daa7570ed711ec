// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf), which is not available here: our own code, written from its callers.
using System.IO;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Annot;
using iText.Kernel.Pdf.Xobject;

namespace iText.Kernel.Pdf
{
    /// <summary>A page: MediaBox, Rotate and Resources are inherited from the page tree.</summary>
    public class PdfPage : PdfObjectWrapper<PdfDictionary>
    {
        internal PdfPage(PdfDictionary page) : base(page)
        {
        }

        /// <summary>The value of key on the page or on its nearest ancestor in the page tree.</summary>
        internal PdfObject GetInheritedValue(PdfName key)
        {
            PdfDictionary node = pdfObject;
            for (int depth = 0; node != null && depth < 64; depth++, node = node.GetAsDictionary(PdfName.Parent))
            {
                if (node.Get(key) is PdfObject value)
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>The MediaBox (US Letter when missing).</summary>
        public Rectangle GetPageSize()
        {
            PdfArray box = GetInheritedValue(PdfName.MediaBox) as PdfArray;
            return box == null ? new Rectangle(612, 792) : box.ToRectangle();
        }

        /// <summary>The MediaBox with width and height swapped for pages turned by 90 or 270 degrees.</summary>
        public Rectangle GetPageSizeWithRotation()
        {
            Rectangle size = GetPageSize();
            return GetRotation() % 180 == 0 ? size : new Rectangle(size.GetBottom(), size.GetLeft(), size.GetHeight(), size.GetWidth());
        }

        /// <summary>/Rotate normalised to 0..359.</summary>
        public int GetRotation()
        {
            int rotate = (GetInheritedValue(PdfName.Rotate) as PdfNumber)?.IntValue() ?? 0;
            return ((rotate % 360) + 360) % 360;
        }

        /// <summary>The page's (inherited) resources; an empty dictionary is added when there is none.</summary>
        public PdfResources GetResources()
        {
            PdfDictionary resources = GetInheritedValue(PdfName.Resources) as PdfDictionary;
            if (resources == null)
            {
                resources = new PdfDictionary();
                pdfObject.Put(PdfName.Resources, resources);
            }
            return new PdfResources(resources);
        }

        /// <summary>The decoded bytes of all content streams, joined by newlines.</summary>
        public byte[] GetContentBytes()
        {
            PdfObject contents = pdfObject.Get(PdfName.Contents);
            PdfArray streams = contents as PdfArray ?? new PdfArray(contents == null ? new PdfObject[0] : new[] { contents });
            MemoryStream bytes = new MemoryStream();
            for (int i = 0; i < streams.Size(); i++)
            {
                if (streams.GetAsStream(i) is PdfStream stream)
                {
                    bytes.Write(stream.GetBytes());
                    bytes.WriteByte((byte)'\n');
                }
            }
            return bytes.ToArray();
        }

        /// <summary>Adds an empty content stream after the existing ones and returns it (fill it with SetData).</summary>
        public PdfStream NewContentStreamAfter()
        {
            PdfStream stream = new PdfStream();
            PdfObject contents = pdfObject.Get(PdfName.Contents, false);
            PdfArray array = pdfObject.GetAsArray(PdfName.Contents);
            if (array == null)
            {
                array = new PdfArray();
                if (contents != null)
                {
                    array.Add(contents);
                }
                pdfObject.Put(PdfName.Contents, array);
            }
            array.Add(stream.MakeIndirect(GetDocument()));
            return stream;
        }

        public PdfDocument GetDocument() => pdfObject.indirectReference?.GetDocument();

        /// <summary>Adds the annotation (made indirect) to /Annots and sets its /P to this page.</summary>
        public PdfPage AddAnnotation(PdfAnnotation annotation)
        {
            PdfArray annots = pdfObject.GetAsArray(PdfName.Annots);
            if (annots == null)
            {
                annots = new PdfArray();
                pdfObject.Put(PdfName.Annots, annots);
            }
            annotation.GetPdfObject().Put(PdfName.P, pdfObject);
            annots.Add(annotation.GetPdfObject().MakeIndirect(GetDocument()));
            return this;
        }
    }

    /// <summary>A resource dictionary (/Font, /XObject, /ExtGState ... sub-dictionaries).</summary>
    public class PdfResources : PdfObjectWrapper<PdfDictionary>
    {
        public PdfResources(PdfDictionary pdfObject) : base(pdfObject)
        {
        }

        public PdfResources() : this(new PdfDictionary())
        {
        }

        /// <summary>The sub-dictionary of a resource type (e.g. PdfName.Font), or null.</summary>
        public PdfDictionary GetResource(PdfName resType) => pdfObject.GetAsDictionary(resType);

        /// <summary>Adds a resource under a fresh name (prefix + number), or returns the name it already has.</summary>
        public PdfName AddResource(PdfObject resource, PdfName resType, string prefix)
        {
            PdfDictionary entries = GetResource(resType);
            if (entries == null)
            {
                entries = new PdfDictionary();
                pdfObject.Put(resType, entries);
            }
            foreach (PdfName key in entries.KeySet())
            {
                if (entries.Get(key) == resource)
                {
                    return key;
                }
            }
            int n = 1;
            while (entries.ContainsKey(new PdfName(prefix + n)))
            {
                n++;
            }
            PdfName name = new PdfName(prefix + n);
            entries.Put(name, resource);
            return name;
        }

        public PdfName AddImage(PdfImageXObject image) => AddResource(image.GetPdfObject(), PdfName.XObject, "Im");
    }
}
