/*
 * JSON implementation of ISerializationProvider built on Json.NET and SmartContractResolver. The
 * static string methods hold the serializer settings. The stream methods only convert between
 * streams and strings through StreamUtils and delegate to the string methods.
 */
using System.IO;
using WelteLio.Utils.Serialization;
using Newtonsoft.Json;

namespace WelteLio.Utils.JsonSerialization
{
    /// <summary>
    /// Default json serializer. Uses <see cref="SmartContractResolver"/> so that many non-json serializable types are supported.
    /// </summary>
    public class DefaultJsonSerializer : ISerializationProvider
    {
        public static string SerializeToString(object instance)
        { 
            // TypeNameHandling.Auto writes a $type entry only where the runtime type differs from
            // the declared one. This lets deserialization with the same setting restore derived
            // types.
            return JsonConvert.SerializeObject(instance, Formatting.None, new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    ContractResolver = new SmartContractResolver()
                });
        }

        public static T DeserializeFromString<T>(string value)
        {
            // Reading also allows non-public parameterless constructors, so types without a public
            // one can still be rebuilt.
            return JsonConvert.DeserializeObject<T>(value, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ContractResolver = new SmartContractResolver(),
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            });
        }
        
        public Stream Serialize(object instance)
        {
            return StreamUtils.StringToStream(SerializeToString(instance));
        }

        public T Deserialize<T>(Stream stream)
        {
            // A missing stream (e.g. a missing blob) reads as null.
            var text = StreamUtils.StreamToString(stream);
            // When the text is null, default(T) is returned without calling the deserializer, for
            // example null for reference types and 0 for int.
            return text == null ? default(T) : DeserializeFromString<T>(text);
        }
    }
}
