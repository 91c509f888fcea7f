/*
 * Stores a TextDictionary as small XML text behind the prefix text/xml:. Each entry becomes one i
 * element, with its key in attribute c and its value as element text, both URL-encoded. Serialize
 * answers only when the requested type equals that prefix exactly and returns null otherwise.
 * Deserialize reverses the format: it needs the prefix and a root element r, and returns null for
 * any other shape, while an empty body after the prefix gives an empty dictionary.
 */
using System.IO;
using System.Text;
using System.Web;
using System.Xml;

namespace JalneBex.Utils.Globalization
{
    public class DefaultXmlParser : IParser
    {
        public const string XmlPrefix = "text/xml:";

        public virtual string Serialize(string requestedContentType, TextDictionary data)
        {
            if(requestedContentType != XmlPrefix)
                return null;

            // The builder starts with the prefix, so the output begins with text/xml:, which
            // Deserialize checks for.
            var builder = new StringBuilder(XmlPrefix, 2048);
            
            builder.Append("<r>\n");

            // URL encoding also keeps quotes, angle brackets and ampersands out of the markup; for
            // example, a key a&b is written as a%26b.
            foreach(var entry in data)
                builder.Append("<i c=\"").Append(HttpUtility.UrlEncode(entry.Key)).Append("\">").Append(HttpUtility.UrlEncode(entry.Value)).Append("</i>\n");

            builder.Append("</r>");

            return builder.ToString();
        }

        public virtual TextDictionary Deserialize(string text)
        {
            if(string.IsNullOrEmpty(text) || !text.StartsWith(XmlPrefix))
                return null;

            var xml = text.Substring(XmlPrefix.Length).Trim();

            if(xml.Length == 0)
                return new TextDictionary();

            using(var textReader = new StringReader(xml))
                using(var reader = XmlReader.Create(textReader))
                {
                    // No element at all, or a first element other than r, falls through to return
                    // null.
                    if (NextElementNode(reader) && reader.Name == "r")
                        return ReadAllItems(reader);
                }

            return null;
        }

        private static bool NextElementNode(XmlReader xmlReader)
        {
            while(xmlReader.Read())
                if(xmlReader.NodeType == XmlNodeType.Element)
                    return true;

            return false;
        }
  
        private static TextDictionary ReadAllItems(XmlReader reader)
        {
            var result = new TextDictionary();

            // Each step skips text and end tags up to the next element, so whitespace and closing
            // tags between items are ignored.
            while(NextElementNode(reader))
            {
                if(reader.Name != "i")
                    return null;

                if(reader.AttributeCount != 1) // we expect only c attribute
                    return null;

                var code = reader.GetAttribute("c");

                if(code == null)
                    return null;

                // An item with no text gives an empty string, so it is still added.
                var message = reader.ReadString();

                if(message == null)
                    return null;

                // Both parts are URL-decoded back, so a%26b becomes a&b again.
                result.Add(HttpUtility.UrlDecode(code), HttpUtility.UrlDecode(message));
            }

            return result;
        }
    }
}
