using System;

namespace JalneBex.Utils.AutoMapping.Attributes
{
    /// <summary>
    /// Defines collection generic type. If we want to convert to or from collection which does not have a
    /// generic one parameter (IEnumerable - has 0 params, IDictionary has 2 params), then we need to tell what type of a collection we want to
    /// convert to (or from). This attribute informs mapper which collection we have here. This attribute is required
    /// here if there is no default setting is set up. But if it is set up then it overrides a default one.
    /// It also says to a mapper that a particular property must be converted to or from collection. Which one is determined by the property type itself.
    /// The type of the collection must have a default constructor and must be enumerable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CollectionTypeAttribute : Attribute
    {
        /// <summary>
        /// Not checked here; a null or non-enumerable type is only detected when a mapper uses it.
        /// </summary>
        private readonly Type _collectionType;

        /// <summary>
        /// A default constructor.
        /// </summary>
        /// <param name="collectionType">A type of a collection</param>
        public CollectionTypeAttribute(Type collectionType)
        {
            _collectionType = collectionType;
        }

        /// <summary>
        /// Returns a type of a collection that we are going to convert to or from.
        /// </summary>
        public Type CollectionType
        {
            get { return _collectionType; }
        }
    }
}
