/*
 * Builds small PDFs in a per-instance temporary directory and checks two things against them: the
 * keyed report of PdfSuspectFinder.SuspectCheck, and the text that iText's PdfTextExtractor pulls
 * out of pages. FormPdf writes a one-page form whose text-field widgets each store a /V value and
 * carry a normal appearance stream that may draw different text. The report tests compare the
 * resulting dictionary entries verbatim. The last test writes page content directly, once with a
 * remapped simple font and once with an embedded Type0 font inside a form XObject, and reads it
 * back with SimpleTextExtractionStrategy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using iText.Forms;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Xobject;
using iText.Layout.Element;
using Xunit;

namespace TalriTro.Tests
{
    /// <summary>PdfSuspectFinder.SuspectCheck and the text extraction under it.</summary>
    public class TamperCheckTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh directory;
        /// Dispose deletes it recursively together with every generated file.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("tamper-tests").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A standard, non-embedded Type1 font dictionary, used as the F resource both in widget
        /// appearance streams and in page content.
        /// </summary>
        private static PdfDictionary Helvetica()
        {
            PdfDictionary font = new PdfDictionary();
            font.Put(PdfName.Type, PdfName.Font);
            font.Put(PdfName.Subtype, new PdfName("Type1"));
            font.Put(new PdfName("BaseFont"), new PdfName("Helvetica"));
            return font;
        }

        /// <summary>A one-page PDF with text fields (name, value, the text its widget appearance shows).</summary>
        private string FormPdf(params (string Name, string Value, string Shown)[] fields)
        {
            // A Guid file name lets one test produce several PDFs in the same directory without
            // collisions.
            string path = Path.Combine(dir, Guid.NewGuid() + ".pdf");
            PdfDocument doc = new PdfDocument(new PdfWriter(path));
            PdfPage page = doc.AddNewPage(new Rectangle(595, 842));
            // Passing true creates the form when the new document has none, so the widgets below
            // can be appended to its Fields array.
            PdfAcroForm form = PdfAcroForm.GetAcroForm(doc, true);
            for (int i = 0; i < fields.Length; i++)
            {
                PdfFormXObject appearance = new PdfFormXObject(new Rectangle(200, 20));
                PdfName font = appearance.GetResources().AddResource(Helvetica(), PdfName.Font, "F");
                // Shown is pasted into a PDF literal string without escaping and encoded as ASCII,
                // so it must be plain ASCII without parentheses or backslashes; the /Tx
                // marked-content wrapper matches what a filled text field's appearance looks like.
                appearance.GetPdfObject().SetData(Encoding.ASCII.GetBytes(
                    "/Tx BMC q BT " + font + " 12 Tf 2 5 Td (" + fields[i].Shown + ") Tj ET Q EMC"));
                // Fields step 40 points down the page, with field 0 at y=700 and field 1 at 660,
                // so the 20-point-high boxes never overlap.
                PdfWidgetAnnotation widget = new PdfWidgetAnnotation(new Rectangle(50, 700 - 40 * i, 200, 20));
                // Each widget dictionary doubles as its field: FT, T and V sit on the same object,
                // and V is independent of whatever the appearance stream draws.
                widget.GetPdfObject().Put(PdfName.FT, PdfName.Tx);
                widget.GetPdfObject().Put(PdfName.T, new PdfString(fields[i].Name));
                widget.GetPdfObject().Put(PdfName.V, new PdfString(fields[i].Value));
                widget.SetNormalAppearance(appearance.GetPdfObject());
                page.AddAnnotation(widget);
                form.GetPdfObject().GetAsArray(PdfName.Fields).Add(widget.GetPdfObject());
            }
            doc.Close();
            return path;
        }

        [Fact]
        public void SuspectCheckReportsTextFieldWhoseAppearanceShowsAnotherValue()
        {
            // The amount field stores 100 while its appearance draws 900, so exactly one
            // disagreeing field exists.
            string pdf = FormPdf(("buyer", "Nguyen Van A", "Nguyen Van A"), ("amount", "100", "900"));

            Dictionary<PDFSuspectType, string> suspects = PdfSuspectFinder.SuspectCheck(pdf);

            // Only the mismatching field appears, with its stored value and the drawn text; the
            // agreeing buyer field is left out of the Replace entry.
            Assert.Equal("Total: 1 pages\n\tSigField: 'amount' actualvalue: '100' values: [\"900\"\n", suspects[PDFSuspectType.Replace]);
        }

        [Fact]
        public void AgreeingFieldsLeaveOnlyTheHiddenStringChecksReporting()
        {
            // The appearance draws 100 padded with spaces, which must still count as agreeing with
            // the stored value.
            string pdf = FormPdf(("buyer", "Nguyen Van A", "Nguyen Van A"), ("amount", "100", " 100 "));

            Dictionary<PDFSuspectType, string> suspects = PdfSuspectFinder.SuspectCheck(pdf);

            Assert.False(suspects.ContainsKey(PDFSuspectType.Replace));
            // With no Replace entry, exactly the two hidden-string entries remain, and their
            // messages are compared word for word.
            Assert.Equal(2, suspects.Count);
            Assert.Equal("HideReplace: Hidden string 19865 is not in this source.", suspects[PDFSuspectType.HideAndReplace]);
            Assert.Equal("Hide: Hidden string 19884 is not in this source.", suspects[PDFSuspectType.Hide]);
        }

        [Fact]
        public void SuspectCheckOfNotAPdfThrows()
        {
            string path = Path.Combine(dir, "note.txt");
            File.WriteAllText(path, "not a pdf");

            // Assert.Throws matches the exact type, so SuspectCheck must raise a plain Exception,
            // not a subclass, when the file cannot be opened as a PDF.
            Exception e = Assert.Throws<Exception>(() => PdfSuspectFinder.SuspectCheck(path));

            Assert.StartsWith("Util Exception: ", e.Message);
        }

        [Fact]
        public void GetTextFromPageDecodesSimpleAndType0FontText()
        {
            string path = Path.Combine(dir, "text.pdf");
            PdfDocument doc = new PdfDocument(new PdfWriter(path));
            PdfPage page = doc.AddNewPage(new Rectangle(595, 842));
            PdfDictionary font = Helvetica();
            PdfDictionary encoding = new PdfDictionary();
            encoding.Put(new PdfName("BaseEncoding"), new PdfName("WinAnsiEncoding"));
            // The Differences array remaps code 128 to ecircumflex, so byte 0x80 in the content
            // must decode as ê rather than through the base encoding.
            encoding.Put(new PdfName("Differences"), new PdfArray(new PdfObject[] { new PdfNumber(128), new PdfName("ecircumflex") }));
            font.Put(new PdfName("Encoding"), encoding);
            PdfName name = page.GetResources().AddResource(font, PdfName.Font, "F");
            // Latin1 turns each char into one byte of the same value, so \x80 and \xe9 reach the
            // stream as single bytes. In the TJ array, the small 120 adjustment joins "Ph" and
            // "ê", while -900 opens a gap wide enough to be read as a space; together with the 0
            // -20 Td line move, this gives "Tiên été\nPhê B".
            page.NewContentStreamAfter().SetData(Encoding.Latin1.GetBytes(
                "BT " + name + " 12 Tf 72 700 Td (Ti\x80n) Tj ( \xe9t\xe9) Tj 0 -20 Td [(Ph) 120 (\x80) -900 (B)] TJ ET"));
            // The second page shows the embedded `times` font (Type0, Identity-H) in a form XObject laid out by the layout engine.
            PdfPage second = doc.AddNewPage(new Rectangle(595, 842));
            PdfFormXObject box = new PdfFormXObject(new Rectangle(300, 60));
            // Identity-H writes glyph ids instead of character codes, so extraction depends on the
            // embedded font's Unicode mapping to recover the Vietnamese diacritics.
            PdfFont times = PdfFontFactory.CreateFont(TalriTro.Properties.Resources.times, "Identity-H", PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
            new iText.Layout.Canvas(new PdfCanvas(box, doc), new Rectangle(300, 60)).Add(new Paragraph("Chữ ký số: Nguyễn Văn Ánh").SetFont(times));
            // The text sits only inside the XObject drawn by Do after a translation, so the
            // extractor must descend into form XObjects to find it.
            second.NewContentStreamAfter().SetData(Encoding.ASCII.GetBytes("q 1 0 0 1 72 700 cm " + second.GetResources().AddResource(box.GetPdfObject(), PdfName.XObject, "Fm") + " Do Q"));
            doc.Close();

            PdfDocument read = new PdfDocument(new PdfReader(path));
            string simple = PdfTextExtractor.GetTextFromPage(read.GetPage(1), new SimpleTextExtractionStrategy());
            string type0 = PdfTextExtractor.GetTextFromPage(read.GetPage(2), new SimpleTextExtractionStrategy());
            read.Close();

            Assert.Equal("Tiên été\nPhê B", simple);
            Assert.Equal("Chữ ký số: Nguyễn Văn Ánh", type0);
        }
    }
}
