/*
 * Stores a MailAddress as a JSON object with one property that holds its full text, and rebuilds
 * it from that text. Reading is strict: apart from null and an empty object, anything other than
 * exactly one Address property with a non-empty string value throws.
 */
namespace WelteLio.Utils.Serialization
{
    using System;
    using System.Net.Mail;
    using Newtonsoft.Json;

    public class MailAddressConverter : JsonConverter
    {
        public const string AddressPropertyName = "Address";

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();

            var mailAddress = (MailAddress)value;

            writer.WritePropertyName(AddressPropertyName);
            // MailAddress.ToString includes the display name when one was set, so the name
            // survives the round trip through the string constructor used in ReadJson.
            writer.WriteValue(mailAddress.ToString());

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only new instances are produced, because a MailAddress has no settable properties
            // that could be filled in.
            if (existingValue != null)
                throw new InvalidOperationException("Can desirialize only into new object");

            // deserializer doesn't care what you're assigning if you didn't check that it was the correct type!
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType != JsonToken.StartObject)
                throw new InvalidOperationException("Expected start of the object");

            reader.Read(); // proceed further, first token should be a property name

            // An empty object {} is read as null rather than treated as an error.
            if (reader.TokenType == JsonToken.EndObject)
                return null; // default value

            if (reader.TokenType != JsonToken.PropertyName)
                throw new InvalidOperationException("Expected the property name");

            var name = (string)reader.Value;

            // The name match ignores case, so a lower-case "address" property is accepted as well.
            if (string.IsNullOrWhiteSpace(name) || string.Compare(name, AddressPropertyName, StringComparison.OrdinalIgnoreCase) != 0)
                throw new InvalidOperationException("Expected the Address property name");

            reader.Read();

            string address;
            if (reader.TokenType != JsonToken.String || string.IsNullOrWhiteSpace(address = (string)reader.Value))
                throw new InvalidOperationException("Expected non empty value of string type");

            // The reader must end on this EndObject so the serializer resumes after the value. A
            // second property, as in {"Address":"x","Name":"y"}, fails here.
            reader.Read();

            if (reader.TokenType != JsonToken.EndObject)
                throw new InvalidOperationException("Expected the end of the object");

            // objectType is MailAddress here, so this calls its single-string constructor, which
            // throws for text that does not parse as an address.
            return Activator.CreateInstance(objectType, address);
        }

        public override bool CanConvert(Type objectType)
        {
            return IsMailAddress(objectType);
        }

        public static bool IsMailAddress(Type objectType)
        {
            // This is an exact type comparison, so subclasses do not match.
            return objectType == typeof(MailAddress);
        }
    }
}
