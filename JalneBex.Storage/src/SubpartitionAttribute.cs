using System;
using JalneBex.Utils;

namespace JalneBex.Storage
{
    /// <summary>
    /// Specifies a subpartition for all of the class constructor instances.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class SubpartitionAttribute : Attribute
    {
        /// <summary>
        /// Keyed by the queried type, so a derived class gets its own entry even when its value
        /// comes from an inherited mark; a cached null records that no mark was found.
        /// </summary>
        static readonly SynchronizedCache<Type, string> Partitions = new SynchronizedCache<Type, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SubpartitionAttribute"/> class.
        /// </summary>
        /// <param name="value">The subpartition value.</param>
        public SubpartitionAttribute(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets the partition for the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The subpartition if specified for the class type, null otherwise.</returns>
        public static string GetPartitionFor(Type type)
        {
            return Partitions.FetchOrCreateItem(type, () => GetSubpartitionAttributeValue(type));
        }

        static string GetSubpartitionAttributeValue(Type type)
        {
            // Passing true searches base classes too, which works with Inherited = true on the
            // attribute usage.
            var customAttributes = (SubpartitionAttribute[])type.GetCustomAttributes(typeof(SubpartitionAttribute), true);

            // AllowMultiple = false means at most one attribute applies, so the first element is
            // the answer.
            return customAttributes != null && customAttributes.Length != 0 ? customAttributes[0].Value : null;
        }
    }
}
