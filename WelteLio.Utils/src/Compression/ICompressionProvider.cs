/*
 * Compresses streams, strings and objects into streams, with each Deflate method paired with the
 * Inflate method of the same kind.
 */
using System.IO;

namespace WelteLio.Utils.Compression
{
    public interface ICompressionProvider
    {
        Stream DeflateStream(Stream stream);
        Stream InflateStream(Stream stream);
        Stream DeflateString(string value);
        string InflateString(Stream stream);
        Stream DeflateObject(object instance);
        T InflateObject<T>(Stream stream);
    }
}
