/*
 * Json.NET converter that writes a NameValueCollection, or any subclass of it, as a flat JSON
 * object of string properties and reads such an object back. When reading, it either fills a
 * collection that was passed in or creates one of the requested type. It accepts only string or
 * null property values.
 */
using System;
using System.Collections.Specialized;
using Newtonsoft.Json;
using WelteLio.Utils.Resources;

namespace WelteLio.Utils.JsonSerialization
{
    public class NameValueCollectionConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            var collection = (NameValueCollection) value;
            foreach (var key in collection.AllKeys)
            {
                writer.WritePropertyName(key);
                // The indexer joins several values under one key with commas. A key holding 1 and
                // 2 is therefore written as "1,2" and read back as a single value.
                writer.WriteValue(collection[key]);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if(reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType != JsonToken.StartObject)
                throw new InvalidOperationException(Text.expected_start_of_object);

            // Creating an instance of the requested type needs a public parameterless constructor.
            if (existingValue == null)
                existingValue = Activator.CreateInstance(objectType);

            var collection = (NameValueCollection) existingValue;

            reader.Read();

            while (reader.TokenType !=JsonToken.EndObject)
            {
                if (reader.TokenType != JsonToken.PropertyName)
                    throw new InvalidOperationException(Text.expected_property_name);

                var name = (string) reader.Value;
                
                reader.Read();

                // Add appends instead of replacing, so a name that appears twice in the JSON, such
                // as {"a":"1","a":"2"}, ends up with both values and reads as "1,2". A JSON null
                // is stored as a null value.
                if (reader.TokenType == JsonToken.Null)
                {
                    collection.Add(name, null);
                }
                else
                {
                    if(reader.TokenType != JsonToken.String)
                        throw new InvalidOperationException(Text.expected_string_value);

                    collection.Add(name, (string) reader.Value);
                }

                // Moves to the next property name or to EndObject. The loop stops on EndObject,
                // which leaves the reader where Json.NET expects it.
                reader.Read();
            }

            return collection;
        }

        public override bool CanConvert(Type objectType)
        {
            return IsNameValueCollection(objectType);
        }

        public static bool IsNameValueCollection(Type objectType)
        {
            return objectType == typeof(NameValueCollection) ||
                   objectType.IsSubclassOf(typeof (NameValueCollection));
        }
    }
}
