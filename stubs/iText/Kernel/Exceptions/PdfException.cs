// Part of our stand-in for iText 7.2 (iText.Kernel.Exceptions), which is not available here: our own code, written from its callers.
using System;
using System.Globalization;

namespace iText.Kernel.Exceptions
{
    public class PdfException : Exception
    {
        private object[] messageParams;

        public PdfException(string message) : base(message)
        {
        }

        public override string Message
        {
            get { return messageParams == null ? base.Message : string.Format(CultureInfo.InvariantCulture, base.Message, messageParams); }
        }

        /// <summary>Sets the values of the {0}, {1}... placeholders of the message; returns this.</summary>
        public PdfException SetMessageParams(params object[] messageParams)
        {
            this.messageParams = messageParams;
            return this;
        }
    }

    public class BadPasswordException : PdfException
    {
        public BadPasswordException(string message) : base(message)
        {
        }
    }
}
