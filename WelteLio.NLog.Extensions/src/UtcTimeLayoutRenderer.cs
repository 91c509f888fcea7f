/*
 * Renders the event timestamp in UTC as year-month-day hour:minute:second.fraction followed by Z,
 * for layouts that use ${utctime}. Append converts the time once, then writes each field through
 * small helpers that build zero-padded digits by adding to '0'.
 */
using System.Text;
using NLog;
using NLog.LayoutRenderers;

namespace WelteLio.NLog.Extensions
{
    [LayoutRenderer(UtcTimeLayoutRendererFormatString)]
    public class UtcTimeLayoutRenderer : LayoutRenderer
    {
        public const string UtcTimeLayoutRendererFormatString = "utctime";

        /// <summary>
        /// Expects 0 to 99; larger values yield non-digit characters.
        /// </summary>
        private static void Append2DigitsZeroPadded(StringBuilder builder, int number)
        {
            // For 7 this writes '0' then '7'.
            builder.Append((char) ((number/10) + '0'));
            builder.Append((char) ((number%10) + '0'));
        }

        /// <summary>
        /// Keeps only the last four digits, so 12345 writes "2345".
        /// </summary>
        private static void Append4DigitsZeroPadded(StringBuilder builder, int number)
        {
            // Each digit is taken by dividing and keeping the remainder of 10, so 42 writes
            // "0042".
            builder.Append((char) (((number/1000)%10) + '0'));
            builder.Append((char) (((number/100)%10) + '0'));
            builder.Append((char) (((number/10)%10) + '0'));
            builder.Append((char) (((number/1)%10) + '0'));
        }

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // A timestamp whose kind is unspecified is treated as local time when it is converted.
            var time = logEvent.TimeStamp.ToUniversalTime();

            {
                // The year is not padded, so year 999 would write "999".
                builder.Append(time.Year);
                builder.Append('-');
                Append2DigitsZeroPadded(builder, time.Month);
                builder.Append('-');
                Append2DigitsZeroPadded(builder, time.Day);
                builder.Append(' ');
                Append2DigitsZeroPadded(builder, time.Hour);
                builder.Append(':');
                Append2DigitsZeroPadded(builder, time.Minute);
                builder.Append(':');
                Append2DigitsZeroPadded(builder, time.Second);
                builder.Append('.');
                // Ticks are 100 ns, so the remainder of one second divided by 1000 gives tenths of
                // a millisecond: 5,678,900 ticks write "5678".
                Append4DigitsZeroPadded(builder, (int) ((time.Ticks%10000000)/1000));
                // Z marks the text as UTC.
                builder.Append('Z');
            }
        }
    }
}
