/*
 * Extends iText's IExternalSignature with a method that signs an already computed hash value.
 */
using iText.Signatures;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace TalriTro.pdf
{
    public interface ISignatureHash : IExternalSignature
    {
        byte[] SignHash(byte[] hashValue);
    }
}
