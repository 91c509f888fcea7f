using System;

namespace JalneBex.Utils.Globalization
{
    /// <summary>
    /// globalization culture fallback sequence
    /// </summary>
    public static class CultureFallbackSequence
    {
        /// <summary>
        /// ThreadStatic gives each thread its own list; a thread that never calls Configure reads
        /// null, and a static initializer would set only the first thread's copy.
        /// </summary>
        [ThreadStatic]
        static string[] _sequence;        

        /// <summary>
        /// Sequence such as "fr-FR;fr-CA;fr"
        /// </summary>
        public static string[] Sequence
        {
            get { return _sequence; }
        }

        /// <summary>
        /// Configures language fallback sequence such as "fr-FR;fr-CA;fr"
        /// </summary>
        public static void Configure(string fallbackSequence)
        {
            // Null clears the setting; empty entries are dropped, so "fr-FR;;fr" yields two codes
            // and ";" yields an empty array, not null.
            _sequence = fallbackSequence != null
                ? fallbackSequence.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                : null;
        }
    }
}
