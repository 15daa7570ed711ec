// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iText.Forms;
using iText.Kernel.Exceptions;
using iText.Kernel.Pdf;

namespace iText.Signatures
{
    /// <summary>Reads the signatures of a document: the signed signature fields and their byte ranges.</summary>
    public class SignatureUtil
    {
        private readonly PdfDocument document;
        private readonly PdfAcroForm acroForm;

        public SignatureUtil(PdfDocument document)
        {
            this.document = document;
            acroForm = PdfAcroForm.GetAcroForm(document, false);
        }

        /// <summary>The signature (/V) dictionary of the field, or null when it is no signed signature field.</summary>
        public PdfDictionary GetSignatureDictionary(string name)
        {
            PdfDictionary field = acroForm?.GetField(name)?.GetPdfObject();
            if (field == null || !PdfName.Sig.Equals(field.Get(PdfName.FT)))
                return null;
            PdfDictionary signature = field.GetAsDictionary(PdfName.V);
            return signature?.GetAsString(PdfName.Contents) != null && signature.GetAsArray(PdfName.ByteRange) != null ? signature : null;
        }

        /// <summary>The signed signature fields, oldest revision first (by the end of the byte range).</summary>
        public IList<string> GetSignatureNames()
        {
            if (acroForm == null)
                return new List<string>();
            return acroForm.GetFormFields().Keys.Where(name => GetSignatureDictionary(name) != null)
                .OrderBy(name => RevisionLength(GetSignatureDictionary(name))).ToList();
        }

        public bool SignatureCoversWholeDocument(string name)
        {
            PdfDictionary signature = GetSignatureDictionary(name);
            return signature != null && RevisionLength(signature) == document.GetReader().GetOriginalBytes().Length;
        }

        /// <summary>The PKCS#7 of the field, with the digest of the bytes its byte range covers.</summary>
        public PdfPKCS7 ReadSignatureData(string signatureFieldName)
        {
            PdfDictionary signature = GetSignatureDictionary(signatureFieldName);
            if (signature == null)
                return null;
            byte[] file = document.GetReader().GetOriginalBytes();
            PdfArray byteRange = signature.GetAsArray(PdfName.ByteRange);
            MemoryStream signed = new MemoryStream();
            for (int i = 0; i + 1 < byteRange.Size(); i += 2)
            {
                long start = byteRange.GetAsNumber(i).LongValue(), length = byteRange.GetAsNumber(i + 1).LongValue();
                if (start < 0 || length < 0 || start + length > file.Length)
                    throw new PdfException("The byte range of " + signatureFieldName + " lies outside the document.");
                signed.Write(file, (int)start, (int)length);
            }
            return new PdfPKCS7(signature.GetAsString(PdfName.Contents).GetValueBytes(), signature.GetAsName(PdfName.SubFilter),
                signed.ToArray(), signature);
        }

        /// <summary>The document as it was when this signature was made: the bytes up to the end of its byte range.</summary>
        public Stream ExtractRevision(string field)
        {
            PdfDictionary signature = GetSignatureDictionary(field);
            if (signature == null)
                return null;
            return new MemoryStream(document.GetReader().GetOriginalBytes(), 0, (int)RevisionLength(signature), false);
        }

        private static long RevisionLength(PdfDictionary signature)
        {
            PdfArray byteRange = signature.GetAsArray(PdfName.ByteRange);
            int n = byteRange.Size();
            return n < 2 ? 0 : byteRange.GetAsNumber(n - 2).LongValue() + byteRange.GetAsNumber(n - 1).LongValue();
        }
    }

    /// <summary>What a signature allows after it: DocMDP (certification) /P from the signature's /Reference.</summary>
    public class SignaturePermissions
    {
        private readonly bool certification;
        private readonly bool fillInAllowed = true;
        private readonly bool annotationsAllowed = true;

        public SignaturePermissions(PdfDictionary sigDict, SignaturePermissions previous)
        {
            if (previous != null)
            {
                fillInAllowed = previous.fillInAllowed;
                annotationsAllowed = previous.annotationsAllowed;
            }
            PdfArray references = sigDict.GetAsArray(PdfName.Reference);
            for (int i = 0; references != null && i < references.Size(); i++)
            {
                PdfDictionary reference = references.GetAsDictionary(i);
                if (reference == null || !PdfName.DocMDP.Equals(reference.GetAsName(PdfName.TransformMethod)))
                    continue;
                certification = true;
                PdfNumber p = reference.GetAsDictionary(PdfName.TransformParams)?.GetAsNumber(PdfName.P);
                int level = p == null ? 2 : p.IntValue();
                fillInAllowed &= level >= 2;
                annotationsAllowed &= level >= 3;
            }
        }

        public bool IsCertification()
        {
            return certification;
        }

        public bool IsFillInAllowed()
        {
            return fillInAllowed;
        }

        public bool IsAnnotationsAllowed()
        {
            return annotationsAllowed;
        }
    }
}
