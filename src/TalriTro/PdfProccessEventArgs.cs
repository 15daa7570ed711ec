using System;

namespace TalriTro
{
    /// <summary>
    /// Raised while a signature is being validated; carries only the check under way.
    /// </summary>
    public class PdfProccessEventArgs : System.EventArgs
    {
        PdfSignatureValidity _process;
        public PdfProccessEventArgs(PdfSignatureValidity process)
        {
            _process = process;
        }
        public PdfSignatureValidity ValidateProccess
        {
            get
            {
                return _process;
            }
        }
    }
    /// <summary>
    /// Raised once a signature check finishes, carrying the check, its validity state
    /// and an optional message.
    /// </summary>
    public class PdfProccessCompletedEventArgs : EventArgs
    {
        PdfSignatureValidity _process;
        SignatureValidity _state;
        string _message;
        public PdfProccessCompletedEventArgs(PdfSignatureValidity process, SignatureValidity state, string message)
        {
            _process = process;
            _state = state;
            _message = message;
        }
        public PdfProccessCompletedEventArgs(PdfSignatureValidity process, SignatureValidity state)
        {
            _process = process;
            _state = state;
            // This overload leaves Message as an empty string, never null, so handlers can read it
            // without a null check.
            _message = "";
        }
        public PdfSignatureValidity Proccess
        {
            get
            {
                return _process;
            }
        }
        public SignatureValidity State
        {
            get
            {
                return _state;
            }
        }
        public string Message
        {
            get
            {
                return _message;
            }
        }
    }
}
