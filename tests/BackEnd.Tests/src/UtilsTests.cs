/*
 * Exercises the serialization utilities. It covers deflate and inflate round trips for streams,
 * strings, byte arrays and objects, JSON round trips with the verbose string form, and stream
 * helpers that copy with prefixes, offsets and ranges. MailHolder is the shared payload, and its
 * MailAddress property puts a framework type with no parameterless constructor through both
 * compression and JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using WelteLio.Utils;
using WelteLio.Utils.Serialization;
using Xunit;

namespace BackEnd.Tests
{
    public class MailHolder
    {
        public MailAddress From { get; set; }
        public List<string> Tags { get; set; }
        /// <summary>
        /// This getter-only property has no setter, so the round trips must cope with it.
        /// </summary>
        public string ReadOnly { get { return "computed"; } }
    }

    public class UtilsTests
    {
        [Fact]
        public void CompressionRoundTripsStreamsStringsArraysAndObjects()
        {
            var text = string.Join(",", Enumerable.Repeat("repeated text", 100));
            var deflated = StreamUtils.StringToStream(text).DeflateStream();

            // One hundred repeats of the same text compress to fewer bytes than the text has
            // characters.
            Assert.True(deflated.Length < text.Length);
            Assert.Equal(text, deflated.InflateStream().StreamToString());
            Assert.Equal(text, text.DeflateString().InflateString());
            Assert.Equal(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 3 }.DeflateArray().InflateArray());
            Assert.Equal("x@y.com", new MailHolder { From = new MailAddress("x@y.com") }.DeflateObject().InflateObject<MailHolder>().From.Address);
        }

        [Fact]
        public void JsonSerializationRoundTripsAndLogsVerbosely()
        {
            var holder = new MailHolder { From = new MailAddress("a@b.org", "A B"), Tags = new List<string> { "t1", "t2" } };

            var copy = holder.Serialize().Deserialize<MailHolder>();
            Assert.Equal("A B", copy.From.DisplayName);
            Assert.Equal(new[] { "t1", "t2" }, copy.Tags);
            // Null renders as "<null>", and any other value gets its type name followed by a
            // braced body.
            Assert.Equal("<null>", ((object)null).ToVerboseString());
            Assert.StartsWith(typeof(MailHolder) + ": {", holder.ToVerboseString());
            Assert.Contains("a@b.org", holder.ToVerboseString());
        }

        [Fact]
        public void StreamUtilsCopyRangesAndPrefixes()
        {
            // The prefix bytes come first, so the result is 9 followed by "abc" as 97, 98, 99.
            var bytes = StreamUtils.StreamToByteArray(StreamUtils.StringToStream("abc"), new byte[] { 9 });
            Assert.Equal(new byte[] { 9, 97, 98, 99 }, bytes);
            // Offset 2 skips the 9 and the 'a', and a length of -1 reads to the end, giving "bc".
            Assert.Equal("bc", StreamUtils.ByteArrayToStream(bytes, 2, -1).StreamToString());
            var target = new System.IO.MemoryStream();
            // The copy takes 4 bytes starting at position 3, giving "3456".
            StreamUtils.StringToStream("0123456789").CopyRangeTo(3, 4, target, 2);
            // The target is rewound first because writing leaves its position at the end.
            Assert.Equal("3456", target.ResetToBegining().StreamToString());
            // A null stream gives null instead of throwing.
            Assert.Null(((System.IO.Stream)null).StreamToString());
        }
    }
}
