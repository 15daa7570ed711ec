// Part of our stand-in for iText 7.2 (iText.IO.Util), which is not available here: our own code, written from its callers.
using System.IO;

namespace iText.IO.Util
{
    public sealed class StreamUtil
    {
        public static byte[] InputStreamToArray(Stream stream)
        {
            MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
