// Part of our stand-in for iText 7.2 (iText.Kernel.Font), which is not available here: our own code, written from its callers.
using System;

namespace iText.Kernel.Font
{
    public abstract class PdfFont
    {
        public void SetSubset(bool subset)
        {
            throw new NotImplementedException("issue 6");
        }
    }

    public sealed class PdfFontFactory
    {
        public enum EmbeddingStrategy
        {
            FORCE_EMBEDDED,
            FORCE_NOT_EMBEDDED,
            PREFER_EMBEDDED,
            PREFER_NOT_EMBEDDED,
        }

        public static PdfFont CreateFont(byte[] fontProgram, string encoding, EmbeddingStrategy embeddingStrategy)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
