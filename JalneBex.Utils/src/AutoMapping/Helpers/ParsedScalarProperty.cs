/*
 * Handles a property holding a single value rather than a collection, reading and writing it
 * through the shared Configuration. MakeQueryParameter turns the value into text with the
 * configured helper and returns name=value, encoding the value only when an encoder exists and
 * encode is true. SetValue decodes string input when an encoder is set, then passes it through the
 * Converter chosen in Initialize before invoking the setter.
 */
using System.Reflection;
using System.Text;
using JalneBex.Utils.AutoMapping.Interfaces;

namespace JalneBex.Utils.AutoMapping.Helpers
{
    public class ParsedScalarProperty : ParsedPropertyBase
    {
        public override bool IsCollection
        {
            get{ return false; }
        }

        public override string MakeQueryParameter(object thisObject, bool encode)
        {
            var builder = new StringBuilder(1024);

            var propertyValue = Configuration.ConvertToStringHelper(GetValue(thisObject));

            // A null or empty text gives null rather than a bare "name=" entry.
            if(string.IsNullOrEmpty(propertyValue))
                return null;

            var encoder = Configuration.StringEncoder;

            if(encoder == null)
                return builder.Append(QueryParameterName).Append("=").Append(propertyValue).ToString();

            return builder.Append(QueryParameterName).Append("=").Append(encode ? encoder.Encode(propertyValue) : propertyValue).ToString();
        }

        public override void SetValue(object thisObject, object value)
        {
            var encoder = Configuration.StringEncoder;

            if(encoder != null)
            {
                var s = value as string;
                // Only string values are decoded; any other value goes to the Converter unchanged.
                SetMethod.Invoke(thisObject, s != null ? new[] { Converter(Configuration.StringEncoder.Decode(s)) } : new[] { Converter(value) });
            }
            else
                SetMethod.Invoke(thisObject, new [] { Converter(value) });
        }

        protected override ParsedPropertyBase Initialize(MappingConfiguration configuration, PropertyInfo info)
        {
            // A null from base initialization rejects the property, so a Converter is looked up
            // only for accepted properties.
            if(base.Initialize(configuration, info) == null)
                return null;

            Converter = Configuration.ConverterFactory.TryGetConverter(PropertyType);

            return this;
        }
    }
}
