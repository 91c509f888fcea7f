/*
 * Writes a NameValueCollection, or any subclass, as a flat JSON object of string values and reads
 * such an object back. Each key is written once with the indexer's value, so a key that holds
 * several values comes back as one comma-joined value.
 */
namespace WelteLio.Utils.Serialization
{
    using System;
    using System.Collections.Specialized;
    using Newtonsoft.Json;

    public class NameValueCollectionConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();

            var collection = (NameValueCollection)value;

            foreach (var key in collection.AllKeys)
            {
                writer.WritePropertyName(key);
                // The indexer joins multiple values with commas: after Add("a","1") and
                // Add("a","2") this writes "a":"1,2", which reads back as the single value "1,2".
                writer.WriteValue(collection[key]);
            }

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // deserializer doesn't care what you're assigning if you didn't check that it was the correct type!
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType != JsonToken.StartObject)
                throw new InvalidOperationException("Expected start of the object");

            // A supplied collection is filled in place, so its existing entries stay and repeated
            // names append values. Otherwise objectType's parameterless constructor builds a new
            // instance of that exact subclass.
            if (existingValue == null)
                existingValue = Activator.CreateInstance(objectType);

            var collection = (NameValueCollection)existingValue;

            reader.Read(); // move to the next token

            while (reader.TokenType != JsonToken.EndObject)
            {
                if (reader.TokenType != JsonToken.PropertyName)
                    throw new InvalidOperationException("Expected the property name");

                var name = (string)reader.Value;

                reader.Read(); // look at value type

                // Null values are kept as null entries; numbers, booleans or nested objects throw.
                if (reader.TokenType == JsonToken.Null)
                    collection.Add(name, null);
                else
                {
                    if (reader.TokenType != JsonToken.String)
                        throw new InvalidOperationException("Expected the value of string type");

                    collection.Add(name, (string)reader.Value);
                }

                // Moves past the value so that the loop test sees the next property name or the
                // closing EndObject, where the reader is left for the serializer.
                reader.Read(); // move onto the next thing. 
            }

            return collection;
        }

        public override bool CanConvert(Type objectType)
        {
            return IsNameValueCollection(objectType);
        }

        public static bool IsNameValueCollection(Type objectType)
        {
            // Unlike IsMailAddress, this also accepts subclasses.
            return objectType == typeof(NameValueCollection) || objectType.IsSubclassOf(typeof(NameValueCollection));
        }
    }
}
