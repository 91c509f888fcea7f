/*
 * Reads configuration text such as "1500" as a 1.5-second TimeSpan and writes it back. Zero or
 * negative values are rejected on reading.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using JalneBex.Utils.Resources;

namespace JalneBex.Utils
{
    /// <summary>
    /// Reads a configuration value written in whole milliseconds as a TimeSpan greater than zero.
    /// </summary>
    public class PositiveTimeSpanTypeConverter : ConfigurationConverterBase
    {
        public override object ConvertFrom(ITypeDescriptorContext ctx, CultureInfo ci, object data)
        {
            // Non-numeric or null text throws from long.Parse before the range check is reached.
            var timeSpan = TimeSpan.FromMilliseconds(long.Parse((string)data, CultureInfo.InvariantCulture));
            if (timeSpan <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("data", Text.time_span_must_be_positive);

            return timeSpan;
        }

        public override object ConvertTo(ITypeDescriptorContext ctx, CultureInfo ci, object value, Type type)
        {
            // Writing truncates to whole milliseconds, so 1.9 ms is written as "1".
            return ((long)((TimeSpan)value).TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
        }
    }
}
