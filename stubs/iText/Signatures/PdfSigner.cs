// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using iText.Forms;
using iText.Kernel.Exceptions;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using Org.BouncyCastle.X509;

namespace iText.Signatures
{
    /// <summary>
    /// Signs a PDF as an incremental update: a signature field with its widget, a signature dictionary whose
    /// /ByteRange covers the whole output less the /Contents hex string, and /Contents filled with the CMS.
    /// </summary>
    public class PdfSigner
    {
        public const int CERTIFIED_FORM_FILLING = 2;

        private const int DefaultEstimatedSize = 8192;

        public enum CryptoStandard
        {
            CMS,
            CADES,
        }

        private readonly Stream outputStream;
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly PdfDocument document;
        private readonly PdfSignatureAppearance appearance = new PdfSignatureAppearance();
        private int certificationLevel;
        private DateTime signDate = DateTime.Now;
        private string fieldName;
        private bool closed;

        public PdfSigner(PdfReader reader, Stream outputStream, StampingProperties properties)
        {
            this.outputStream = outputStream;
            document = new PdfDocument(reader, new PdfWriter(buffer), properties);
            fieldName = GetNewSigFieldName();
        }

        public void SetSignDate(DateTime signDate)
        {
            this.signDate = signDate;
        }

        public PdfSignatureAppearance GetSignatureAppearance()
        {
            return appearance;
        }

        public void SetCertificationLevel(int certificationLevel)
        {
            this.certificationLevel = certificationLevel;
        }

        /// <summary>"Signature1", "Signature2" ...: the first such name no field of the document has.</summary>
        public string GetNewSigFieldName()
        {
            ICollection<string> names = PdfAcroForm.GetAcroForm(document, false)?.GetFormFields().Keys ?? new List<string>();
            int n = 1;
            while (names.Contains("Signature" + n))
            {
                n++;
            }
            return "Signature" + n;
        }

        public void SetFieldName(string fieldName)
        {
            this.fieldName = fieldName;
        }

        public PdfDocument GetDocument()
        {
            return document;
        }

        /// <summary>
        /// Signs with an external key: digests the byte ranges, has the signed attributes signed and embeds the
        /// CMS (with a time-stamp token when tsaClient is given). estimatedSize 0 reserves a default size.
        /// </summary>
        public void SignDetached(IExternalSignature externalSignature, X509Certificate[] chain, ICollection<ICrlClient> crlList,
            IOcspClient ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            if (estimatedSize == 0)
            {
                // crlList and ocspClient are ignored in this stub: nothing is fetched or embedded
                // for them and the default reservation does not grow for them, unlike iText, which
                // embeds the CRLs and OCSP responses in the CMS and, when estimatedSize is 0, adds
                // room for each of them.
                estimatedSize = DefaultEstimatedSize + (tsaClient == null ? 0 : tsaClient.GetTokenSizeEstimate() + 96);
            }
            PdfDictionary signature = NewSignatureDictionary(PdfName.Adobe_PPKLite,
                sigtype == CryptoStandard.CADES ? PdfName.ETSI_CAdES_DETACHED : PdfName.Adbe_pkcs7_detached);
            byte[] output = PreClose(signature, estimatedSize, out long[] range);
            byte[] hash = DigestAlgorithms.Digest(RangeStream(output, range), externalSignature.GetHashAlgorithm());
            PdfPKCS7 pkcs7 = new PdfPKCS7(null, chain, externalSignature.GetHashAlgorithm(), false);
            byte[] attributes = pkcs7.GetAuthenticatedAttributeBytes(hash, sigtype, null, null);
            pkcs7.SetExternalDigest(externalSignature.Sign(attributes), null, externalSignature.GetEncryptionAlgorithm());
            Finish(output, range, pkcs7.GetEncodedPKCS7(hash, sigtype, tsaClient, null, null));
        }

        /// <summary>Lets the container fill the signature dictionary, reserves estimatedSize bytes and embeds what it signs.</summary>
        public void SignExternalContainer(IExternalSignatureContainer externalSignatureContainer, int estimatedSize)
        {
            PdfDictionary signature = NewSignatureDictionary(null, null);
            externalSignatureContainer.ModifySigningDictionary(signature);
            byte[] output = PreClose(signature, estimatedSize, out long[] range);
            Finish(output, range, externalSignatureContainer.Sign(RangeStream(output, range)));
        }

        /// <summary>
        /// Fills the /Contents of a field prepared earlier (e.g. by SignExternalContainer with an empty result):
        /// the file is written again as it is, only the reserved hex string changes.
        /// </summary>
        public static void SignDeferred(PdfDocument document, string fieldName, Stream outs, IExternalSignatureContainer externalSignatureContainer)
        {
            PdfDictionary signature = PdfAcroForm.GetAcroForm(document, false)?.GetField(fieldName)?.GetPdfObject().GetAsDictionary(PdfName.V);
            PdfArray byteRange = signature?.GetAsArray(PdfName.ByteRange);
            if (byteRange == null || byteRange.Size() != 4)
            {
                throw new PdfException("There is no prepared signature field named " + fieldName + ".");
            }
            long[] range = new long[4];
            for (int i = 0; i < 4; i++)
            {
                range[i] = byteRange.GetAsNumber(i).LongValue();
            }
            byte[] output = (byte[])document.GetReader().GetOriginalBytes().Clone();
            WriteContents(output, range, externalSignatureContainer.Sign(RangeStream(output, range)));
            outs.Write(output, 0, output.Length);
            outs.Flush();
        }

        private PdfDictionary NewSignatureDictionary(PdfName filter, PdfName subFilter)
        {
            PdfDictionary signature = new PdfDictionary();
            signature.Put(PdfName.Type, PdfName.Sig);
            if (filter != null)
            {
                signature.Put(PdfName.Filter, filter);
                signature.Put(PdfName.SubFilter, subFilter);
            }
            signature.Put(PdfName.M, new PdfString(PdfDate(signDate)));
            PutText(signature, PdfName.Reason, appearance.reason);
            PutText(signature, PdfName.Location, appearance.location);
            PutText(signature, PdfName.ContactInfo, appearance.contact);
            return signature;
        }

        private static void PutText(PdfDictionary dictionary, PdfName key, string text)
        {
            if (text != null)
            {
                dictionary.Put(key, new PdfString(text));
            }
        }

        /// <summary>"D:YYYYMMDDHHmmSS+HH'mm'".</summary>
        private static string PdfDate(DateTime date)
        {
            TimeSpan offset = date.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(date);
            string zone = offset == TimeSpan.Zero ? "Z" : (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hh\\'mm\\'", CultureInfo.InvariantCulture);
            return "D:" + date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + zone;
        }

        /// <summary>
        /// Adds the field, widget and signature dictionary with a reserved /Contents, writes the update and
        /// patches /ByteRange. Returns the output; range is the byte range [0, a, b, rest].
        /// </summary>
        private byte[] PreClose(PdfDictionary signature, int estimatedSize, out long[] range)
        {
            if (closed)
            {
                throw new PdfException("This instance of PdfSigner has already been closed.");
            }
            closed = true;
            PdfLiteral byteRange = new PdfLiteral("[0 0000000000 0000000000 0000000000]");
            PdfString contents = new PdfString(new byte[estimatedSize]).SetHexWriting(true);
            signature.Put(PdfName.ByteRange, byteRange);
            signature.Put(PdfName.Contents, contents);
            signature.MakeIndirect(document);
            PdfDictionary catalog = document.GetCatalog().GetPdfObject();
            if (certificationLevel > 0)
            {
                PdfDictionary transformParams = new PdfDictionary();
                transformParams.Put(PdfName.Type, PdfName.TransformParams);
                transformParams.Put(PdfName.P, new PdfNumber(certificationLevel));
                transformParams.Put(PdfName.V, new PdfName("1.2"));
                PdfDictionary reference = new PdfDictionary();
                reference.Put(PdfName.Type, new PdfName("SigRef"));
                reference.Put(PdfName.TransformMethod, PdfName.DocMDP);
                reference.Put(PdfName.TransformParams, transformParams);
                signature.Put(PdfName.Reference, new PdfArray(new PdfObject[] { reference }));
                PdfDictionary perms = new PdfDictionary();
                perms.Put(PdfName.DocMDP, signature);
                catalog.Put(PdfName.Perms, perms);
            }

            PdfPage page = document.GetPage(appearance.pageNumber);
            PdfWidgetAnnotation widget = new PdfWidgetAnnotation(appearance.IsInvisible() ? new Kernel.Geom.Rectangle(0, 0, 0, 0) : appearance.pageRect);
            PdfDictionary field = widget.GetPdfObject();
            field.Put(PdfName.FT, PdfName.Sig);
            field.Put(PdfName.T, new PdfString(fieldName));
            field.Put(PdfName.V, signature);
            field.Put(PdfName.F, new PdfNumber(4));
            widget.SetNormalAppearance(appearance.GetAppearance().GetPdfObject());
            page.AddAnnotation(widget);
            PdfDictionary form = PdfAcroForm.GetAcroForm(document, true).GetPdfObject();
            PdfArray fields = form.GetAsArray(PdfName.Fields);
            if (fields == null)
            {
                fields = new PdfArray();
                form.Put(PdfName.Fields, fields);
            }
            fields.Add(field);
            form.Put(PdfName.SigFlags, new PdfNumber(3));

            PdfWriter writer = document.GetWriter();
            writer.TrackPosition(byteRange);
            writer.TrackPosition(contents);
            document.Close();
            byte[] output = buffer.ToArray();
            long[] at = writer.GetPosition(contents);
            range = new long[] { 0, at[0], at[1], output.Length - at[1] };
            long[] rangeAt = writer.GetPosition(byteRange);
            int width = (int)(rangeAt[1] - rangeAt[0]);
            string text = string.Format(CultureInfo.InvariantCulture, "[{0} {1} {2} {3}]", range[0], range[1], range[2], range[3]).PadRight(width);
            Encoding.ASCII.GetBytes(text).CopyTo(output, rangeAt[0]);
            return output;
        }

        /// <summary>Puts the signature container into /Contents and writes the result to the caller's stream.</summary>
        private void Finish(byte[] output, long[] range, byte[] contents)
        {
            WriteContents(output, range, contents);
            outputStream.Write(output, 0, output.Length);
            outputStream.Flush();
        }

        /// <summary>Writes contents as hex, zero-padded, between the '&lt;' and '&gt;' of the reserved /Contents.</summary>
        private static void WriteContents(byte[] output, long[] range, byte[] contents)
        {
            long space = range[2] - range[1] - 2;
            string hex = Convert.ToHexString(contents);
            if (hex.Length > space)
            {
                throw new IOException("Not enough space: the signature needs " + contents.Length + " bytes, " + space / 2 + " were reserved.");
            }
            Encoding.ASCII.GetBytes(hex.PadRight((int)space, '0')).CopyTo(output, range[1] + 1);
        }

        /// <summary>The bytes the byte range covers.</summary>
        private static Stream RangeStream(byte[] output, long[] range)
        {
            MemoryStream data = new MemoryStream();
            data.Write(output, (int)range[0], (int)range[1]);
            data.Write(output, (int)range[2], (int)range[3]);
            data.Position = 0;
            return data;
        }
    }
}
