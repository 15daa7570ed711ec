// Part of our stand-in for iText 7.2 (iText.Signatures), which is not available here: our own code, written from its callers.
using System;

namespace iText.Signatures
{
    public class TimestampConstants
    {
        public static readonly DateTime UNDEFINED_TIMESTAMP_DATE = DateTime.MaxValue;
    }
}
