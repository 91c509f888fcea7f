/*
 * Lets the configuration system turn a type-name string into a TypeAndName and back again, leaving
 * every other source or target type to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using JalneBex.Storage.StorageConfiguration;

namespace JalneBex.Storage.StorageConfiguration
{
    /// <summary>
    /// Converts from string to JalneBex.Storage.StorageConfiguration.TypeAndName
    /// </summary>
    public class TypeAndNameConverter : TypeConverter 
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return (sourceType == typeof (string)) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var name = value as string;
            if (name == null)
            {
                return base.ConvertFrom(context, culture, value);
            }

            // TypeAndName resolves the name with Type.GetType, ignoring case and throwing on
            // failure, so an unknown type name in the configuration surfaces as an exception here.
            return new TypeAndName(name);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType != typeof(string))
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }

            var typeToConvert = value as TypeAndName;
            if (typeToConvert == null)
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }

            // Returns the stored name: the original string when it was parsed from text, or the
            // assembly-qualified name when it was built from a Type.
            return typeToConvert.Name;
        }
    }
}
