/*
 * Compresses and decompresses streams, strings, byte arrays and JSON-serialized objects with
 * SharpZipLib's deflater at best compression, collecting results in a MemoryStream. The object
 * helpers chain DefaultJsonSerializer with the string helpers, so each Deflate method must be
 * paired with the Inflate method of the same kind. Every deflater or inflater stream has
 * IsStreamOwner false and is disposed before the result is used, which finishes the compressed
 * data but leaves the surrounding streams open.
 */
namespace WelteLio.Utils
{
    using System.IO;
    using System.IO.Compression;
    using ICSharpCode.SharpZipLib.Zip.Compression;
    using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
    using Serialization;

    /// <summary>
    // https://github.com/icsharpcode/SharpZipLib/wiki/GZip-and-Zip-Compression-Streams-%28how-to%29
    // http://stackoverflow.com/questions/14275064/how-to-decompress-gzip-file-from-c-sharp
    /// </summary>
    public static class CompressionUtils
    {
        private const int DefaultBufferSize = 64 * 1024; // doh! depending on the size this can slow down as buffer increases!
        /// <summary>
        /// This is only the starting capacity; the MemoryStream grows past 16 KB when the output is
        /// larger.
        /// </summary>
        private const int DefaultInitialMemoryStreamSize = 16 * 1024;

        public static Stream DeflateStream(this Stream originalStream)
        {
            var outputStream = new MemoryStream(DefaultInitialMemoryStreamSize);

            // Disposing the deflater at the end of this using finishes the compressed data, so
            // returning earlier would give truncated output. IsStreamOwner false keeps
            // outputStream open for the caller.
            using (var deflateStream = new DeflaterOutputStream(outputStream, new Deflater(Deflater.BEST_COMPRESSION), DefaultBufferSize) { IsStreamOwner = false })
                originalStream.CopyStream(deflateStream);

            return outputStream.ResetToBegining();
        }

        public static Stream InflateStream(this Stream compressedStream)
        {
            var outputStream = new MemoryStream(DefaultInitialMemoryStreamSize);

            // The caller keeps ownership of compressedStream, so it is not closed here.
            using (var decompressionStream = new InflaterInputStream(compressedStream) { IsStreamOwner = false })
                decompressionStream.CopyStream(outputStream);

            return outputStream.ResetToBegining();
        }

        public static Stream DeflateObject(this object instance)
        {
            // A null instance gives null rather than an empty stream, and InflateObject turns a
            // null stream back into default(T).
            return (instance == null) ? null : DefaultJsonSerializer.Serialize(instance).DeflateString();
        }

        public static T InflateObject<T>(this Stream compressedStream)
        {
            return (compressedStream == null) ? default(T) : DefaultJsonSerializer.Deserialize<T>(compressedStream.InflateString());
        }

        public static Stream DeflateString(this string instance)
        {
            // Empty and whitespace-only strings give null, so they do not round-trip:
            // InflateString returns null for them, not the original text.
            if (string.IsNullOrWhiteSpace(instance))
                return null;

            var outputStream = new MemoryStream(DefaultInitialMemoryStreamSize);

            // The writer is disposed first, which flushes its text into the deflater, and then the
            // deflater finishes; outputStream survives both because IsStreamOwner is false.
            using (var zipStream = new DeflaterOutputStream(outputStream, new Deflater(Deflater.BEST_COMPRESSION), DefaultBufferSize) { IsStreamOwner = false })
            using (var writer = new StreamWriter(zipStream))
                writer.Write(instance);

            return outputStream.ResetToBegining();
        }

        public static string InflateString(this Stream compressedStream)
        {
            if (compressedStream == null)
                return null;

            // The StreamReader default of UTF-8 matches the StreamWriter default used in
            // DeflateString.
            using (var decompressionStream = new InflaterInputStream(compressedStream) { IsStreamOwner = false })
            using (var reader = new StreamReader(decompressionStream))
                return reader.ReadToEnd();
        }

        public static byte[] DeflateArray(this byte[] data)
        {
            using (var compressedStream = new MemoryStream(DefaultInitialMemoryStreamSize))
            {
                using (var deflateStream = new DeflaterOutputStream(compressedStream, new Deflater(Deflater.BEST_COMPRESSION), DefaultBufferSize) { IsStreamOwner = false })
                using (var sourceStream = new MemoryStream(data))
                    sourceStream.CopyStream(deflateStream);

                // ToArray runs only after the deflater has been disposed, so the array holds the
                // finished data.
                return compressedStream.ToArray();
            }
        }

        public static byte[] InflateArray(this byte[] inputArray)
        {
            using (var compressedStream = new MemoryStream(inputArray))
            using (var outputStream = new MemoryStream(DefaultInitialMemoryStreamSize))
            {
                using (var inputStream = new InflaterInputStream(compressedStream) { IsStreamOwner = false })
                    inputStream.CopyStream(outputStream);

                return outputStream.ToArray();
            }
        }
    }
}
