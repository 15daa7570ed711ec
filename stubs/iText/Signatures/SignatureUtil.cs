// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using iText.Kernel.Pdf;

namespace iText.Signatures
{
    public class SignatureUtil
    {
        public SignatureUtil(PdfDocument document)
        {
            throw new NotImplementedException("issue 7");
        }

        public PdfPKCS7 ReadSignatureData(string signatureFieldName)
        {
            throw new NotImplementedException("issue 7");
        }

        public PdfDictionary GetSignatureDictionary(string name)
        {
            throw new NotImplementedException("issue 7");
        }

        public IList<string> GetSignatureNames()
        {
            throw new NotImplementedException("issue 7");
        }

        public Stream ExtractRevision(string field)
        {
            throw new NotImplementedException("issue 7");
        }

        public bool SignatureCoversWholeDocument(string name)
        {
            throw new NotImplementedException("issue 7");
        }
    }

    public class SignaturePermissions
    {
        public SignaturePermissions(PdfDictionary sigDict, SignaturePermissions previous)
        {
            throw new NotImplementedException("issue 7");
        }

        public bool IsCertification()
        {
            throw new NotImplementedException("issue 7");
        }

        public bool IsFillInAllowed()
        {
            throw new NotImplementedException("issue 7");
        }

        public bool IsAnnotationsAllowed()
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
