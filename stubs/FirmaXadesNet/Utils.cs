// Part of our stand-in for FirmaXadesNet (not available here), written from its callers in
// TalriTro/XadesSigner.cs: loading XML, canonicalising signature parts and hashing.
using System.Collections;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using FirmaXadesNet.Crypto;
using Microsoft.Xades;

namespace FirmaXadesNet.Utils
{
    public static class XMLUtil
    {
        public static XmlDocument LoadDocument(Stream input)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(input);
            return document;
        }

        // Each XPath is taken relative to the signature's own ds:Signature element; every match is canonicalised
        // (inclusive C14N when transform is null) with the namespaces in scope, and the bytes are joined.
        public static byte[] ComputeValueOfElementList(XadesSignedXml xadesSignedXml, ArrayList elementXpaths, Transform transform)
        {
            var output = new MemoryStream();
            foreach (string xpath in elementXpaths)
            {
                foreach (XmlElement element in xadesSignedXml.Element.SelectNodes(xpath))
                {
                    byte[] bytes = Canonicalize(element, transform ?? new XmlDsigC14NTransform());
                    output.Write(bytes, 0, bytes.Length);
                }
            }
            return output.ToArray();
        }

        internal static byte[] Canonicalize(XmlElement element, Transform transform)
        {
            var copy = (XmlElement)element.CloneNode(true);
            for (XmlNode node = element.ParentNode; node is XmlElement ancestor; node = node.ParentNode)
            {
                foreach (XmlAttribute attribute in ancestor.Attributes)
                {
                    if ((attribute.Prefix == "xmlns" || attribute.Name == "xmlns") && !copy.HasAttribute(attribute.Name))
                        copy.SetAttribute(attribute.Name, attribute.Value);
                }
            }
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(copy.OuterXml);
            transform.LoadInput(document);
            return ((MemoryStream)transform.GetOutput(typeof(Stream))).ToArray();
        }
    }

    public static class DigestUtil
    {
        public static byte[] ComputeHashValue(byte[] value, DigestMethod digestMethod)
        {
            using (var hash = digestMethod.Create())
            {
                return hash.ComputeHash(value);
            }
        }
    }
}
