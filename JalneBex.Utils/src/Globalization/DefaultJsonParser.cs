using System.Web.Script.Serialization;

namespace JalneBex.Utils.Globalization
{
    /// <summary>
    /// Provides JSON parsing of text dictionaries.
    /// The host application should stick to the interface instead.
    /// </summary>
    public class DefaultJsonParser 
        : IParser
    {
        /// <summary>
        /// Prefices used to tell serializer to use JSON format.
        /// </summary>
        public const string JsonPrefix = "application/json:";

        public virtual string Serialize(string requestedContentType, TextDictionary data)
        {
            // Only the exact prefix string selects JSON; any other content type yields null so
            // another parser can handle it.
            if (requestedContentType != JsonPrefix)
                return null; // leave the serialization to the caller or up the chain for processing

            return JsonPrefix + new JavaScriptSerializer().Serialize(data);
        }

        public virtual TextDictionary Deserialize(string text)
        {
            // Text without the prefix is not ours, so null is returned rather than an empty
            // dictionary.
            if (string.IsNullOrEmpty(text) || false == text.StartsWith(JsonPrefix))
                return null;

            // A JSON null body still gives an empty dictionary, so callers can tell recognised
            // input from foreign input.
            return new JavaScriptSerializer().Deserialize<TextDictionary>(text.Substring(JsonPrefix.Length))
                   ?? new TextDictionary();
        }
    }
}
