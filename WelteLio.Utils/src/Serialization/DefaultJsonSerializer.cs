/*
 * Converts objects to compact JSON and back with matching settings, so that DeflateObject output
 * can be read by InflateObject.
 */
namespace WelteLio.Utils.Serialization
{
    using Newtonsoft.Json;

    public static class DefaultJsonSerializer
    {
        public static string Serialize(object instance)
        {
            // Auto writes a $type name only where the runtime type differs from the declared type,
            // and the resolver sends NameValueCollection and MailAddress values to the custom
            // converters.
            return JsonConvert.SerializeObject(instance, Formatting.None, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ContractResolver = new SmartContractResolver()
            });
        }

        public static T Deserialize<T>(string value)
        {
            // Reading $type back needs the same TypeNameHandling as Serialize, and private
            // parameterless constructors are allowed.
            return JsonConvert.DeserializeObject<T>(value, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                ContractResolver = new SmartContractResolver()
            });
        }
    }
}
