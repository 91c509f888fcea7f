using System.Collections.Generic;
using JalneBex.Utils.AutoMapping.Helpers;

namespace JalneBex.Utils.AutoMapping
{
    /// <summary>
    /// Provides an instance of a type AutoMap, which allows to perform transformation back and forward between
    /// query string embeeded objects ans real ones
    /// </summary>
    public class TypeMapper : MapperBase
    {
        private static TypeMapper _default;

        /// <summary>
        /// Default settings for a map are used
        /// </summary>
        public TypeMapper()
        {
            // Mappers made this way swallow conversion failures by default.
            SupressConversionExceptions = true;
        }

        /// <seealso cref="UriMapper"/>
        public static TypeMapper Default 
        {
            // A value set here takes precedence; the nested default is created lazily, on first
            // access, by the static constructor.
            get { return _default ?? Nested.NestedDefault; }
            set { _default = value; }
        }

        /// <summary>
        /// Whether conversion exceptions are suppressed
        /// </summary>
        public bool SupressConversionExceptions { get; set; }

        /// <summary>
        /// Whether collections are skipped
        /// </summary>
        public bool SkipCollections { get; set; }

        /// <summary>
        /// Returns a TypeAutoMap capable of two-way conversion into and from uri query string - for the object of T type.
        /// </summary>
        public TypeAutoMap<T> Map<T>(T source) where T : class
        {
            return new TypeAutoMap<T>(this, source);
        }

        /// <summary>
        /// Returns an instance of PreparedTypeAutoMap that is capable of more effecient but uni-directional transformation
        /// </summary>
        public PreparedTypeAutoMap<T> PrepareMap<T>() where T : class
        {
            return new PreparedTypeAutoMap<T>(this);
        }
        
        /// <summary>
        /// Applies a map, so all public properties and fields will be placed into the returned dictionary
        /// </summary>
        public IDictionary<string, object> ToDictionary(object source)
        {
            return Materialize(GetParsedTypeInfo(source.GetType()).PropertyMap, source);
        }
        
        /// <summary>
        /// Provides a storage cell of a default uriMapper
        /// </summary>
        private static class Nested
        {
            internal static TypeMapper NestedDefault { get; private set; }
            static Nested() { NestedDefault = new TypeMapper(); }
        }

        #region Protected Members

        /// <summary>
        /// Creates a dictionary from one object
        /// </summary>>
        protected internal static Dictionary<string, object> Materialize(IDictionary<string, ParsedPropertyBase> properties, object instance)
        {
            var result = new Dictionary<string, object>();

            // Later properties with the same QueryParameterName overwrite earlier ones in the
            // result.
            foreach(var property in properties.Values)
                result[property.QueryParameterName] = property.GetValue(instance);

            return result;
        }

        #endregion
    }
}
