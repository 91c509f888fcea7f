/*
 * Wraps a WCF Data Services DataServiceContext so that its IDbSet properties work as table sets.
 * The constructor hooks the context's reading and writing events, builds one wrapper shared by
 * every set, decides whether sets map PartitionKey/RowKey, and creates an implementation for each
 * discovered set property. On read, entities implementing IReferencingEntity receive the shared
 * wrapper. On write, properties marked DoNotSerializeAttribute are removed from the outgoing Atom
 * payload. Static caches keyed by type keep the ignored-property lists and discovery results
 * across instances, and Dispose clears Context, so it belongs after the last save.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using System.Xml.Linq;
using JalneBex.Utils;

namespace JalneBex.Storage.DataServicesUtils
{
    /// <summary>
    /// Base implementation of DbContext for .NET Data Services
    /// </summary>
    public class DataServiceDbContext : DbSetContextBase<object>, IDisposable
    {
        /// <summary>
        /// Record properties, to ignore when creating
        /// or updating an entity
        /// </summary>
        private static readonly SynchronizedCache<Type, ICollection<string>> IgnoredProperties =
            new SynchronizedCache<Type, ICollection<string>>();

        /// <summary>
        /// Caches the Discover-mode result per concrete context type, so the reflection over set
        /// element types runs once per derived type instead of once per instance.
        /// </summary>
        private static readonly SynchronizedCache<Type, bool> CheckedForPartitionAndRowMappingTypes = 
            new SynchronizedCache<Type, bool>();

        /// <summary>
        /// Created once per context and handed to every set and to every referencing entity read
        /// back, so all of them share the same underlying DataServiceContext.
        /// </summary>
        private readonly IDataServiceContextWrapper _contextWrapper;

        public DataServiceDbContext(DataServiceContext context) : 
            this(context, PartitionAndRowMappingMode.None)
        {
        }

        public DataServiceDbContext(DataServiceContext context, PartitionAndRowMappingMode partitionAndRowMappingMode) :
            this(context, partitionAndRowMappingMode, typeof (DataServiceDbSet<>))
        {
        }

        /// <summary>
        /// Order matters: Context is assigned before the wrapper wraps it, and InitializeSets runs
        /// last because it passes _contextWrapper into each set constructor; DiscoveredSets comes
        /// from the base class, cached per derived type.
        /// </summary>
        public DataServiceDbContext(DataServiceContext context, PartitionAndRowMappingMode partitionAndRowMappingMode, Type dbSetType) :
            base(dbSetType)
        {
            Context = context;
            Context.ReadingEntity += OnReadingEntity;
            Context.WritingEntity += OnWritingEntity;
            _contextWrapper = new DataServiceContextWrapper(Context);
            InitializeSets(DiscoveredSets, partitionAndRowMappingMode);
        }

        /// <summary>
        /// A second call finds Context null and returns at once; removing the handlers drops the
        /// DataServiceContext's references to this instance.
        /// </summary>
        public void Dispose()
        {
            if (Context == null)
            {
                return;
            }

            Context.ReadingEntity -= OnReadingEntity;
            Context.WritingEntity -= OnWritingEntity;
            Context = null;
        }

        public enum PartitionAndRowMappingMode
        {
            /// <summary>
            /// No explicit mapping, use DataSets regular way.
            /// </summary>
            None,
            /// <summary>
            /// Check each POCO declared in each DataSet for respective 
            /// mappings
            /// </summary>
            Always,
            /// <summary>
            /// Discover inverse mapping by type
            /// </summary>
            Discover,
            /// <summary>
            /// Default is the same value as Discover, so it reaches the default branch of
            /// InitializeSets.
            /// </summary>
            Default = Discover
        }

        /// <summary>
        /// Should PartitionKey/RowKey properties map to ones marked
        /// with MapsToPartitionKeyAttribute/MapsToRowKeyAttribute.
        /// In most cases this should be true, but if the DataSet is 
        /// created in order to delete partition AND HAS ITS OWN
        /// PARTITION KEY and RowKey FIELDS, this mapping has to be
        /// disabled.
        /// </summary>
        public bool MapPartitionAndRowKeys { get; private set; }

        protected DataServiceContext Context { get; private set; }

        #region disgusting helper methods
        /// <summary>
        /// Inspects only the inner exception: true when it is a DataServiceClientException with
        /// status 404, so a DataServiceClientException passed in directly yields false.
        /// </summary>
        public static bool IsResourceNotFoundException(Exception e)
        {
            return 
                e != null && 
                    (e.InnerException != null) && 
                    (e.InnerException is DataServiceClientException) && 
                    (((DataServiceClientException)e.InnerException).StatusCode == 404);
        }

        public static bool IsHttConflictException(Exception e)
        {
            return
                e != null &&
                    (e.InnerException != null) &&
                    (e.InnerException is DataServiceClientException) &&
                    (((DataServiceClientException)e.InnerException).StatusCode == 409);
        }

        /// <summary>
        /// An insert that collides with an existing entity surfaces as HTTP 409 Conflict, so this
        /// just delegates.
        /// </summary>
        public static bool IsEntityAlreadyExistException(Exception e)
        {
            return IsHttConflictException(e);
        }

        /// <summary>
        /// Concurrency failures are recognised as HTTP 412 Precondition Failed through the shared
        /// helper.
        /// </summary>
        public static bool IsConcurrencyException(Exception e)
        {
            return IsHttPreconditionFailedException(e);
        }

        public static bool IsHttPreconditionFailedException(Exception e)
        {
            return
                e != null &&
                    (e.InnerException != null) &&
                    (e.InnerException is DataServiceClientException) &&
                    (((DataServiceClientException)e.InnerException).StatusCode == 412);
        }

        public static bool WasEntityChangedException(Exception e)
        {
            return IsHttPreconditionFailedException(e);
        }

        public void MarkAsModified(object entity)
        {
            Context.UpdateObject(entity);
        }

        /// <summary>
        /// The result of Context.SaveChanges is discarded and -1 is returned every time, so callers
        /// cannot read a count of saved entities from it.
        /// </summary>
        public virtual int SaveChanges()
        {
            Context.SaveChanges();
            return -1;
        }
        #endregion

        /// <summary>
        /// Walks the public and non-public instance properties of each set's element type and
        /// returns true at the first one carrying MapsToPartitionKeyAttribute or
        /// MapsToRowKeyAttribute; an empty set list yields false.
        /// </summary>
        private static bool DoesNeedPartitionAndRowKeyMapping(IEnumerable<DbSetInfo> discoveredSets)
        {
            foreach (var dbSet in discoveredSets)
            {
                foreach (var property in dbSet.GenericArgument.GetProperties(
                    System.Reflection.BindingFlags.FlattenHierarchy |
                    System.Reflection.BindingFlags.Default |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic))
                {
                    if (Attribute.IsDefined(property, typeof (MapsToPartitionKeyAttribute)) ||
                        Attribute.IsDefined(property, typeof (MapsToRowKeyAttribute)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void InitializeSets(IEnumerable<DbSetInfo> discoveredSets, PartitionAndRowMappingMode partitionAndRowMappingMode)
        {
            // cache discover
            switch (partitionAndRowMappingMode)
            {
                case PartitionAndRowMappingMode.None:
                    MapPartitionAndRowKeys = false;
                    break;
                case PartitionAndRowMappingMode.Always:
                    MapPartitionAndRowKeys = true;
                    break;
                // Discover: the result is cached by the concrete context type, so the sets seen by
                // the first instance of a type decide the flag for all later instances of it.
                default:
                    // PartitionAndRowMappingMode.Discover
                    MapPartitionAndRowKeys = CheckedForPartitionAndRowMappingTypes.FetchOrCreateItem(
                        GetType(),
                        () =>
                            {
                                return DoesNeedPartitionAndRowKeyMapping(discoveredSets);
                            });
                    break;
            }

            // Each implementation is built with (wrapper, bool) arguments, so SetImplType needs a
            // matching constructor, such as DataServiceDbSet<T>(IDataServiceContextWrapper, bool);
            // the instance is then assigned through the property's setter.
            foreach (var dbSet in discoveredSets)
            {
                var dbSetImpl = Activator.CreateInstance(dbSet.SetImplType, _contextWrapper, MapPartitionAndRowKeys);
                dbSet.Setter.Invoke(this, new[] { dbSetImpl });
            }
        }

        private void TrySetServiceContext(object entity)
        {
            var referencingEntity = entity as IReferencingEntity;
            if (referencingEntity != null)
            {
                referencingEntity.SetServiceContext(_contextWrapper);
            }
        }

        /// <summary>
        /// Edits the outgoing Atom entry in place before it is sent: it finds the first
        /// m:properties element and, for each ignored name, removes the first matching
        /// d:&lt;name&gt; descendant. If the m or d prefix is not declared, the empty namespace is
        /// used instead.
        /// </summary>
        private static void RemoveIgnoredProperties(XElement atomData, object entity)
        {
            if (atomData == null)
            {
                return;
            }

            var entityType = entity.GetType();
            var ignoreProperties = IgnoredProperties.FetchOrCreateItem(
                entityType,
                () =>
                {
                    // custom selector
                    return GetIgnoredProperties(entityType);
                });

            // Example: a type with no DoNotSerialize properties caches an empty list and returns
            // here every time without touching the XML.
            if (ignoreProperties.Count == 0)
            {
                return;
            }

            var mNamespace = atomData.GetNamespaceOfPrefix("m");
            var xnEntityProperties = XName.Get("properties", mNamespace != null ? mNamespace.NamespaceName : "");
            var entityPropertiesNode = 
                atomData.Descendants().Where(xe => xe.Name == xnEntityProperties).FirstOrDefault();

            if (entityPropertiesNode == null)
            {
                return;
            }

            foreach (var ignoredProperty in ignoreProperties)
            {
                var dNamespace = atomData.GetNamespaceOfPrefix("d");
                var xnProperty = XName.Get(ignoredProperty, dNamespace != null ? dNamespace.NamespaceName : "");
                var propertyNodeToRemove =
                    entityPropertiesNode.Descendants().Where(xe => xe.Name == xnProperty).FirstOrDefault();

                if (propertyNodeToRemove != null)
                {
                    propertyNodeToRemove.Remove();
                }
            }
        }

        /// <summary>
        /// Only public instance properties count, and attributes inherited from overridden members
        /// are found because GetCustomAttributes is called with inherit set to true.
        /// </summary>
        private static ICollection<string> GetIgnoredProperties(Type type)
        {
            var ignoredProperties = new List<string>();
            foreach (var property in type.GetProperties(
                    System.Reflection.BindingFlags.FlattenHierarchy |
                    System.Reflection.BindingFlags.Default |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public))
            {
                var serializationCheck = property.GetCustomAttributes(typeof(DoNotSerializeAttribute), true);
                if (serializationCheck.Length > 0)
                {
                    ignoredProperties.Add(property.Name);
                }
            }

            return ignoredProperties;
        }

        /// <summary>
        /// Gives entities materialised from a query the shared wrapper, so they can open further
        /// sets through it.
        /// </summary>
        private void OnReadingEntity(object sender, ReadingWritingEntityEventArgs e)
        {
            TrySetServiceContext(e.Entity);
        }

        private static void OnWritingEntity(object sender, ReadingWritingEntityEventArgs e)
        {
            RemoveIgnoredProperties(e.Data, e.Entity);
        }
    }
}
