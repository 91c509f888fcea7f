using JalneBex.Utils.Resources;
using System;

namespace JalneBex.Utils
{
    /// <summary>
    /// Adds Substring method that does not throw any exceptions
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Works like a regular substring, but it returns an empty string if start is greather than string's length.
        /// In all other cases an exception will be thrown.
        /// </summary>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public static string SafeSubstring(this string value, int start, int length)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            if (length < 0)
                throw new ArgumentOutOfRangeException("length", Text.length_cannot_be_less_than_zero);

            var strLength = value.Length;

            // Only a negative start throws; a start at or past the end yields an empty string.
            if (start < 0)
                throw new ArgumentOutOfRangeException("start");

            if (length == 0)
                return string.Empty;

            // Clamps to the tail: "abcde" with start 3 and length 10 gives length 2, "de".
            if (start + length > strLength)
                length = strLength - start;

            return length > 0 ? value.Substring(start, length) : string.Empty;
        }
    }
}
