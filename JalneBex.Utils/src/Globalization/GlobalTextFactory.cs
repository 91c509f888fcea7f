/*
 * Turns text into a GlobalText, and a TextDictionary back into text, by trying each entry of
 * Parsers in order and taking the first non-null result. Text no parser recognises is kept whole
 * under the empty key. With SmartSerialization on, a dictionary holding only that key is written
 * back as its plain value, so plain strings come back unchanged. Default gives a shared instance
 * that starts with JSON and XML parsers.
 */
namespace JalneBex.Utils.Globalization
{
    public class GlobalTextFactory
    {
        /// <summary>
        /// Marked volatile so that a Default replaced on one thread is seen by reads on other
        /// threads.
        /// </summary>
        private static volatile GlobalTextFactory _default = new GlobalTextFactory();

        public GlobalTextFactory()
        {
            SmartSerialization = true;
            Parsers = new IParser []{new DefaultJsonParser(), new DefaultXmlParser()};
        }

        public GlobalTextFactory(IParser[] parsers)
        {
            SmartSerialization = true;
            Parsers = parsers;
        }

        public static GlobalTextFactory Default
        {
            get { return _default; }
            set { _default = value; }
        }

        public IParser[] Parsers { get; set; }
        public bool SmartSerialization { get; set; }

        public GlobalText Deserialize(string text)
        {
            // Null text gives an empty dictionary, not an entry under the empty key.
            if(text == null)
                return new GlobalText(new TextDictionary());

            foreach(var parser in Parsers)
            {
                var result = parser.Deserialize(text);

                if(result != null)
                    return new GlobalText(result);
            }

            return new GlobalText(new TextDictionary { { string.Empty, text } });
        }

        public string Serialize(string contentType, TextDictionary parsedText)
        {
            string zeroEntryValue;

            if(SmartSerialization && parsedText.Count == 1 && parsedText.TryGetValue("", out zeroEntryValue))
                return zeroEntryValue;

            foreach(var parser in Parsers)
            {
                var result = parser.Serialize(contentType, parsedText);

                if(result != null)
                    return result;
            }

            // Returned when every parser gives null for this contentType.
            return null;
        }
    }
}
