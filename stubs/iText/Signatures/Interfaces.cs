// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
using System.IO;
using iText.Kernel.Pdf;
using Org.BouncyCastle.Crypto;

namespace iText.Signatures
{
    public interface IExternalSignature
    {
        string GetHashAlgorithm();

        string GetEncryptionAlgorithm();

        byte[] Sign(byte[] message);
    }

    public interface IExternalSignatureContainer
    {
        byte[] Sign(Stream data);

        void ModifySigningDictionary(PdfDictionary signDic);
    }

    /// <summary>A time-stamp authority client (RFC 3161).</summary>
    public interface ITSAClient
    {
        /// <summary>The bytes to reserve in /Contents for the token.</summary>
        int GetTokenSizeEstimate();

        /// <summary>The digest that makes the imprint sent to the authority.</summary>
        IDigest GetMessageDigest();

        /// <summary>The DER time-stamp token (a CMS ContentInfo) over the imprint.</summary>
        byte[] GetTimeStampToken(byte[] imprint);
    }

    public interface IOcspClient
    {
    }

    public interface ICrlClient
    {
    }
}
