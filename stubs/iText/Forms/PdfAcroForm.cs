// Part of our stand-in for iText 7.2 (iText.Forms), which is not available here: our own code, written from its callers.
using System.Collections.Generic;
using iText.Forms.Fields;
using iText.Kernel.Pdf;

namespace iText.Forms
{
    /// <summary>The interactive form (/AcroForm of the catalog).</summary>
    public class PdfAcroForm
    {
        private readonly PdfDictionary pdfObject;

        private PdfAcroForm(PdfDictionary pdfObject)
        {
            this.pdfObject = pdfObject;
        }

        /// <summary>The document's form; null when it has none, unless createIfNotExist adds an empty one.</summary>
        public static PdfAcroForm GetAcroForm(PdfDocument document, bool createIfNotExist)
        {
            PdfDictionary catalog = document.GetCatalog().GetPdfObject();
            PdfDictionary form = catalog.GetAsDictionary(PdfName.AcroForm);
            if (form == null && createIfNotExist)
            {
                form = new PdfDictionary();
                form.Put(PdfName.Fields, new PdfArray());
                catalog.Put(PdfName.AcroForm, form.MakeIndirect(document));
            }
            return form == null ? null : new PdfAcroForm(form);
        }

        public PdfDictionary GetPdfObject() => pdfObject;

        /// <summary>Every terminal field by its fully qualified name (PdfTextFormField for /Tx fields).</summary>
        public IDictionary<string, PdfFormField> GetFormFields()
        {
            Dictionary<string, PdfFormField> fields = new Dictionary<string, PdfFormField>();
            PdfArray roots = pdfObject.GetAsArray(PdfName.Fields);
            for (int i = 0; roots != null && i < roots.Size(); i++)
            {
                Collect(roots.GetAsDictionary(i), null, fields, 0);
            }
            return fields;
        }

        private static void Collect(PdfDictionary field, string parentName, Dictionary<string, PdfFormField> fields, int depth)
        {
            if (field == null || depth > 32)
            {
                return;
            }
            PdfString partial = field.GetAsString(PdfName.T);
            string name = partial == null ? parentName : parentName == null ? partial.ToUnicodeString() : parentName + "." + partial.ToUnicodeString();
            bool hasChildFields = false;
            PdfArray kids = field.GetAsArray(PdfName.Kids);
            for (int i = 0; kids != null && i < kids.Size(); i++)
            {
                if (kids.GetAsDictionary(i)?.ContainsKey(PdfName.T) == true)
                {
                    hasChildFields = true;
                    Collect(kids.GetAsDictionary(i), name, fields, depth + 1);
                }
            }
            if (!hasChildFields && name != null && !fields.ContainsKey(name))
            {
                fields[name] = PdfName.Tx.Equals(PdfFormField.GetInherited(field, PdfName.FT)) ? new PdfTextFormField(field) : new PdfFormField(field);
            }
        }

        /// <summary>The field with this fully qualified name, or null.</summary>
        public PdfFormField GetField(string fieldName) => GetFormFields().TryGetValue(fieldName, out PdfFormField field) ? field : null;
    }
}
