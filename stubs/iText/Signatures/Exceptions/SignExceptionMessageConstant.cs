// Part of our stand-in for iText 7.2 (iText.Signatures.Exceptions), which is not available here: our own code, written from its callers.
namespace iText.Signatures.Exceptions
{
    public sealed class SignExceptionMessageConstant
    {
        public const string INVALID_RESPOND_FROM_OCSP_SERVER = "Invalid response from the OCSP server: HTTP status {0}.";
    }
}
