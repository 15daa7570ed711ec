// Part of our stand-in for iText 7.2 (iText.Commons.Utils), which is not available here: our own code, written from its callers.
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace iText.Commons.Utils
{
    public sealed class JsonUtil
    {
        /// <summary>Indented JSON with enums as names and null members left out; null on failure.</summary>
        public static string SerializeToString(object value)
        {
            try
            {
                JsonSerializer serializer = new JsonSerializer
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented,
                    Culture = CultureInfo.InvariantCulture,
                };
                serializer.Converters.Add(new StringEnumConverter());
                using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" })
                {
                    serializer.Serialize(writer, value);
                    return writer.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
