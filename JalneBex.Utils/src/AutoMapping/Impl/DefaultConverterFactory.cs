/*
 * Builds a table of converters keyed by target type that turn stored values into CLR values, and
 * turn values back into text through the string entry. TryGetConverter wraps a table entry, builds
 * enum converters on demand, and reuses the underlying type's converter for a Nullable type.
 * ConvertTo throws when no converter exists. TryGetConverter returns null instead, so it is the
 * call to use for types that may be unsupported.
 */
using System;
using System.Globalization;
using System.Xml;
using JalneBex.Utils.AutoMapping.Interfaces;
using JalneBex.Utils.Resources;

namespace JalneBex.Utils.AutoMapping.Impl
{
    /// <summary>
    /// Converts between values and their text in the XML (Edm) forms: round-trip UTC dates,
    /// "true"/"false", invariant numbers, base64 for byte arrays.
    /// </summary>
    public class DefaultConverterFactory : IConverterFactory
    {
        private readonly ConverterDictionary _converters = new ConverterDictionary();

        public DefaultConverterFactory()
        {
            _converters[typeof(string)] = ToText;
            // A string is read as an XML date in UTC. Any other value goes through Convert and
            // then AsUtc, so a result with unspecified kind keeps its clock time and is labelled
            // UTC.
            _converters[typeof(DateTime)] = v => v is string ? XmlConvert.ToDateTime((string)v, XmlDateTimeSerializationMode.Utc) : AsUtc(Convert.ToDateTime(v, CultureInfo.InvariantCulture));
            _converters[typeof(Guid)] = v => v is string ? new Guid((string)v) : v is byte[] ? new Guid((byte[])v) : Fail(v, typeof(Guid));
            _converters[typeof(bool)] = v => v is string ? XmlConvert.ToBoolean(((string)v).ToLowerInvariant()) : Convert.ToBoolean(v, CultureInfo.InvariantCulture);
            _converters[typeof(byte[])] = v => v is string ? Convert.FromBase64String((string)v) : v is Guid ? ((Guid)v).ToByteArray() : Fail(v, typeof(byte[]));
            foreach (var type in new[] { typeof(int), typeof(long), typeof(double), typeof(short), typeof(byte), typeof(decimal), typeof(float) })
            {
                // Each lambda captures its own numberType. For example, the int entry turns "42"
                // into 42 and the double entry turns "1.5" into 1.5, both by invariant rules.
                var numberType = type;
                _converters[numberType] = v => Convert.ChangeType(v, numberType, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Null when the type has no converter.
        /// </summary>
        public Func<object, object> TryGetConverter(Type type)
        {
            Func<object, object> converter;
            // The wrapper bypasses the converter for null and for a value whose exact type is
            // already the target. A string given to the string entry therefore comes back
            // unchanged.
            if (_converters.TryGetValue(type, out converter))
                return v => v == null || v.GetType() == type ? v : converter(v);

            if (type.IsEnum)
                return v => v is string ? Enum.Parse(type, (string)v, true) : Enum.ToObject(type, v);

            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying == null)
                return null;

            // For int? this reuses the int converter, and null or an empty string gives null. So
            // "" becomes null rather than a parse error.
            var inner = TryGetConverter(underlying);
            return inner == null ? null : new Func<object, object>(v => v == null || (v is string && ((string)v).Length == 0) ? null : inner(v));
        }

        public T ConvertTo<T>(object value)
        {
            var converter = TryGetConverter(typeof(T));
            if (converter == null)
                throw new InvalidOperationException(string.Format(Text.cannot_find_converter_for, typeof(T)));

            return (T)converter(value);
        }

        private static object ToText(object value)
        {
            if (value is DateTime)
                return AsUtc((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (value is byte[])
                return Convert.ToBase64String((byte[])value);
            if (value is double)
                return XmlConvert.ToString((double)value);

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static DateTime AsUtc(DateTime value)
        {
            return value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
        }

        private static object Fail(object value, Type type)
        {
            throw new InvalidCastException(string.Format(Text.cannot_convert_from_to, value.GetType(), type));
        }
    }
}
