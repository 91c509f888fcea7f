/*
 * Resolves an attribute for a property or type. An attribute declared on the member, inherited
 * ones included, wins; otherwise the default registered in the pool for that attribute type is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace JalneBex.Utils.AutoMapping.Helpers
{
    internal class DefaultAttributePool
    {
        readonly Dictionary<Type, Attribute> _attributes = new Dictionary<Type, Attribute>();

        public void Add(Attribute attribute)
        {
            // Defaults are keyed by the attribute's runtime type, so adding a second attribute of
            // the same type replaces the first.
            _attributes[attribute.GetType()] = attribute;
        }

        public T Get<T>(PropertyInfo info) where T : Attribute
        {
            var value = GetAttribute<T>(info);
            if(value != null) return value;
            // Lookup uses exactly typeof(T); with neither a declared attribute nor a default under
            // that key, the indexer throws KeyNotFoundException.
            return (T)_attributes[typeof (T)];
        }

        public T Get<T>(Type info) where T : Attribute
        {
            var value = GetAttribute<T>(info);
            if (value != null) return value;
            return (T)_attributes[typeof(T)];
        }
        
        public static T GetAttribute<T>(PropertyInfo info) where T : Attribute
        {
            var attrs = info.GetCustomAttributes(typeof(T), true);
            if(attrs != null && attrs.Length > 0)
                return attrs[0] as T;
            return null;
        }

        public static T GetAttribute<T>(Type info) where T : Attribute
        {
            var attrs = info.GetCustomAttributes(typeof(T), true);
            if (attrs != null && attrs.Length > 0)
                return attrs[0] as T;
            return null;
        }
    }
}
