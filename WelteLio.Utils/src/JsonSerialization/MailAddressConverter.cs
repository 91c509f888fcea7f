/*
 * Json.NET converter that writes a MailAddress as an object with a single Address property and
 * reads only that exact shape back. Any other token layout raises InvalidOperationException. The
 * result is built through the target type's constructor that takes one string.
 */
using System;
using System.Net.Mail;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelteLio.Utils.Resources;

namespace WelteLio.Utils.JsonSerialization
{
    public class MailAddressConverter : JsonConverter
    {
        public const string AddressPropertyName = "Address";

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            var mailAddress = (MailAddress) value;
            writer.WritePropertyName(AddressPropertyName);
            // MailAddress.ToString includes the display name when there is one, so the string
            // constructor used when reading can restore it.
            writer.WriteValue(mailAddress.ToString());
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Filling in an existing MailAddress is refused, because the value can only be set
            // through its constructor.
            if (existingValue != null)
                throw new InvalidOperationException("Can desirialize only into new object");

            if(reader.TokenType == JsonToken.Null)
                return null;

            if(reader.TokenType != JsonToken.StartObject)
                throw new InvalidOperationException("Expected start of the object");

            // Moves past StartObject. An empty object {} deserializes to null.
            reader.Read();

            if(reader.TokenType == JsonToken.EndObject)
                return null;

            if (reader.TokenType != JsonToken.PropertyName)
                throw new InvalidOperationException("Expected the property name");

            var propertyName = (string) reader.Value;
            // The property name is matched without regard to case, so "address" is accepted as
            // well as "Address".
            if(string.IsNullOrWhiteSpace(propertyName) || string.Compare(propertyName, AddressPropertyName, StringComparison.OrdinalIgnoreCase) != 0)
                throw new InvalidOperationException("Expected the Address property name");

            reader.Read();
            string address;
            if (reader.TokenType != JsonToken.String || string.IsNullOrWhiteSpace(address = (string)reader.Value))
                throw new InvalidOperationException("Expected non empty value of string type");

            // After this check the reader is left on EndObject, which is where Json.NET expects it
            // when a converter returns.
            reader.Read();
            if (reader.TokenType != JsonToken.EndObject)
                throw new InvalidOperationException("Expected the end of the object");

            return Activator.CreateInstance(objectType, new object[]{address});
        }

        public override bool CanConvert(Type objectType)
        {
            return IsMailAddress(objectType);
        }

        public static bool IsMailAddress(Type objectType)
        {
            return objectType == typeof(MailAddress);
        }
    }
}
