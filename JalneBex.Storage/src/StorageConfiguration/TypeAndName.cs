using System;

namespace JalneBex.Storage.StorageConfiguration
{
    /// <summary>
    /// Handles conversion to/from string property into a type
    /// and back.
    /// </summary>
    public class TypeAndName
    {
        public TypeAndName(string name)
        {
            // The true arguments make an unresolvable name throw instead of returning null, and
            // ignore case during lookup.
            Type = Type.GetType(name, true, true /* ignore case */);
            Name = name;
        }

        public TypeAndName(Type type)
        {
            Type = type;
            Name = type.AssemblyQualifiedName;
        }

        /// <summary>
        /// Get class (type) name as a string
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Get class (type)
        /// </summary>
        public Type Type { get; private set; }
        
        public override bool Equals(object comparand)
        {
            var comparandAsTypeAndName = comparand as TypeAndName;
            // Equality uses only Type, so two names that differ in case or assembly detail but
            // resolve to the same type are equal.
            return (comparandAsTypeAndName != null) && (Type.Equals(comparandAsTypeAndName.Type));
        }

        public override int GetHashCode()
        {
            return Type.GetHashCode();
        }
    }
}
