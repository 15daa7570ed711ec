// Part of our stand-in for iText 7.2 (iText.IO.Image), which is not available here: our own code, written from its callers.
// This namespace must hold no type named Image (PdfSigner's Image is iText.Layout.Element.Image).
using System;

namespace iText.IO.Image
{
    public abstract class ImageData
    {
        public float GetWidth()
        {
            throw new NotImplementedException("issue 6");
        }

        public float GetHeight()
        {
            throw new NotImplementedException("issue 6");
        }
    }

    public sealed class ImageDataFactory
    {
        public static ImageData Create(string filename)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
