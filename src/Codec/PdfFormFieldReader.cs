/*
 * Opens a PDF from a random-access source and, for each text form field, records its stored value
 * next to the text drawn in its widgets' normal appearance streams. The constructor holds one
 * PdfDocument for the object's lifetime, ReadFormFields reads from it through
 * ExtractAppearanceText, and Dispose closes it, so Dispose must come last.
 */
using System;
using System.Text;
using System.Collections.Generic;
using iText.Forms;
using iText.Kernel.Pdf;
using iText.Forms.Fields;
using iText.Kernel.Pdf.Annot;
using iText.IO.Source;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Canvas.Parser;

namespace Codec
{
    class PdfFormFieldReader : IDisposable
    {
        private PdfDocument document;

        public PdfFormFieldReader(IRandomAccessSource source, ReaderProperties properties)
        {
            PdfReader reader = new PdfReader(source, properties);
            // Lets iText open files whose owner password restricts permissions, without that
            // password being supplied.
            reader.SetUnethicalReading(true);
            document = new PdfDocument(reader);
        }

        public void Dispose()
        {
            document.Close();
        }

        public Dictionary<string, FieldSnapshot<string>> ReadFormFields()
        {
            Dictionary<string, FieldSnapshot<string>> result = new Dictionary<string, FieldSnapshot<string>>();
            // Passing false means no AcroForm is created when the document has none; form is then
            // null and an empty dictionary is returned.
            PdfAcroForm form = PdfAcroForm.GetAcroForm(document, false);
            if (form != null)
            {
                foreach (KeyValuePair<string, PdfFormField> entry in form.GetFormFields())
                {
                    string name = entry.Key;
                    // Button, choice and signature fields give null here and are skipped.
                    PdfTextFormField textField = entry.Value as PdfTextFormField;
                    if (textField != null)
                    {
                        string value = textField.GetValueAsString();
                        // A set, so widgets that draw identical text collapse to one entry; two
                        // widgets both showing "A" yield {"A"}.
                        ISet<string> appearanceTexts = new HashSet<string>();
                        foreach (PdfWidgetAnnotation widget in textField.GetWidgets())
                        {
                            // A normal appearance can be a dictionary of state streams rather than
                            // a single stream; such widgets add nothing.
                            PdfStream appearance = widget.GetNormalAppearanceObject() as PdfStream;
                            if (appearance != null)
                            {
                                string text = ExtractAppearanceText(appearance);
                                appearanceTexts.Add(text);
                            }
                        }
                        result[name] = new FieldSnapshot<string>(
                            name, value, appearanceTexts
                        );
                    }
                }
            }
            return result;
        }

        private string ExtractAppearanceText(PdfStream appearance)
        {
            PdfDictionary resourcesDictionary = appearance.GetAsDictionary(PdfName.Resources);
            // Falls back to empty resources when the stream carries none, so ProcessContent always
            // gets a non-null resources object.
            PdfResources resources = (resourcesDictionary != null) ? new PdfResources(resourcesDictionary) : new PdfResources();
            SimpleTextExtractionStrategy strategy = new SimpleTextExtractionStrategy();
            new PdfCanvasProcessor(strategy).ProcessContent(
                appearance.GetBytes(), resources
            );
            return strategy.GetResultantText();
        }
    }
}
