/*
 * Tests the PDF reading side: IsPDF file sniffing, GetPageSize on files written here with iText
 * and on a prepared fixture file, append-mode stamping, and the Codec form-field reader. Each test
 * gets a new class instance, so each test has its own temporary directory, which Dispose deletes.
 * WritePdf and WriteForm build their inputs in that directory. Signer wraps a path in a PdfSigner
 * whose output path is fixed. AssertSize compares width and height as one pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Codec;
using iText.Forms;
using iText.IO.Source;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using Xunit;

namespace TalriTro.Tests
{
    /// <summary>Reading and writing PDF files (the stand-in's core) through PdfSigner and the Codec readers.</summary>
    public class PdfCoreTests : IDisposable
    {
        // Made once with Debian's qpdf (--object-streams=generate: xref stream, object stream) and mutool
        // (an incremental update with its own xref stream that sets page 1's MediaBox to 300 x 400). Page 2 has
        // /Rotate -90 and a MediaBox of 200 x 100; page 1 first inherited 595 x 842 from the page tree.
        private static readonly string Updated = DataFile("objstm-update.pdf");

        /// <summary>
        /// Created once per class instance. The helpers reuse fixed file names inside it, so a
        /// second WritePdf call in the same test overwrites the first file.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("pdfcore").FullName;

        private static string DataFile(string name, [CallerFilePath] string source = "")
        {
            // CallerFilePath gives the compile-time path of this source file, so the data folder
            // is found next to the test source rather than next to the build output. Running the
            // tests therefore needs the source tree on disk.
            return Path.Combine(Path.GetDirectoryName(source), "data", name);
        }

        public void Dispose()
        {
            // The recursive delete removes every file the test wrote, including the signer's
            // output.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A self-signed EC certificate, valid from a day before to a day after the time the class
        /// is first used. It is static, so every test shares one key.
        /// </summary>
        private static readonly X509Certificate2 Certificate = new CertificateRequest("CN=Test", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        private PdfSigner Signer(string input)
        {
            // The output path is always signed.pdf in the test directory. These tests only read
            // page sizes through the signer.
            return Licensed.Create<PdfSigner>(input, Path.Combine(dir, "signed.pdf"), Certificate);
        }

        /// <summary>A PDF written by the stand-in with A4 pages turned by the given angles.</summary>
        private string WritePdf(params int[] rotations)
        {
            // The name is fixed, so each call replaces the previous file.
            string path = Path.Combine(dir, "written.pdf");
            using (PdfDocument document = new PdfDocument(new PdfWriter(path)))
            {
                foreach (int rotation in rotations)
                {
                    // Each angle is written as given into the page's /Rotate entry. This lets a
                    // test pass an angle outside 0 to 359, such as 450.
                    document.AddNewPage(new Rectangle(595, 842)).GetPdfObject().Put(PdfName.Rotate, new PdfNumber(rotation));
                }
            }
            return path;
        }

        private static void AssertSize(float width, float height, Rectangle size)
        {
            // Comparing both sides as one array makes a failure show width and height together.
            Assert.Equal(new[] { width, height }, new[] { size.GetWidth(), size.GetHeight() });
        }

        [Fact]
        public void IsPdfAcceptsPdfFilesOnly()
        {
            string text = Path.Combine(dir, "note.txt");
            File.WriteAllText(text, "not a PDF file");
            Assert.True(PdfSigner.IsPDF(WritePdf(0)));
            // The fixture holds an xref stream, an object stream and an incremental update, so
            // sniffing must not depend on a classic xref table.
            Assert.True(PdfSigner.IsPDF(Updated));
            Assert.False(PdfSigner.IsPDF(text));
            // A missing path must give false rather than an exception.
            Assert.False(PdfSigner.IsPDF(Path.Combine(dir, "missing.pdf")));
        }

        [Fact]
        public void GetPageSizeSwapsSidesOfTurnedPagesAndClampsThePageNumber()
        {
            // Page 2 carries /Rotate 450, which is 90 modulo 360. Its 595 x 842 box should
            // therefore be reported with the sides swapped.
            PdfSigner signer = Signer(WritePdf(0, 450));
            // Page number 0 is below the range and yields page 1, which is upright.
            AssertSize(595, 842, signer.GetPageSize(0));
            AssertSize(842, 595, signer.GetPageSize(2));
            // Page 7 is past the last page, so it is clamped to page 2, the turned one.
            AssertSize(842, 595, signer.GetPageSize(7));
        }

        [Fact]
        public void GetPageSizeReadsXrefStreamsObjectStreamsAndUpdates()
        {
            PdfSigner signer = Signer(Updated);
            // 300 x 400 comes from the appended update, not from the 595 x 842 inherited in the
            // original body. The reader must therefore let the newest cross-reference section win.
            AssertSize(300, 400, signer.GetPageSize(1));
            // A 200 x 100 box with /Rotate -90 reads as 100 x 200. A negative quarter turn also
            // swaps the sides.
            AssertSize(100, 200, signer.GetPageSize(2));
        }

        [Fact]
        public void GetPageSizeOfMissingFileThrows()
        {
            // The lambda covers both creating the signer and reading the size. The test only
            // requires that a missing file surfaces as FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => Signer(Path.Combine(dir, "missing.pdf")).GetPageSize(1));
        }

        [Fact]
        public void AppendModeKeepsTheOriginalAndAddsItsChanges()
        {
            string original = WritePdf(0);
            string updated = Path.Combine(dir, "updated.pdf");
            // UseAppendMode writes the changes as an incremental update after the unchanged
            // original bytes.
            using (PdfDocument document = new PdfDocument(new PdfReader(original), new PdfWriter(updated), new StampingProperties().UseAppendMode()))
            {
                // Page 1's MediaBox is replaced and a second page is added, both only in the
                // appended section.
                document.GetPage(1).GetPdfObject().Put(PdfName.MediaBox, new PdfArray(new Rectangle(500, 700)));
                document.AddNewPage(new Rectangle(200, 300));
            }
            byte[] before = File.ReadAllBytes(original);
            // The original file must be an exact byte prefix of the updated one.
            Assert.Equal(before, File.ReadAllBytes(updated).Take(before.Length));
            PdfSigner signer = Signer(updated);
            // Reading 500 x 700 and the new page 2 proves that GetPageSize follows the appended
            // xref.
            AssertSize(500, 700, signer.GetPageSize(1));
            AssertSize(200, 300, signer.GetPageSize(2));
        }

        /// <summary>A merged text field/widget, a text field with a widget kid under a parent, and a check box.</summary>
        private string WriteForm()
        {
            string path = Path.Combine(dir, "form.pdf");
            using (PdfDocument document = new PdfDocument(new PdfWriter(path)))
            {
                PdfPage page = document.AddNewPage(new Rectangle(595, 842));
                // Passing true creates the AcroForm with a /Fields array. The three fields are
                // added to that array directly, without iText's field helpers.
                PdfArray fields = PdfAcroForm.GetAcroForm(document, true).GetPdfObject().GetAsArray(PdfName.Fields);
                // "city" is a merged field: the widget dictionary itself carries /T, /FT and /V.
                // Its shown text differs from /V so the test can tell the two apart.
                PdfDictionary city = Widget(page, "Hai Phong");
                city.Put(PdfName.T, new PdfString("city"));
                city.Put(PdfName.FT, PdfName.Tx);
                city.Put(PdfName.V, new PdfString("Hà Nội"));
                // "person" is a nonterminal parent holding /FT and /V. Its kid "name" has only /T
                // and a widget, so the reader must inherit the type and value and build the dotted
                // name.
                PdfDictionary person = new PdfDictionary();
                person.Put(PdfName.T, new PdfString("person"));
                PdfDictionary name = new PdfDictionary();
                name.Put(PdfName.T, new PdfString("name"));
                name.Put(PdfName.Parent, person.MakeIndirect(document));
                name.Put(PdfName.Kids, new PdfArray(new PdfObject[] { Widget(page, "Nguyen Van A") }));
                person.Put(PdfName.FT, PdfName.Tx);
                person.Put(PdfName.V, new PdfString("Nguyen Van A"));
                person.Put(PdfName.Kids, new PdfArray(new PdfObject[] { name.MakeIndirect(document) }));
                // The check box is a Btn field and is expected to be absent from the text-field
                // results.
                PdfDictionary agree = Widget(page, "Yes");
                agree.Put(PdfName.T, new PdfString("agree"));
                agree.Put(PdfName.FT, new PdfName("Btn"));
                // Only top-level fields go into /Fields. The "name" kid is reached through
                // person's /Kids.
                fields.Add(city);
                fields.Add(person);
                fields.Add(agree);
            }
            return path;
        }

        private static PdfDictionary Widget(PdfPage page, string shown)
        {
            PdfDictionary font = new PdfDictionary();
            font.Put(PdfName.Type, PdfName.Font);
            font.Put(PdfName.Subtype, new PdfName("Type1"));
            font.Put(new PdfName("BaseFont"), new PdfName("Helvetica"));
            // The given text goes into a Tj string without escaping, so it must contain no
            // parentheses or backslashes.
            PdfStream appearance = new PdfStream(Encoding.ASCII.GetBytes("/Tx BMC BT /F1 10 Tf 2 4 Td (" + shown + ") Tj ET EMC"));
            appearance.Put(PdfName.BBox, new PdfArray(new Rectangle(150, 20)));
            PdfResources resources = new PdfResources();
            // The content stream names /F1, so this relies on the font being registered under that
            // name with the "F" prefix.
            resources.AddResource(font, PdfName.Font, "F");
            appearance.Put(PdfName.Resources, resources.GetPdfObject());
            // The rectangle is x, y, width, height, so every widget sits at the same spot. Its 150
            // x 20 size matches the appearance BBox.
            PdfWidgetAnnotation widget = new PdfWidgetAnnotation(new Rectangle(50, 700, 150, 20));
            widget.SetNormalAppearance(appearance);
            page.AddAnnotation(widget);
            return widget.GetPdfObject();
        }

        [Fact]
        public void ReadFormFieldsGivesTextFieldValuesAndTheirAppearanceTexts()
        {
            string path = WriteForm();
            Dictionary<string, FieldSnapshot<string>> fields;
            // The reader is disposed before the asserts, so the returned snapshots must stay
            // usable after it closes.
            using (PdfFormFieldReader reader = new PdfFormFieldReader(new RandomAccessSourceFactory().CreateBestSource(path), new ReaderProperties()))
            {
                fields = reader.ReadFormFields();
            }
            // Only the two text fields appear, and the kid is keyed by its full dotted name.
            Assert.Equal(new[] { "city", "person.name" }, fields.Keys.OrderBy(k => k));
            Assert.Equal("Hà Nội", fields["city"].ActualValue);
            // WidgetValues holds the text drawn by each widget's appearance, while ActualValue is
            // /V. For "city" they differ.
            Assert.Equal(new[] { "Hai Phong" }, fields["city"].WidgetValues);
            Assert.Equal("Nguyen Van A", fields["person.name"].ActualValue);
            Assert.Equal(new[] { "Nguyen Van A" }, fields["person.name"].WidgetValues);
        }
    }
}
