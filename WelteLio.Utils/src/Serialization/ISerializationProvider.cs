using System.IO;

namespace WelteLio.Utils.Serialization
{
    public interface ISerializationProvider
    {
        /// <summary>
        /// A seekable stream at position 0.
        /// </summary>
        Stream Serialize(object instance);

        T Deserialize<T>(Stream stream);
    }
}
