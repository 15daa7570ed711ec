// Part of our stand-in for iText 7.2 (iText.Kernel.Font), which is not available here: our own code, written from its callers.
// A TrueType font program read from its bytes (head, hhea, OS/2, post, maxp, hmtx, cmap formats 4 and 12, name) and
// embedded whole as a Type0 / CIDFontType2 font with Identity-H: text is shown as 2-byte glyph ids, /W gives the widths
// of the glyphs used and a ToUnicode CMap maps them back to text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iText.Kernel.Exceptions;
using iText.Kernel.Pdf;

namespace iText.Kernel.Font
{
    public abstract class PdfFont
    {
        /// <summary>
        /// The callers ask for SetSubset(false), the whole font program embedded, which is what this stand-in always does
        /// (it does no subsetting).
        /// </summary>
        public void SetSubset(bool subset)
        {
        }

        /// <summary>Ascent and descent (negative) per unit of font size.</summary>
        internal abstract float Ascent { get; }

        internal abstract float Descent { get; }

        /// <summary>Advance width of the text in 1/1000 of the font size.</summary>
        internal abstract float GetWidth(string text);

        /// <summary>The bytes a text-showing operator takes for the text; the glyphs are recorded as used.</summary>
        internal abstract byte[] Encode(string text);

        /// <summary>The font dictionary, made indirect in the document on first use and kept up to date with the used glyphs.</summary>
        internal abstract PdfDictionary GetPdfObject(PdfDocument document);
    }

    public sealed class PdfFontFactory
    {
        /// <summary>
        /// Only two of iText's four strategies exist here: FORCE_NOT_EMBEDDED and
        /// PREFER_NOT_EMBEDDED are missing, and CreateFont never reads the strategy.
        /// </summary>
        public enum EmbeddingStrategy
        {
            FORCE_EMBEDDED,
            PREFER_EMBEDDED,
        }

        /// <summary>A TrueType program with the Identity-H encoding (the only one the callers use); it is always embedded.</summary>
        public static PdfFont CreateFont(byte[] fontProgram, string encoding, EmbeddingStrategy embeddingStrategy)
        {
            // Any encoding other than Identity-H throws here, whereas iText's factory also accepts
            // the other encodings it knows for a TrueType program.
            if (encoding != "Identity-H")
            {
                throw new PdfException("Only the Identity-H encoding is supported.");
            }
            return new PdfType0Font(fontProgram);
        }
    }

    internal sealed class PdfType0Font : PdfFont
    {
        private readonly byte[] program;
        private readonly Dictionary<string, int> tables = new Dictionary<string, int>();
        private readonly Dictionary<int, int> cmap = new Dictionary<int, int>();
        private readonly int[] advances;
        private readonly float unitsPerEm;
        private readonly short[] bbox = new short[4];
        private readonly short ascender, descender, capHeight;
        private readonly float italicAngle;
        private readonly bool fixedPitch;
        private readonly string fontName;
        // Used glyph id -> the text it stands for (kept in order for /W and the ToUnicode CMap).
        private readonly SortedDictionary<int, string> used = new SortedDictionary<int, string>();
        private PdfDictionary type0, cidFont;
        private PdfStream toUnicode;

        internal PdfType0Font(byte[] program)
        {
            this.program = program;
            if (program == null || program.Length < 12 || U32(0) != 0x00010000 && U32(0) != 0x74727565)
            {
                throw new PdfException("The font program is not a TrueType font.");
            }
            for (int i = 0, n = U16(4); i < n; i++)
            {
                tables[Encoding.ASCII.GetString(program, 12 + 16 * i, 4)] = (int)U32(12 + 16 * i + 8);
            }
            int head = Table("head"), hhea = Table("hhea");
            unitsPerEm = U16(head + 18);
            for (int i = 0; i < 4; i++)
            {
                bbox[i] = (short)U16(head + 36 + 2 * i);
            }
            ascender = (short)U16(hhea + 4);
            descender = (short)U16(hhea + 6);
            capHeight = ascender;
            if (tables.TryGetValue("OS/2", out int os2) && U16(os2) >= 2)
            {
                capHeight = (short)U16(os2 + 88);
            }
            if (tables.TryGetValue("post", out int post))
            {
                italicAngle = (int)U32(post + 4) / 65536f;
                fixedPitch = U32(post + 12) != 0;
            }
            advances = new int[U16(Table("maxp") + 4)];
            int metrics = U16(hhea + 34), hmtx = Table("hmtx");
            for (int g = 0; g < advances.Length; g++)
            {
                advances[g] = U16(hmtx + 4 * Math.Min(g, metrics - 1));
            }
            ReadCmap(Table("cmap"));
            fontName = ReadName() ?? "TrueTypeFont";
        }

        // The top of the font's bounding box: tall enough for capitals with Vietnamese marks above them.
        internal override float Ascent => Math.Max(ascender, bbox[3]) / unitsPerEm;

        internal override float Descent => descender / unitsPerEm;

        internal override float GetWidth(string text)
        {
            float width = 0;
            for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
            {
                width += Width(Gid(char.ConvertToUtf32(text, i)));
            }
            return width;
        }

        internal override byte[] Encode(string text)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
            {
                int cp = char.ConvertToUtf32(text, i), gid = Gid(cp);
                used.TryAdd(gid, char.ConvertFromUtf32(cp));
                bytes.Add((byte)(gid >> 8));
                bytes.Add((byte)gid);
            }
            Update();
            return bytes.ToArray();
        }

        internal override PdfDictionary GetPdfObject(PdfDocument document)
        {
            if (type0 == null)
            {
                PdfName baseFont = new PdfName(fontName);
                PdfStream file = new PdfStream(program);
                file.Put(new PdfName("Length1"), new PdfNumber(program.Length));
                PdfDictionary descriptor = new PdfDictionary();
                descriptor.Put(PdfName.Type, new PdfName("FontDescriptor"));
                descriptor.Put(new PdfName("FontName"), baseFont);
                descriptor.Put(new PdfName("Flags"), new PdfNumber(32 | (fixedPitch ? 1 : 0) | (italicAngle != 0 ? 64 : 0)));
                descriptor.Put(new PdfName("FontBBox"), new PdfArray(bbox.Select(v => (float)Math.Round(v * 1000 / unitsPerEm)).ToArray()));
                descriptor.Put(new PdfName("ItalicAngle"), new PdfNumber(italicAngle));
                descriptor.Put(new PdfName("Ascent"), new PdfNumber(Math.Round(ascender * 1000 / unitsPerEm)));
                descriptor.Put(new PdfName("Descent"), new PdfNumber(Math.Round(descender * 1000 / unitsPerEm)));
                descriptor.Put(new PdfName("CapHeight"), new PdfNumber(Math.Round(capHeight * 1000 / unitsPerEm)));
                descriptor.Put(new PdfName("StemV"), new PdfNumber(80));
                descriptor.Put(new PdfName("FontFile2"), file);
                PdfDictionary systemInfo = new PdfDictionary();
                systemInfo.Put(new PdfName("Registry"), new PdfString("Adobe"));
                systemInfo.Put(new PdfName("Ordering"), new PdfString("Identity"));
                systemInfo.Put(new PdfName("Supplement"), new PdfNumber(0));
                cidFont = new PdfDictionary();
                cidFont.Put(PdfName.Type, PdfName.Font);
                cidFont.Put(PdfName.Subtype, new PdfName("CIDFontType2"));
                cidFont.Put(new PdfName("BaseFont"), baseFont);
                cidFont.Put(new PdfName("CIDSystemInfo"), systemInfo);
                cidFont.Put(new PdfName("FontDescriptor"), descriptor);
                cidFont.Put(new PdfName("DW"), new PdfNumber(1000));
                cidFont.Put(new PdfName("CIDToGIDMap"), new PdfName("Identity"));
                toUnicode = new PdfStream();
                type0 = new PdfDictionary();
                type0.Put(PdfName.Type, PdfName.Font);
                type0.Put(PdfName.Subtype, new PdfName("Type0"));
                type0.Put(new PdfName("BaseFont"), baseFont);
                type0.Put(new PdfName("Encoding"), new PdfName("Identity-H"));
                type0.Put(new PdfName("DescendantFonts"), new PdfArray(new PdfObject[] { cidFont }));
                type0.Put(new PdfName("ToUnicode"), toUnicode);
                if (document != null)
                {
                    foreach (PdfObject obj in new PdfObject[] { type0, cidFont, descriptor, file, toUnicode })
                    {
                        obj.MakeIndirect(document);
                    }
                }
                Update();
            }
            return type0;
        }

        /// <summary>Writes /W and the ToUnicode CMap for the glyphs used so far.</summary>
        private void Update()
        {
            if (type0 == null)
            {
                return;
            }
            PdfArray w = new PdfArray();
            int[] gids = used.Keys.ToArray();
            for (int i = 0; i < gids.Length; i++)
            {
                PdfArray run = new PdfArray();
                w.Add(new PdfNumber(gids[i]));
                for (run.Add(new PdfNumber(Width(gids[i]))); i + 1 < gids.Length && gids[i + 1] == gids[i] + 1; i++)
                {
                    run.Add(new PdfNumber(Width(gids[i + 1])));
                }
                w.Add(run);
            }
            cidFont.Put(PdfName.W, w);
            StringBuilder map = new StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n"
                + "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /Adobe-Identity-UCS def\n"
                + "/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            foreach (var block in used.Select((e, i) => (e, i)).GroupBy(x => x.i / 100, x => x.e))
            {
                map.Append(block.Count()).Append(" beginbfchar\n");
                foreach (KeyValuePair<int, string> e in block)
                {
                    map.Append('<').Append(e.Key.ToString("X4")).Append("> <");
                    map.Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(e.Value))).Append(">\n");
                }
                map.Append("endbfchar\n");
            }
            map.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            toUnicode.SetData(Encoding.ASCII.GetBytes(map.ToString()));
        }

        private float Width(int gid)
        {
            return (float)Math.Round(advances[gid] * 1000 / unitsPerEm);
        }

        /// <summary>The glyph of a code point (0, .notdef, when the font has none).</summary>
        private int Gid(int codePoint)
        {
            return cmap.TryGetValue(codePoint, out int gid) && gid < advances.Length ? gid : 0;
        }

        private void ReadCmap(int start)
        {
            int best = -1, bestRank = 0;
            for (int i = 0, n = U16(start + 2); i < n; i++)
            {
                int platform = U16(start + 4 + 8 * i), encoding = U16(start + 6 + 8 * i), offset = start + (int)U32(start + 8 + 8 * i);
                int format = U16(offset);
                int rank = format == 12 && (platform == 3 && encoding == 10 || platform == 0) ? 3
                    : format == 4 && (platform == 3 && encoding == 1 || platform == 0) ? 2 : 0;
                if (rank > bestRank)
                {
                    best = offset;
                    bestRank = rank;
                }
            }
            if (best < 0)
            {
                throw new PdfException("The font has no Unicode cmap.");
            }
            if (bestRank == 3)
            {
                for (long g = 0, n = U32(best + 12); g < n; g++)
                {
                    int group = best + 16 + 12 * (int)g;
                    for (long c = U32(group), gid = U32(group + 8); c <= U32(group + 4); c++, gid++)
                    {
                        cmap[(int)c] = (int)gid;
                    }
                }
                return;
            }
            int segments = U16(best + 6) / 2, ends = best + 14, starts = ends + 2 * segments + 2;
            int deltas = starts + 2 * segments, rangeOffsets = deltas + 2 * segments;
            for (int s = 0; s < segments; s++)
            {
                int delta = U16(deltas + 2 * s), rangeOffset = U16(rangeOffsets + 2 * s);
                for (int c = U16(starts + 2 * s); c <= U16(ends + 2 * s) && c != 0xFFFF; c++)
                {
                    int gid = rangeOffset == 0 ? c + delta
                        : U16(rangeOffsets + 2 * s + rangeOffset + 2 * (c - U16(starts + 2 * s)));
                    if (rangeOffset != 0 && gid != 0)
                    {
                        gid += delta;
                    }
                    cmap[c] = gid & 0xFFFF;
                }
            }
        }

        /// <summary>The PostScript name (name id 6), or null.</summary>
        private string ReadName()
        {
            if (!tables.TryGetValue("name", out int start))
            {
                return null;
            }
            int strings = start + U16(start + 4);
            for (int i = 0, n = U16(start + 2); i < n; i++)
            {
                int record = start + 6 + 12 * i, platform = U16(record);
                if (U16(record + 6) == 6)
                {
                    int length = U16(record + 8), offset = strings + U16(record + 10);
                    string name = platform == 1 ? Encoding.Latin1.GetString(program, offset, length)
                        : Encoding.BigEndianUnicode.GetString(program, offset, length);
                    return new string(name.Where(c => c > ' ' && c < 127 && "()<>[]{}/%#".IndexOf(c) < 0).ToArray());
                }
            }
            return null;
        }

        private int Table(string tag)
        {
            if (!tables.TryGetValue(tag, out int offset))
            {
                throw new PdfException("The font has no " + tag + " table.");
            }
            return offset;
        }

        private int U16(int at)
        {
            return program[at] << 8 | program[at + 1];
        }

        private uint U32(int at)
        {
            return (uint)(U16(at) << 16 | U16(at + 2));
        }
    }
}
