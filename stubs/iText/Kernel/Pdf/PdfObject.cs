// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf), which is not available here: our own code, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using iText.Kernel.Geom;

namespace iText.Kernel.Pdf
{
    /// <summary>Base of the PDF object kinds. An indirect object knows its reference.</summary>
    public abstract class PdfObject
    {
        internal PdfIndirectReference indirectReference;

        public PdfIndirectReference GetIndirectReference() => indirectReference;

        /// <summary>Registers this object as a new indirect object of the document (no-op when already indirect).</summary>
        public PdfObject MakeIndirect(PdfDocument document)
        {
            document.AddIndirect(this);
            return this;
        }

        /// <summary>Forces an object read from the file to be written again in append mode (changes are also found by comparison).</summary>
        public PdfObject SetModified()
        {
            if (indirectReference != null)
            {
                indirectReference.modified = true;
            }
            return this;
        }

        public override string ToString() => Encoding.Latin1.GetString(PdfOutput.Serialize(this, true));
    }

    public class PdfName : PdfObject
    {
        public static readonly PdfName AcroForm = new PdfName("AcroForm");
        public static readonly PdfName Adbe_pkcs7_detached = new PdfName("adbe.pkcs7.detached");
        public static readonly PdfName Adobe_PPKLite = new PdfName("Adobe.PPKLite");
        public static readonly PdfName Annot = new PdfName("Annot");
        public static readonly PdfName Annots = new PdfName("Annots");
        public static readonly PdfName AP = new PdfName("AP");
        public static readonly PdfName BBox = new PdfName("BBox");
        public static readonly PdfName BitsPerComponent = new PdfName("BitsPerComponent");
        public static readonly PdfName ByteRange = new PdfName("ByteRange");
        public static readonly PdfName Catalog = new PdfName("Catalog");
        public static readonly PdfName Colors = new PdfName("Colors");
        public static readonly PdfName ColorSpace = new PdfName("ColorSpace");
        public static readonly PdfName Columns = new PdfName("Columns");
        public static readonly PdfName ContactInfo = new PdfName("ContactInfo");
        public static readonly PdfName Contents = new PdfName("Contents");
        public static readonly PdfName Count = new PdfName("Count");
        public static readonly PdfName CRLs = new PdfName("CRLs");
        public static readonly PdfName DecodeParms = new PdfName("DecodeParms");
        public static readonly PdfName DocMDP = new PdfName("DocMDP");
        public static readonly PdfName DSS = new PdfName("DSS");
        public static readonly PdfName Encrypt = new PdfName("Encrypt");
        public static readonly PdfName ETSI_CAdES_DETACHED = new PdfName("ETSI.CAdES.detached");
        public static readonly PdfName ETSI_RFC3161 = new PdfName("ETSI.RFC3161");
        public static readonly PdfName F = new PdfName("F");
        public static readonly PdfName Fields = new PdfName("Fields");
        public static readonly PdfName Filter = new PdfName("Filter");
        public static readonly PdfName First = new PdfName("First");
        public static readonly PdfName FlateDecode = new PdfName("FlateDecode");
        public static readonly PdfName Font = new PdfName("Font");
        public static readonly PdfName Form = new PdfName("Form");
        public static readonly PdfName FT = new PdfName("FT");
        public static readonly PdfName Height = new PdfName("Height");
        public static readonly PdfName ID = new PdfName("ID");
        public static readonly PdfName Image = new PdfName("Image");
        public static readonly PdfName Index = new PdfName("Index");
        public static readonly PdfName Info = new PdfName("Info");
        public static readonly PdfName Kids = new PdfName("Kids");
        public static readonly PdfName Length = new PdfName("Length");
        public static readonly PdfName Location = new PdfName("Location");
        public static readonly PdfName M = new PdfName("M");
        public static readonly PdfName Matrix = new PdfName("Matrix");
        public static readonly PdfName MediaBox = new PdfName("MediaBox");
        public static readonly PdfName N = new PdfName("N");
        public static readonly PdfName OCSPs = new PdfName("OCSPs");
        public static readonly PdfName P = new PdfName("P");
        public static readonly PdfName Page = new PdfName("Page");
        public static readonly PdfName Pages = new PdfName("Pages");
        public static readonly PdfName Parent = new PdfName("Parent");
        public static readonly PdfName Perms = new PdfName("Perms");
        public static readonly PdfName Predictor = new PdfName("Predictor");
        public static readonly PdfName Prev = new PdfName("Prev");
        public static readonly PdfName Reason = new PdfName("Reason");
        public static readonly PdfName Rect = new PdfName("Rect");
        public static readonly PdfName Reference = new PdfName("Reference");
        public static readonly PdfName Resources = new PdfName("Resources");
        public static readonly PdfName Root = new PdfName("Root");
        public static readonly PdfName Rotate = new PdfName("Rotate");
        public static readonly PdfName Sig = new PdfName("Sig");
        public static readonly PdfName SigFlags = new PdfName("SigFlags");
        public static readonly PdfName Size = new PdfName("Size");
        public static readonly PdfName SMask = new PdfName("SMask");
        public static readonly PdfName SubFilter = new PdfName("SubFilter");
        public static readonly PdfName Subtype = new PdfName("Subtype");
        public static readonly PdfName T = new PdfName("T");
        public static readonly PdfName TransformMethod = new PdfName("TransformMethod");
        public static readonly PdfName TransformParams = new PdfName("TransformParams");
        public static readonly PdfName Tx = new PdfName("Tx");
        public static readonly PdfName Type = new PdfName("Type");
        public static readonly PdfName V = new PdfName("V");
        public static readonly PdfName W = new PdfName("W");
        public static readonly PdfName Widget = new PdfName("Widget");
        public static readonly PdfName Width = new PdfName("Width");
        public static readonly PdfName XObject = new PdfName("XObject");
        public static readonly PdfName XRefStm = new PdfName("XRefStm");

        private readonly string value;

        /// <summary>A name without its slash; each char is one byte of the name (#xx escapes decoded).</summary>
        public PdfName(string value)
        {
            this.value = value;
        }

        public string GetValue() => value;

        public override bool Equals(object obj) => obj is PdfName other && other.value == value;

        public override int GetHashCode() => value.GetHashCode();
    }

    public class PdfNumber : PdfObject
    {
        private readonly double value;
        private readonly bool isInteger;

        public PdfNumber(int value)
        {
            this.value = value;
            isInteger = true;
        }

        public PdfNumber(long value)
        {
            this.value = value;
            isInteger = true;
        }

        public PdfNumber(double value)
        {
            this.value = value;
        }

        public bool IsInteger() => isInteger;

        public double GetValue() => value;

        public float FloatValue() => (float)value;

        public int IntValue() => (int)value;

        public long LongValue() => (long)value;
    }

    public class PdfString : PdfObject
    {
        // PDFDocEncoding differs from Latin-1 at 0x18-0x1F and 0x80-0xA0.
        private const string DocEncodingLow = "\u02d8\u02c7\u02c6\u02d9\u02dd\u02db\u02da\u02dc";
        private const string DocEncodingHigh = "\u2022\u2020\u2021\u2026\u2014\u2013\u0192\u2044\u2039\u203a\u2212\u2030\u201e\u201c\u201d\u2018"
            + "\u2019\u201a\u2122\ufb01\ufb02\u0141\u0152\u0160\u0178\u017d\u0131\u0142\u0153\u0161\u017e\ufffd\u20ac";

        private readonly byte[] value;
        private bool hexWriting;

        /// <summary>A text string: PDFDocEncoding when every char allows it, else UTF-16BE with a BOM.</summary>
        public PdfString(string value)
        {
            bool plain = true;
            foreach (char c in value)
            {
                plain &= c < 0x18 || (c >= 0x20 && c < 0x7f) || (c > 0xa0 && c <= 0xff);
            }
            if (plain)
            {
                this.value = Encoding.Latin1.GetBytes(value);
            }
            else
            {
                byte[] text = Encoding.BigEndianUnicode.GetBytes(value);
                this.value = new byte[text.Length + 2];
                this.value[0] = 0xfe;
                this.value[1] = 0xff;
                text.CopyTo(this.value, 2);
            }
        }

        /// <summary>A string of the given raw bytes.</summary>
        public PdfString(byte[] content)
        {
            value = content;
        }

        internal PdfString(byte[] content, bool hex)
        {
            value = content;
            hexWriting = hex;
        }

        public PdfString SetHexWriting(bool hexWriting)
        {
            this.hexWriting = hexWriting;
            return this;
        }

        public bool IsHexWriting() => hexWriting;

        /// <summary>The raw bytes of the string.</summary>
        public byte[] GetValueBytes() => value;

        /// <summary>Decodes a text string: UTF-16BE or UTF-8 with a BOM, else PDFDocEncoding.</summary>
        public string ToUnicodeString()
        {
            if (value.Length >= 2 && value[0] == 0xfe && value[1] == 0xff)
            {
                return Encoding.BigEndianUnicode.GetString(value, 2, value.Length - 2);
            }
            if (value.Length >= 3 && value[0] == 0xef && value[1] == 0xbb && value[2] == 0xbf)
            {
                return Encoding.UTF8.GetString(value, 3, value.Length - 3);
            }
            StringBuilder text = new StringBuilder(value.Length);
            foreach (byte b in value)
            {
                text.Append(b >= 0x18 && b < 0x20 ? DocEncodingLow[b - 0x18] : b >= 0x80 && b <= 0xa0 ? DocEncodingHigh[b - 0x80] : (char)b);
            }
            return text.ToString();
        }
    }

    public class PdfBoolean : PdfObject
    {
        public static readonly PdfBoolean TRUE = new PdfBoolean(true);
        public static readonly PdfBoolean FALSE = new PdfBoolean(false);

        private readonly bool value;

        public PdfBoolean(bool value)
        {
            this.value = value;
        }

        public bool GetValue() => value;
    }

    public class PdfNull : PdfObject
    {
        public static readonly PdfNull PDF_NULL = new PdfNull();
    }

    /// <summary>Bytes written as they are (e.g. a fixed-width placeholder).</summary>
    public class PdfLiteral : PdfObject
    {
        private readonly byte[] value;

        public PdfLiteral(string value)
        {
            this.value = Encoding.Latin1.GetBytes(value);
        }

        public byte[] GetInternalContent() => value;
    }

    public class PdfArray : PdfObject, IEnumerable<PdfObject>
    {
        private readonly List<PdfObject> list = new List<PdfObject>();

        public PdfArray()
        {
        }

        public PdfArray(IEnumerable<PdfObject> objects)
        {
            list.AddRange(objects);
        }

        public PdfArray(float[] numbers)
        {
            foreach (float n in numbers)
            {
                list.Add(new PdfNumber(n));
            }
        }

        /// <summary>[llx lly urx ury] of the rectangle.</summary>
        public PdfArray(Rectangle rectangle) : this(new[] { rectangle.GetLeft(), rectangle.GetBottom(), rectangle.GetRight(), rectangle.GetTop() })
        {
        }

        public int Size() => list.Count;

        public void Add(PdfObject pdfObject)
        {
            list.Add(pdfObject);
        }

        /// <summary>The element, with an indirect reference resolved.</summary>
        public PdfObject Get(int index) => Get(index, true);

        public PdfObject Get(int index, bool asDirect)
        {
            PdfObject value = list[index];
            return asDirect && value is PdfIndirectReference reference ? reference.GetRefersTo() : value;
        }

        public PdfDictionary GetAsDictionary(int index) => Get(index) as PdfDictionary;

        public PdfStream GetAsStream(int index) => Get(index) as PdfStream;

        public PdfNumber GetAsNumber(int index) => Get(index) as PdfNumber;

        public PdfName GetAsName(int index) => Get(index) as PdfName;

        public PdfString GetAsString(int index) => Get(index) as PdfString;

        /// <summary>[llx lly urx ury] in either corner order, as a normalised rectangle.</summary>
        public Rectangle ToRectangle()
        {
            float x1 = GetAsNumber(0).FloatValue(), y1 = GetAsNumber(1).FloatValue();
            float x2 = GetAsNumber(2).FloatValue(), y2 = GetAsNumber(3).FloatValue();
            return new Rectangle(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        }

        /// <summary>The elements, with indirect references resolved.</summary>
        public IEnumerator<PdfObject> GetEnumerator()
        {
            for (int i = 0; i < list.Count; i++)
            {
                yield return Get(i);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A dictionary that keeps its keys in insertion order.</summary>
    public class PdfDictionary : PdfObject
    {
        private readonly OrderedDictionary<PdfName, PdfObject> map = new OrderedDictionary<PdfName, PdfObject>();

        public bool ContainsKey(PdfName key) => map.ContainsKey(key);

        public ICollection<PdfName> KeySet() => map.Keys;

        /// <summary>The value, with an indirect reference resolved; null when missing.</summary>
        public PdfObject Get(PdfName key) => Get(key, true);

        public PdfObject Get(PdfName key, bool asDirect)
        {
            if (!map.TryGetValue(key, out PdfObject value))
            {
                return null;
            }
            return asDirect && value is PdfIndirectReference reference ? reference.GetRefersTo() : value;
        }

        public PdfArray GetAsArray(PdfName key) => Get(key) as PdfArray;

        public PdfDictionary GetAsDictionary(PdfName key) => Get(key) as PdfDictionary;

        public PdfStream GetAsStream(PdfName key) => Get(key) as PdfStream;

        public PdfNumber GetAsNumber(PdfName key) => Get(key) as PdfNumber;

        public PdfName GetAsName(PdfName key) => Get(key) as PdfName;

        public PdfString GetAsString(PdfName key) => Get(key) as PdfString;

        /// <summary>Sets the value; an indirect object is stored as a reference to it. Returns the previous value.</summary>
        public PdfObject Put(PdfName key, PdfObject value)
        {
            map.TryGetValue(key, out PdfObject previous);
            map[key] = value;
            return previous;
        }

        public PdfObject Remove(PdfName key)
        {
            map.Remove(key, out PdfObject previous);
            return previous;
        }
    }

    /// <summary>A stream: its dictionary and its bytes, either as read (encoded by /Filter) or as set (plain).</summary>
    public class PdfStream : PdfDictionary
    {
        private byte[] data;
        private bool encoded;

        public PdfStream()
        {
            data = new byte[0];
        }

        /// <summary>A stream of plain bytes; the writer compresses them with Flate.</summary>
        public PdfStream(byte[] bytes)
        {
            data = bytes;
        }

        /// <summary>The decoded bytes (filters applied).</summary>
        public byte[] GetBytes() => GetBytes(true);

        /// <summary>Decoded bytes, or the bytes as stored when decoded is false.</summary>
        public byte[] GetBytes(bool decoded) => decoded && encoded ? PdfReader.DecodeBytes(data, this) : data;

        /// <summary>Replaces the content with plain bytes (any /Filter is dropped; the writer compresses).</summary>
        public void SetData(byte[] bytes)
        {
            data = bytes;
            encoded = false;
            Remove(PdfName.Filter);
            Remove(PdfName.DecodeParms);
            SetModified();
        }

        /// <summary>Sets bytes already encoded as the dictionary's /Filter says (e.g. DCTDecode); written as they are.</summary>
        internal void SetEncodedData(byte[] bytes)
        {
            data = bytes;
            encoded = true;
            SetModified();
        }

        internal bool IsEncoded
        {
            get { return encoded; }
        }
    }

    /// <summary>A reference n g R. Read references resolve through the reader that made them.</summary>
    public class PdfIndirectReference : PdfObject
    {
        protected int objNr;
        protected int genNr;
        protected long offset;
        protected int objectStreamNumber;

        internal PdfDocument document;
        internal PdfReader reader;
        internal PdfObject refersTo;
        internal bool loaded;
        internal bool isNew;
        internal bool modified;
        internal byte[] snapshot;

        protected PdfIndirectReference(PdfDocument doc, int objNr, int genNr, long offset)
        {
            document = doc;
            this.objNr = objNr;
            this.genNr = genNr;
            this.offset = offset;
        }

        internal PdfIndirectReference(PdfReader reader, PdfDocument doc, int objNr, int genNr) : this(doc, objNr, genNr, -1)
        {
            this.reader = reader;
        }

        public int GetObjNumber() => objNr;

        public int GetGenNumber() => genNr;

        /// <summary>File offset of "n g obj", or the index inside the object stream GetObjStreamNumber().</summary>
        public long GetOffset() => offset;

        public int GetObjStreamNumber() => objectStreamNumber;

        public PdfDocument GetDocument() => document;

        /// <summary>The object this refers to, read on first use; null for a free or missing object.</summary>
        public PdfObject GetRefersTo()
        {
            if (refersTo == null && !loaded && reader != null)
            {
                loaded = true;
                refersTo = reader.ReadIndirect(this);
            }
            return refersTo;
        }

        internal void SetLocation(long offset, int objectStreamNumber, int genNr)
        {
            this.offset = offset;
            this.objectStreamNumber = objectStreamNumber;
            this.genNr = genNr;
        }

        public override string ToString()
        {
            return objNr.ToString(CultureInfo.InvariantCulture) + " " + genNr.ToString(CultureInfo.InvariantCulture) + " R";
        }
    }
}
