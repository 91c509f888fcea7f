/*
 * Compresses and decompresses streams, strings and serialized objects with SharpZipLib's deflate
 * format, and puts each result in a new in-memory buffer. The object methods go through the
 * SerializationUtils extensions. DeflateObject serializes the instance and then runs
 * DeflateStream, and InflateObject runs InflateStream and then deserializes that buffer. Every
 * compressor and decompressor is created with IsStreamOwner off, so disposing it leaves the
 * caller's stream and the output buffer open.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using WelteLio.Utils.Serialization;

namespace WelteLio.Utils.Compression
{
    public class DefaultCompressionProvider : ICompressionProvider
    {
        private const int DefaultBufferSize = 64*1024;
        private const int DefaultInitialMemoryStreamSize = 16 * 1024;

        public Stream DeflateStream(Stream stream)
        {
            var outputStream = new MemoryStream(DefaultInitialMemoryStreamSize);
            // The using block has to end before the buffer is handed back, because disposing the
            // compressor writes the last compressed bytes into it.
            using (var compressor = new DeflaterOutputStream(outputStream, new Deflater(Deflater.BEST_COMPRESSION), DefaultBufferSize) { IsStreamOwner = false })
                stream.CopyTo(compressor);
            
            return outputStream.ResetToBegining();
        }

        public Stream InflateStream(Stream stream)
        {
            var outputStream = new MemoryStream(DefaultInitialMemoryStreamSize);
            using (var decompressor = new InflaterInputStream(stream) { IsStreamOwner = false })
                decompressor.CopyTo(outputStream);

            return outputStream.ResetToBegining();
        }
        
        public Stream DeflateString(string value)
        {
            // Null, empty or whitespace-only text gives null instead of a compressed stream.
            if(string.IsNullOrWhiteSpace(value))
                return null;

            var outputStream = new MemoryStream(DefaultInitialMemoryStreamSize);
            using (var compressor = new DeflaterOutputStream(outputStream, new Deflater(Deflater.BEST_COMPRESSION), DefaultBufferSize) { IsStreamOwner = false })
            using(var writer = new StreamWriter(compressor))
                writer.Write(value);

            return outputStream.ResetToBegining();
        }

        public string InflateString(Stream stream)
        {
            if (stream == null)
                return null;

            // Disposing the reader also disposes the decompressor, but with IsStreamOwner off the
            // caller's stream stays open.
            using (var decompressor = new InflaterInputStream(stream) { IsStreamOwner = false })
            using(var reader = new StreamReader(decompressor))
                return reader.ReadToEnd();
        }

        public Stream DeflateObject(object instance)
        {
            if (instance == null)
                return null;

            using (var serializedStream = instance.Serialize())
                return DeflateStream(serializedStream);
        }

        public T InflateObject<T>(Stream stream)
        {
            if (stream == null)
                return default(T);

            // The inflated buffer is needed only for deserialization and is disposed afterwards.
            // The compressed input stays with the caller.
            using (var inflatedStream = InflateStream(stream))
                return inflatedStream.Deserialize<T>();
        }
    }
}
