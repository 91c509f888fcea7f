using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Reflection;
using JalneBex.Utils;

namespace JalneBex.Storage
{
    /// <summary>
    /// Discover DBSet's in the class and initialize them.
    /// </summary>
    public abstract class DbSetContextBase<TEntityBase> where TEntityBase: class
    {
        /// <summary>
        /// Cached (per-derived-type) map of all DbSet<T>'s
        /// </summary>
        private static readonly SynchronizedCache<Type, IEnumerable<DbSetInfo>> Cache =
            new SynchronizedCache<Type, IEnumerable<DbSetInfo>>();

        /// <summary>
        /// Stores reflection info to access and dynamically instantiate
        /// instance of DbSet<T>
        /// </summary>
        public class DbSetInfo
        {
            public MethodInfo Setter { get; set; }
            public MethodInfo Getter { get; set; }
            public Type GenericArgument { get; set; } // T in DbSet<T>
            public Type SetImplType { get; set; } // what we are creating
        }

        private readonly Type _dbSetType;

        /// <summary>
        /// Stores the generic DbSet implementation type
        /// </summary>
        protected DbSetContextBase(Type dbSetType)
        {
            _dbSetType = dbSetType;
        }

        /// <summary>
        /// Discovered (cached per type) DbSet's
        /// </summary>
        protected IEnumerable<DbSetInfo> DiscoveredSets
        {
            get
            {
                // Uses the runtime type, so each derived context discovers its own properties.
                return Cache.FetchOrCreateItem(GetType(), DiscoverSets);
            }
        }

        /// <summary>
        /// Get DBSet<T>.TableName by the associated field getter
        /// </summary>
        protected string GetTableName(DbSetInfo dbSetInfo)
        {
            if (dbSetInfo.Getter == null)
            {
                return null;
            }

            // Reads through the property getter, so the result is whatever the set currently
            // holds, which may be a non-DataServiceDbSet or null.
            var dbSetImpl = dbSetInfo.Getter.Invoke(this, null);
            if (dbSetImpl == null)
            {
                return null;
            }

            var tableProperty = dbSetImpl.GetType().GetProperty("TableName");
            if (tableProperty == null)
            {
                return null;
            }

            return tableProperty.GetValue(dbSetImpl, null) as string;
        }

        private IEnumerable<DbSetInfo> DiscoverSets()
        {
            var dbSetTypes = new List<DbSetInfo>();
            foreach (var property in GetType().GetProperties(
                    BindingFlags.FlattenHierarchy |
                    BindingFlags.Default |
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic))
            {
                var propertyType = property.PropertyType;
                // Only properties declared exactly as IDbSet<T> are taken; DbSet<T> or other
                // implementations are skipped.
                if (!propertyType.IsGenericType || (propertyType.GetGenericTypeDefinition() != typeof(IDbSet<>)))
                {
                    // not a DbSet
                    continue;
                }

                var setter = property.GetSetMethod(true);
                if (setter == null)
                {
                    // no set accessor
                    continue;
                }

                var genericArguments = propertyType.GetGenericArguments();
                if ((genericArguments.Length != 1) || 
                    !genericArguments[0].IsSubclassOf(typeof(TEntityBase)))
                {
                    // doesn't have generic arguments or base generic argument
                    // is not an entity or is not of right POCO class
                    continue;
                }

                dbSetTypes.Add(new DbSetInfo
                    {
                        Setter = property.GetSetMethod(true),
                        Getter = property.GetGetMethod(true),
                        GenericArgument = genericArguments[0],
                        SetImplType = _dbSetType.MakeGenericType(genericArguments)
                    });
            }

            return dbSetTypes;
        }
    }
}
