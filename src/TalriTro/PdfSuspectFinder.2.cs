/*
 * Scans a PDF file for signs of tampering and returns a map from suspect type to a readable
 * report. SuspectCheck opens the file through separate revision, form-field and XObject readers,
 * then runs three independent checks in turn: objects written more than once within one revision,
 * form fields whose widget values differ from the field value, and non-blank hidden texts in
 * indirectly referenced XObjects. Each check only collects findings, and the reports are built
 * afterwards. A check that throws records its exception message under its own type.
 */
using Codec;
using iText.Forms;
using iText.Forms.Fields;
using iText.IO.Source;
using iText.Kernel.Exceptions;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalriTro
{
    public class PdfSuspectFinder
    {

        public PdfSuspectFinder() { }

        /// <summary>
        /// Returns the list stored under key, first inserting a new empty one when the key is
        /// absent, so callers can Add to the result directly.
        /// </summary>
        private static List<int> GetOrCreateList(Dictionary<int, List<int>> dict, int key)
        {
            if (dict.ContainsKey(key))
                return dict[key];
            else
            {
                List<int> l = new List<int>();
                dict[key] = l;
                return l;
            }
        }

        /// <summary>
        /// Runs one check and turns any exception into a report entry under that check's type, so a
        /// failure in one check does not stop the others. Suspects.Add throws if the type is
        /// already present, so each type should be passed here at most once per dictionary.
        /// </summary>
        private static void RunCheck(Dictionary<PDFSuspectType, string> Suspects, PDFSuspectType type, System.Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                string txtMessage = "Unknown Issue: {0}";
                // Picks a prefix by type; any other type keeps the Unknown Issue prefix.
                switch (type)
                {
                    case PDFSuspectType.HideAndReplace: txtMessage = "HideReplace: {0}"; break;
                    case PDFSuspectType.Replace: txtMessage = "Replace: {0}"; break;
                    case PDFSuspectType.Hide: txtMessage = "Hide: {0}"; break;
                }
                var msg = string.Format(txtMessage, e.Message);
                Suspects.Add(type, msg);
            }
        }


        /// <summary>
        /// Makes line breaks visible so each report entry stays on one line. Backslashes are
        /// doubled first so an escaped newline stays distinct from text that already held a
        /// backslash followed by n. Null is returned unchanged.
        /// </summary>
        private static string EscapeLineBreaks(string text)
        {
            if (text != null)
            {
                text = text.Replace("\\", "\\\\")
                  .Replace("\n", "\\n")   // mostra o enter
                  .Replace("\r", "\\r");   // trata retorno carro
            }
            return text;
        }


        public static Dictionary<PDFSuspectType, string> SuspectCheck(string pdf)
        {
            try
            {
                Dictionary<PDFSuspectType, string> Suspects = new Dictionary<PDFSuspectType, string>();

                // Each reader gets its own random-access source created from the same path; all
                // three are disposed when the block ends.
                using (RevisionReader Revisions = new RevisionReader(new RandomAccessSourceFactory().CreateBestSource(pdf), new ReaderProperties()))
                using (PdfFormFieldReader Forms = new PdfFormFieldReader(new RandomAccessSourceFactory().CreateBestSource(pdf), new ReaderProperties()))
                using (XObjectReader XObjects = new XObjectReader(new RandomAccessSourceFactory().CreateBestSource(pdf), new ReaderProperties()))
                {
                    // Maps a revision number to the object numbers that appear more than once in
                    // that revision.
                    Dictionary<int, List<int>> DuplicateRevisions = new Dictionary<int, List<int>>();


                    RunCheck(Suspects, PDFSuspectType.HideAndReplace, () =>
                    {
                        foreach (var item in Revisions.FindObjectEntries())
                        {

                            int objectNr = item.Key;
                            List<Revision> values = item.Value;
                            // An object found only once can't be a duplicate.
                            if (values.Count > 1)
                            {
                                // Sorting puts equal revision numbers side by side, so a repeat is
                                // found by comparing with the previous one. For revisions [1, 2,
                                // 2, 3] the object is added once under revision 2; for [2, 2, 2]
                                // it is added twice.
                                List<int> revnrs = values.Select(a => a.RevNr).OrderBy(a => a).ToList<int>();
                                int lastnr = -1;

                                foreach (var nr in revnrs)
                                {
                                    if (lastnr == nr)
                                        GetOrCreateList(DuplicateRevisions, nr).Add(objectNr);
                                    lastnr = nr;
                                }

                            }
                        }
                    });


                    // Field name to snapshot, kept only for fields whose widgets show a value
                    // other than the field's own.
                    Dictionary<string, FieldSnapshot<string>> ChangedFields = new Dictionary<string, FieldSnapshot<string>>();

                    RunCheck(Suspects, PDFSuspectType.Replace, () =>
                    {
                        foreach (var item in Forms.ReadFormFields())
                        {
                            var field = item.Value;
                            var widgetValues = field.WidgetValues;
                            var v = widgetValues.GetEnumerator();
                            var firstvalue = v.MoveNext() ? v.Current : null;
                            // A field counts as changed when its widgets hold more than one value,
                            // or exactly one that differs from the actual value after trimming;
                            // firstvalue is only read in the one-value case, where MoveNext has
                            // succeeded.
                            Boolean changed = widgetValues.Count > 1 || (widgetValues.Count == 1 && !field.ActualValue.Trim().Equals(firstvalue.Trim()));
                            if (changed)
                                ChangedFields[item.Key] = field;
                        }
                    });

                    // Key from GetHiddenTexts to the occurrences kept for the report.
                    Dictionary<int, List<ImageOccurrence>> TextImages = new Dictionary<int, List<ImageOccurrence>>();


                    RunCheck(Suspects, PDFSuspectType.Hide, () =>
                    {
                        foreach (var item in XObjects.GetHiddenTexts())
                        {
                            var olist = item.Value;
                            // Only occurrences whose XObject has an indirect reference and whose
                            // text is not blank are kept; the report later reads that reference
                            // for the object and generation numbers.
                            var onlyWatermarks = olist.Where(f => f.Xobject.GetPdfObject().GetIndirectReference() != null && f.Text.Trim().Length > 0).ToList();
                            if (onlyWatermarks.Count > 0)
                            {
                                TextImages[item.Key] = onlyWatermarks;
                            }
                        }
                    });

                    // The indexer assignments below replace any error message RunCheck stored for
                    // the same type.
                    if (DuplicateRevisions.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        // The total counts revisions with repeated objects; each following line
                        // lists one revision and its object numbers, comma-separated.
                        sb.Append("Total: ").Append(DuplicateRevisions.Count).Append(" pages\n");
                        foreach (var item in DuplicateRevisions)
                        {
                            int pageRev = item.Key;
                            sb.Append('\t');
                            sb.Append("Revision: ").Append(pageRev)
                            .Append("\tpages: ");
                            int n = 0;
                            foreach (var item2 in item.Value)
                            {
                                sb.Append(n > 0 ? "," : "")
                                 .Append(item2);
                                n++;
                            }
                            sb.Append('\n');
                        }
                        Suspects[PDFSuspectType.HideAndReplace] = sb.ToString();
                    }

                    if (ChangedFields.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        // The total is the number of changed fields; each line shows the field
                        // name, its actual value and every widget value in quotes.
                        sb.Append("Total: ").Append(ChangedFields.Count).Append(" pages\n");
                        foreach (var item in ChangedFields)
                        {
                            var field = item.Value;
                            sb.Append('\t')
                            .Append("SigField: '").Append(EscapeLineBreaks(item.Key)).Append("' ")
                            .Append("actualvalue: '").Append(EscapeLineBreaks(field.ActualValue)).Append("' values: [");
                            int n = 0;
                            foreach (var item2 in field.WidgetValues)
                            {
                                sb.Append(n > 0 ? "," : "")
                                  .Append('"').Append(EscapeLineBreaks(item2)).Append('"');
                                n++;
                            }
                            sb.Append('\n');
                        }
                        Suspects[PDFSuspectType.Replace] = sb.ToString();
                    }

                    if (TextImages.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        // The total counts keys in TextImages, while one line is written per kept
                        // occurrence, so the two numbers can differ.
                        sb.Append("Total: ").Append(TextImages.Count).Append(" watermarks\n");
                        foreach (var t in TextImages.Values.SelectMany(f => f))
                        {
                            sb.Append('\t')
                            .Append("page: ").Append(t.Page).Append(" PDFObj: ")
                            .Append(t.Xobject.GetPdfObject().GetIndirectReference().GetObjNumber()).Append(' ')
                            .Append(t.Xobject.GetPdfObject().GetIndirectReference().GetGenNumber())
                            .Append(" text: '").Append(EscapeLineBreaks(t.Text)).Append("'\n");
                        }
                        Suspects[PDFSuspectType.Hide] = sb.ToString();
                    }
                }

                return Suspects;
            }
            catch (BadPasswordException ep)
            {
                // Password failures get their own prefix; the exception thrown here is not caught
                // by the next clause, since sibling catch clauses only handle exceptions from the
                // try block.
                throw new Exception("BadPasswordException: " + ep.Message, ep);
            }
            catch (Exception e)
            {
                // Every other failure, including one raised while opening the readers, is rethrown
                // with a prefix and the original as inner exception.
                throw new Exception("Util Exception: " + e.Message, e);
            }
        }
    }
}
