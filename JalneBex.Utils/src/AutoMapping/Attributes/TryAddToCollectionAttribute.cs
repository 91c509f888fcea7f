using System;

namespace JalneBex.Utils.AutoMapping.Attributes
{
    /// <summary>
    /// If set to true, tryies to add elements to a target collection or array property.
    /// And does not complain if it fails.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class TryAddToCollectionAttribute
        : Attribute
    {
        private readonly bool _tryAdd;

        /// <summary>
        /// Initializes a new instance of the TryAddToCollectionAttribute class.
        /// Sets TryAdd value to true.
        /// </summary>
        public TryAddToCollectionAttribute()
        {
            // The parameterless form means the attribute written bare on a property turns trying
            // on; the mapping default set elsewhere is false.
            _tryAdd = true;
        }

        /// <summary>
        /// Initializes a new instance of the TryAddToCollectionAttribute class.
        /// </summary>
        /// <param name="tryAdd">Will set TryAdd to that value.</param>
        public TryAddToCollectionAttribute(bool tryAdd)
        {
            // Passing false lets a property opt out again when a broader default turned trying on.
            _tryAdd = tryAdd;
        }

        /// <summary>
        /// Gets whether to try adding elements to the target collection.
        /// </summary>
        public bool TryAdd
        {
            get { return _tryAdd; }
        }
    }
}
