/*
 * Scans a PDF file for three kinds of suspect structure and returns a dictionary from suspect type
 * to an HTML-fragment message written in Czech. SuspectCheck opens the same path three times, with
 * a CompressedObjectReader, a FormReader and a HiddenTextExtractor. It runs one check per reader
 * through RunCheck, so an exception in one check becomes a recorded message and the remaining
 * checks still run. Each non-empty result collection is then turned into report text, the readers
 * are disposed in reverse order of creation, and any exception escaping the whole process is
 * rethrown with a Czech prefix. An empty dictionary means no check found anything and none failed.
 */
using iText.IO.Source;
using iText.Kernel.Pdf;
using Lookup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalriTro
{
    /// <summary>
    /// The main class.
    /// </summary>
    public class PdfSuspectFinder
    {
        /// <summary>
        /// Returns the list already stored under key, or stores a new empty list first, so items
        /// added by the caller always land in the dictionary.
        /// </summary>
        private static List<int> GetOrCreateList(Dictionary<int, List<int>> dict, int key)
        {
            if (dict.ContainsKey(key))
                return dict[key];
            var list = new List<int>();
            dict[key] = list;
            return list;
        }

        /// <summary>
        /// Runs one check; if it throws, the exception message is formatted into a type-specific
        /// template and added to memo under that type. Checks run after a failing one are
        /// unaffected.
        /// </summary>
        private static void RunCheck(Dictionary<PDFSuspectType, string> memo, PDFSuspectType type, Action action)
        {
            try
            {
                action();
            }
            catch(Exception e)
            {
                // Fallback template for any type without its own case below.
                var template = "Problém PDF souboru ({0})";

                switch(type)
                {
                    case PDFSuspectType.ReferenceToPage0:
                        template = "Problém PDF souboru - nepovolený odkaz placeholderu na stranu č. 0 ({0})";
                        break;
                    case PDFSuspectType.ReferencesMananyDifferentDocs:
                        template = "Problém PDF souboru - nepovolená vazba na odlišné dokumenty pro více než stránek, než je povoleno ({0})";
                        break;
                    case PDFSuspectType.TooManySignatures:
                        template = "Problém PDF souboru - soubor je signován více než povolenými podpisy ({0})";
                        break;
                }

                string msg = string.Format(template, e.Message);
                // Add throws if the type already has an entry; SuspectCheck starts with an empty
                // memo and runs each type only once.
                memo.Add(type, msg);
            }
        }


        /// <summary>
        /// 
        /// The main method.
        /// 
        /// Returns 3 types of suspect:
        /// - TooManySignatures
        /// - ReferenceToPage0
        /// - ReferencesMananyDifferentDocs
        /// 
        /// </summary>
        /// <param name="pdf"></param>
        /// <returns></returns>

        public static Dictionary<PDFSuspectType, String> SuspectCheck(string pdf)
        {
            // The outer try converts every failure, including ones from opening or disposing the
            // readers, into a single wrapped exception.
            try
            {
                var memo = new Dictionary<PDFSuspectType, String>();

                CompressedObjectReader xref = null;
                try {
                    // Each reader gets its own source over the same file path, so the three can
                    // read independently.
                    xref = new CompressedObjectReader(new RandomAccessSourceFactory().CreateBestSource(pdf), new ReaderProperties());
                    FormReader forms = null;
                    try
                    {
                        forms = new FormReader(new RandomAccessSourceFactory().CreateBestSource(pdf), new ReaderProperties());
                        HiddenTextExtractor images = null;
                        try
                        {
                            images = new HiddenTextExtractor(new RandomAccessSourceFactory().CreateBestSource(pdf), new ReaderProperties());
                            // Maps a revision number to the object numbers found with that
                            // revision repeated.
                            var duplicateRevisions = new Dictionary<int, List<int>>();

                            RunCheck(memo, PDFSuspectType.TooManySignatures, delegate
                            {
                                foreach (var kv in xref.ReadCompressedObjects())
                                {
                                    var objectNr = kv.Key;
                                    var trailers = kv.Value;
                                    // Only objects with at least five trailers are examined.
                                    if (trailers.Count > 4)
                                    {
                                        // Sorting puts equal revision numbers next to each other,
                                        // so a single pass comparing neighbours finds repeats.
                                        var sameRevNrs =
                                            trailers.Select(x => x.RevisionNumber)
                                                .OrderBy(x => x)
                                                .ToList();
                                        int lastNr = -1;
                                        foreach (var revNr in sameRevNrs)
                                        {
                                            // Each adjacent equal pair adds the object once:
                                            // revisions 1,2,2,2,3 add the object number to the
                                            // list for 2 twice.
                                            if (lastNr == revNr)
                                            {
                                                var list = GetOrCreateList(duplicateRevisions, revNr);
                                                list.Add(objectNr);
                                            }
                                            lastNr = revNr;
                                        }
                                    }
                                }
                            });


                            // Keyed by the entry key from the form reader; holds fields whose
                            // widgets disagree.
                            var changedFields = new Dictionary<string, FormField<String>>();

                            RunCheck(memo, PDFSuspectType.ReferencesMananyDifferentDocs, delegate
                            {
                                foreach (var kv in forms.c4a699cb87c64151046e662dc96828487()) {
                                    FormField<string> field = kv.Value;
                                    ISet<string> widgets = field.WidgetValues;
                                    IEnumerator<string> widgetEnumerator = widgets.GetEnumerator();
                                    // Takes an arbitrary first element of the set, or null when it
                                    // is empty.
                                    String valueOfFirstWidget = widgetEnumerator.MoveNext() ? widgetEnumerator.Current : null;
                                    // Flags a field when its widgets hold two or more distinct
                                    // values, or exactly one that differs from ActualValue after
                                    // trimming; actual " A " with widget "A" is not flagged. A
                                    // null ActualValue throws here and RunCheck records it.
                                    if (widgets.Count > 1 || widgets.Count == 1 && !field.ActualValue.Trim().Equals(valueOfFirstWidget.Trim()))
                                        changedFields[kv.Key] = field;
                                }
                            });

                            var textImages = new Dictionary<int, List<ImageOccurrence>>();

                            RunCheck(memo, PDFSuspectType.ReferenceToPage0, delegate
                            {
                                foreach (var kv in images.ExtractHiddenTexts())
                                {
                                    var xobjMapped = kv.Value;
                                    // Keeps only occurrences whose XObject has an indirect
                                    // reference and whose text is not blank, since the report
                                    // later prints that reference.
                                    var filtered = xobjMapped.Where(x => x.Xobject.GetPdfObject().GetIndirectReference() != null && x.Text.Trim().Length > 0).ToList();
                                    if (filtered.Count > 0)
                                        textImages[kv.Key] = filtered;
                                }
                            });

                            // A result found here overwrites any error message RunCheck stored for
                            // the same type, even if the check threw partway through.
                            if (duplicateRevisions.Count > 0)
                            {
                                var sb = new StringBuilder();
                                sb.Append("Nalezeno ").Append(duplicateRevisions.Count).Append(" nepovolených odkazů na text, musí jich být 0: <br>");
                                foreach (var kv in duplicateRevisions)
                                {
                                    var key = kv.Key;
                                    sb.Append("<br>");
                                    sb.Append(" Revize dokumentu - " + key + ": <br>");
                                    // The counter only decides whether a comma goes before the
                                    // next item, so none precedes the first.
                                    int last = 0;
                                    foreach (var kv2 in kv.Value)
                                    {
                                        sb.Append(last != 0 ? ", " : "");
                                        sb.Append(kv2);
                                        last++;
                                    }
                                    sb.Append(")");
                                }
                                memo[PDFSuspectType.TooManySignatures] = sb.ToString();
                            }
                            if (changedFields.Count > 0)
                            {
                                var sb = new StringBuilder();
                                sb.Append("Nalezeno ").Append(changedFields.Count).Append(" odkazů na více než dokumenty, musí jich být 0<br>");
                                foreach (var kv in changedFields)
                                {
                                    var valObj = kv.Value;
                                    sb.Append("<br>");
                                    // Keys, actual values and widget values are passed through
                                    // sanitizeClean because the message is HTML text.
                                    sb.Append(" Pro stránku [" + sanitizeClean(kv.Key) + "] odkaz byl na [" + sanitizeClean(valObj.ActualValue) + "] a ostatní widgety byly: ");

                                    int last = 0;
                                    foreach (var val2 in valObj.WidgetValues)
                                    {
                                        sb.Append(last != 0 ? ", " : "");
                                        sb.Append('"').Append(sanitizeClean(val2)).Append('"');
                                        last++;
                                    }
                                    sb.Append(")");
                                }
                                memo[PDFSuspectType.ReferencesMananyDifferentDocs] = sb.ToString();
                            }

                            // The count is of dictionary keys, while the loop below lists every
                            // kept occurrence across all keys.
                            if(textImages.Count > 0)
                            {
                                var sb = new StringBuilder();

                                sb.Append("Nalezeno ").Append(textImages.Count).Append(" nepovolených odkazů na placeholder podpis, musí jich být 0<br>");
                                foreach (var a in textImages.Values.SelectMany(x => x))
                                {
                                    sb.Append("<br>");
                                    var p = a.Xobject.GetPdfObject().GetIndirectReference();
                                    // Prints the reference in the "objNumber genNumber R" form of
                                    // a PDF indirect reference.
                                    sb.Append(" Podpis byl umístěn na stránce: ").Append(a.Page).Append(" a odkaz byl: ").Append(p.GetObjNumber()).Append(" ").Append(p.GetGenNumber()).Append(" R - text podpisu byl: ").Append(sanitizeClean(a.Text)).Append("");
                                }

                                memo[PDFSuspectType.ReferenceToPage0] = sb.ToString();
                            }
                        }
                        finally {
                            // Disposed innermost first, so each reader is released even if an
                            // earlier dispose or a check throws.
                            if (images != null)
                                ((IDisposable)images).Dispose();
                        }
                    }
                    finally {
                        if (forms != null)
                            ((IDisposable)forms).Dispose();
                    }
                }
                finally
                {
                    if (xref != null)
                        ((IDisposable)xref).Dispose();
                }
                // Returned only when all three readers were created and disposed without an
                // exception escaping.
                return memo;
            }
            catch (iText.Kernel.Exceptions.BadPasswordException e)
            {
                // A wrong or missing password is wrapped the same way as any other failure, with
                // the original kept as the inner exception.
                throw new Exception("Chyba při zpracovávání souboru - " + e.Message, e);
            }
            catch (Exception e)
            {
                throw new Exception("Chyba při zpracovávání souboru - " + e.Message, e);
            }
        }

        /// <summary>
        /// Escapes angle brackets and turns newlines into &lt;br&gt; so text from the PDF shows
        /// literally inside the HTML report; null is returned unchanged.
        /// </summary>
        private static String sanitizeClean(String str)
        {
            if(str != null)
                return str.Replace("<" , "&lt;").Replace(">", "&gt;").Replace("\n", "<br>");
            
            return str;
        }
    }
}
