/*
 * Pins down the text forms and behaviour of the utility library. It covers the default converter
 * factory's round trips between values and strings, a millisecond-based positive time span
 * converter, the JSON and XML text-dictionary parsers with their content prefixes, and the
 * substring and cache helpers. Each test builds its objects fresh and shares no state, apart from
 * the process-wide HTTP encoder set in the parser test.
 */
using System;
using System.Configuration;
using JalneBex.Utils;
using JalneBex.Utils.AutoMapping.Impl;
using JalneBex.Utils.Globalization;
using Xunit;

namespace BackEnd.Tests
{
    public class UtilsLibraryTests
    {
        private enum Color { Red, Green }

        [Fact]
        public void ConverterFactoryRoundTripsEdmTextForms()
        {
            var converters = new DefaultConverterFactory();
            var when = new DateTime(2012, 3, 4, 5, 6, 7, 890, DateTimeKind.Utc);

            // DateTimes are written in round-trip ISO 8601 form with seven fraction digits and a Z
            // suffix, so 890 ms becomes .8900000.
            Assert.Equal("2012-03-04T05:06:07.8900000Z", converters.ConvertTo<string>(when));
            Assert.Equal(when, converters.ConvertTo<DateTime>("2012-03-04T05:06:07.8900000Z"));
            // A value without fractional seconds still parses, and the Z gives it Kind Utc.
            Assert.Equal(DateTimeKind.Utc, converters.ConvertTo<DateTime>("2012-03-04T05:06:07Z").Kind);
            Assert.Equal("true", converters.ConvertTo<string>(true));
            Assert.False(converters.ConvertTo<bool>("false"));
            Assert.Equal("1.5", converters.ConvertTo<string>(1.5));
            Assert.Equal(1.5, converters.ConvertTo<double>("1.5"));
            Assert.Equal(12345678901L, converters.ConvertTo<long>("12345678901"));
            // Byte arrays are checked only as a round trip that includes 255, so their string form
            // itself is not pinned.
            Assert.Equal(new byte[] { 1, 2, 255 }, converters.ConvertTo<byte[]>(converters.ConvertTo<string>(new byte[] { 1, 2, 255 })));
            var id = Guid.NewGuid();
            Assert.Equal(id, converters.ConvertTo<Guid>(id.ToString()));
            Assert.Equal(7, converters.ConvertTo<int?>("7"));
            // Nullable targets accept null input and return null instead of throwing.
            Assert.Null(converters.ConvertTo<int?>(null));
            Assert.Equal(Color.Green, converters.ConvertTo<Color>("Green"));
            // A type with no registered converter gives null from TryGetConverter, while ConvertTo
            // throws InvalidOperationException.
            Assert.Null(converters.TryGetConverter(typeof(Uri)));
            Assert.Throws<InvalidOperationException>(() => converters.ConvertTo<Uri>("http://x"));
        }

        [Fact]
        public void PositiveTimeSpanConverterReadsMillisecondsAndRefusesZero()
        {
            var converter = new PositiveTimeSpanTypeConverter();

            // Input is read as milliseconds, so 3600000 is one hour, and output is whole
            // milliseconds as text.
            Assert.Equal(TimeSpan.FromHours(1), converter.ConvertFrom(null, null, "3600000"));
            Assert.Equal("1500", converter.ConvertTo(null, null, TimeSpan.FromMilliseconds(1500), typeof(string)));
            // Zero is rejected as out of range for a positive span.
            Assert.Throws<ArgumentOutOfRangeException>(() => converter.ConvertFrom(null, null, "0"));
        }

        [Fact]
        public void TextParsersRoundTripAndIgnoreForeignText()
        {
            // Mono's HttpUtility otherwise looks its encoder up in a web configuration, which
            // replaces the application's configuration for the rest of the process.
            System.Web.Util.HttpEncoder.Current = System.Web.Util.HttpEncoder.Default;
            // Markup characters, quotes and an empty value check that escaping survives both
            // formats.
            var texts = new TextDictionary { { "greeting", "Hello <world> & \"you\"" }, { "empty", "" } };
            foreach (var parser in new IParser[] { new DefaultJsonParser(), new DefaultXmlParser() })
            {
                // Each parser handles only text that starts with its own prefix, and both
                // Serialize and Deserialize give null for a foreign prefix.
                var prefix = parser is DefaultJsonParser ? DefaultJsonParser.JsonPrefix : DefaultXmlParser.XmlPrefix;
                var text = parser.Serialize(prefix, texts);

                Assert.StartsWith(prefix, text);
                Assert.Equal(texts, parser.Deserialize(text));
                Assert.Null(parser.Serialize("text/plain:", texts));
                Assert.Null(parser.Deserialize("text/plain:abc"));
            }
            // A bare XML prefix yields an empty dictionary, while XML of an unexpected shape gives
            // null rather than an exception.
            Assert.Empty(new DefaultXmlParser().Deserialize(DefaultXmlParser.XmlPrefix));
            Assert.Null(new DefaultXmlParser().Deserialize(DefaultXmlParser.XmlPrefix + "<r><x c=\"a\">b</x></r>"));
        }

        [Fact]
        public void SafeSubstringAndSynchronizedCache()
        {
            // A start at or beyond the end gives an empty string, and an over-long length is
            // clipped to what remains.
            Assert.Equal("", "abc".SafeSubstring(3, 2));
            Assert.Equal("", "abc".SafeSubstring(5, 2));
            Assert.Equal("bc", "abc".SafeSubstring(1, 10));
            var cache = new SynchronizedCache<string, object>();
            var first = cache.FetchOrCreateItem("k", () => new object());
            // The second factory goes unused once the key exists, so the same instance comes back.
            Assert.Same(first, cache.FetchOrCreateItem("k", () => new object()));
        }
    }
}
