// Part of our stand-in for iText 7.2 (iText.Forms.Fields), which is not available here: our own code, written from its callers.
using System.Collections.Generic;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;

namespace iText.Forms.Fields
{
    public class PdfFormField
    {
        private readonly PdfDictionary pdfObject;

        internal PdfFormField(PdfDictionary pdfObject)
        {
            this.pdfObject = pdfObject;
        }

        public PdfDictionary GetPdfObject() => pdfObject;

        /// <summary>The value of an inheritable field entry (/FT, /V, /Ff, /DA) from the field or its ancestors.</summary>
        internal static PdfObject GetInherited(PdfDictionary field, PdfName key)
        {
            for (int depth = 0; field != null && depth < 32; depth++, field = field.GetAsDictionary(PdfName.Parent))
            {
                if (field.Get(key) is PdfObject value)
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>/V as text ("" when missing).</summary>
        public string GetValueAsString()
        {
            PdfObject value = GetInherited(pdfObject, PdfName.V);
            return value is PdfString text ? text.ToUnicodeString() : value is PdfName name ? name.GetValue() : value is PdfStream stream ? System.Text.Encoding.UTF8.GetString(stream.GetBytes()) : "";
        }

        /// <summary>The widgets: the field itself when merged with its widget, else its widget kids.</summary>
        public IList<PdfWidgetAnnotation> GetWidgets()
        {
            List<PdfWidgetAnnotation> widgets = new List<PdfWidgetAnnotation>();
            if (PdfName.Widget.Equals(pdfObject.GetAsName(PdfName.Subtype)))
            {
                widgets.Add(new PdfWidgetAnnotation(pdfObject));
            }
            PdfArray kids = pdfObject.GetAsArray(PdfName.Kids);
            for (int i = 0; kids != null && i < kids.Size(); i++)
            {
                PdfDictionary kid = kids.GetAsDictionary(i);
                if (kid != null && !kid.ContainsKey(PdfName.T))
                {
                    widgets.Add(new PdfWidgetAnnotation(kid));
                }
            }
            return widgets;
        }
    }

    public class PdfTextFormField : PdfFormField
    {
        internal PdfTextFormField(PdfDictionary pdfObject) : base(pdfObject)
        {
        }
    }
}
