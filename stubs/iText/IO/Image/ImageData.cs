// Part of our stand-in for iText 7.2 (iText.IO.Image), which is not available here: our own code, written from its callers.
// JPEG is passed through (DCTDecode, size and components from the SOF marker); PNG and GIF are decoded with
// SixLabors.ImageSharp into 8-bit RGB with a DeviceGray soft mask when some pixel is not opaque.
// This namespace must hold no type named Image (PdfSigner's Image is iText.Layout.Element.Image).
using System.IO;
using iText.Kernel.Exceptions;
using iText.Kernel.Pdf;
using SixLabors.ImageSharp.PixelFormats;
using SlImage = SixLabors.ImageSharp.Image;

namespace iText.IO.Image
{
    public abstract class ImageData
    {
        protected float width, height;

        public float GetWidth()
        {
            return width;
        }

        public float GetHeight()
        {
            return height;
        }

        /// <summary>A new image XObject stream (with its /SMask stream when the image has transparency).</summary>
        internal abstract PdfStream CreateStream();

        protected PdfStream NewStream(string colorSpace)
        {
            PdfStream stream = new PdfStream();
            stream.Put(PdfName.Type, PdfName.XObject);
            stream.Put(PdfName.Subtype, PdfName.Image);
            stream.Put(PdfName.Width, new PdfNumber((int)width));
            stream.Put(PdfName.Height, new PdfNumber((int)height));
            stream.Put(PdfName.ColorSpace, new PdfName(colorSpace));
            stream.Put(PdfName.BitsPerComponent, new PdfNumber(8));
            return stream;
        }
    }

    internal sealed class JpegImageData : ImageData
    {
        private readonly byte[] jpeg;
        private readonly int components;

        internal JpegImageData(byte[] jpeg)
        {
            this.jpeg = jpeg;
            for (int at = 2; at + 9 < jpeg.Length;)
            {
                if (jpeg[at] != 0xFF)
                {
                    break;
                }
                int marker = jpeg[at + 1];
                if (marker == 0xFF)
                {
                    at++;
                    continue;
                }
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = jpeg[at + 5] << 8 | jpeg[at + 6];
                    width = jpeg[at + 7] << 8 | jpeg[at + 8];
                    components = jpeg[at + 9];
                    return;
                }
                at += 2 + (jpeg[at + 2] << 8 | jpeg[at + 3]);
            }
            throw new PdfException("The JPEG image has no frame header.");
        }

        internal override PdfStream CreateStream()
        {
            PdfStream stream = NewStream(components == 1 ? "DeviceGray" : components == 4 ? "DeviceCMYK" : "DeviceRGB");
            stream.Put(PdfName.Filter, new PdfName("DCTDecode"));
            stream.SetEncodedData(jpeg);
            return stream;
        }
    }

    internal sealed class RawImageData : ImageData
    {
        private readonly byte[] rgb;
        private readonly byte[] alpha;

        internal RawImageData(byte[] encoded)
        {
            using var image = SlImage.Load<Rgba32>(encoded);
            width = image.Width;
            height = image.Height;
            Rgba32[] pixels = new Rgba32[image.Width * image.Height];
            image.CopyPixelDataTo(pixels);
            rgb = new byte[pixels.Length * 3];
            byte[] mask = new byte[pixels.Length];
            bool transparent = false;
            for (int i = 0; i < pixels.Length; i++)
            {
                rgb[3 * i] = pixels[i].R;
                rgb[3 * i + 1] = pixels[i].G;
                rgb[3 * i + 2] = pixels[i].B;
                mask[i] = pixels[i].A;
                transparent |= pixels[i].A != 255;
            }
            alpha = transparent ? mask : null;
        }

        internal override PdfStream CreateStream()
        {
            PdfStream stream = NewStream("DeviceRGB");
            stream.SetData(rgb);
            if (alpha != null)
            {
                PdfStream mask = NewStream("DeviceGray");
                mask.SetData(alpha);
                stream.Put(PdfName.SMask, mask);
            }
            return stream;
        }
    }

    public sealed class ImageDataFactory
    {
        /// <summary>Reads a JPEG, PNG or GIF file (recognised by its signature); other formats throw.</summary>
        public static ImageData Create(string filename)
        {
            byte[] bytes = File.ReadAllBytes(filename);
            if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8)
            {
                return new JpegImageData(bytes);
            }
            if (bytes.Length > 8 && (bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G'
                || bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == '8'))
            {
                return new RawImageData(bytes);
            }
            throw new PdfException("Image format cannot be recognized.");
        }
    }
}
