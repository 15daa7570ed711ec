using System;

namespace TalriTro
{
    /// <summary>
    /// Raised while a signature is being validated; carries only the signature under check.
    /// </summary>
    public class PdfProccessEventArgs : System.EventArgs
    {
        PdfSignatureValidity _p;
        public PdfProccessEventArgs(PdfSignatureValidity p)
        {
            _p = p;
        }
        public PdfSignatureValidity ValidateProccess
        {
            get
            {
                return _p;
            }
        }
    }
    /// <summary>
    /// Raised once a signature check finishes, carrying the checked signature, its validity state
    /// and an optional message.
    /// </summary>
    public class PdfProccessCompletedEventArgs : EventArgs
    {
        PdfSignatureValidity _p;
        SignatureValidity _s;
        string _m;
        public PdfProccessCompletedEventArgs(PdfSignatureValidity p, SignatureValidity s, string m)
        {
            _p = p;
            _s = s;
            _m = m;
        }
        public PdfProccessCompletedEventArgs(PdfSignatureValidity p, SignatureValidity s)
        {
            _p = p;
            _s = s;
            // This overload leaves Message as an empty string, never null, so handlers can read it
            // without a null check.
            _m = "";
        }
        public PdfSignatureValidity Proccess
        {
            get
            {
                return _p;
            }
        }
        public SignatureValidity State
        {
            get
            {
                return _s;
            }
        }
        public string Message
        {
            get
            {
                return _m;
            }
        }
    }
}
