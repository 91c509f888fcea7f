using System;
using System.IO;
using System.Text;

namespace WelteLio.Utils
{
    /// <summary>
    /// Stream, text and byte array conversions; text is UTF-8 without a byte order mark.
    /// </summary>
    public static class StreamUtils
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static Stream ResetToBegining(this Stream stream)
        {
            stream.Position = 0;
            return stream;
        }

        public static void CopyStream(this Stream source, Stream destination)
        {
            source.CopyTo(destination);
        }

        public static Stream StringToStream(string value)
        {
            return new MemoryStream(StringToByteArray(value));
        }

        public static string StreamToString(this Stream stream)
        {
            if (stream == null)
                return null;
            using (var reader = new StreamReader(stream, Utf8, true, 4096, true))
                return reader.ReadToEnd();
        }

        public static byte[] StringToByteArray(string value)
        {
            return Utf8.GetBytes(value);
        }

        public static byte[] StreamToByteArray(this Stream stream)
        {
            return StreamToByteArray(stream, new byte[0]);
        }

        /// <summary>
        /// The prefix, then the stream's bytes from its current position.
        /// </summary>
        public static byte[] StreamToByteArray(Stream stream, byte[] prefix)
        {
            var buffer = new MemoryStream();
            buffer.Write(prefix, 0, prefix.Length);
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }

        /// <summary>
        /// count -1 takes the bytes up to the end.
        /// </summary>
        public static Stream ByteArrayToStream(byte[] bytes, int offset, int count)
        {
            return new MemoryStream(bytes, offset, count == -1 ? bytes.Length - offset : count, false);
        }

        /// <summary>
        /// Copies count bytes from offset of the source into the destination.
        /// </summary>
        public static void CopyRangeTo(this Stream source, long offset, int count, Stream destination, int bufferSize)
        {
            source.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[bufferSize];
            while (count > 0)
            {
                var read = source.Read(buffer, 0, Math.Min(bufferSize, count));
                if (read <= 0)
                    throw new EndOfStreamException();
                destination.Write(buffer, 0, read);
                count -= read;
            }
        }
    }
}
