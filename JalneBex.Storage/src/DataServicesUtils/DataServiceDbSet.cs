using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Services.Client;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace JalneBex.Storage.DataServicesUtils
{
    /// <summary>
    /// .NET Data Services implementation of IDbSet
    /// </summary>
    public class DataServiceDbSet<T> : IDbSet<T> where T : class
    {
        /// <summary>
        /// Never directly reference this field, always use property:
        /// always use this.Query
        /// </summary>
        private IQueryable<T> _query;

        /// <summary>
        /// Maps PartitionKey/RowKey by default; the set name comes from EntityToSetNameMap for T.
        /// </summary>
        public DataServiceDbSet(IDataServiceContextWrapper context) : this(context, true)
        {
        }

        public DataServiceDbSet(IDataServiceContextWrapper context, bool mapPartitionAndRowKeys)
            : this(context, EntityToSetNameMap.ResolveEntityTypeToSetName(typeof(T)), mapPartitionAndRowKeys)
        {
        }

        public DataServiceDbSet(IDataServiceContextWrapper context, string tableName, bool mapPartitionAndRowKeys)
        {
            Context = context;
            TableName = tableName;
            MapPartitionAndRowKeys = mapPartitionAndRowKeys;
        }
        /// <summary>
        /// Table name in tableService that this set operates on
        /// </summary>
        public string TableName { get; private set; }
        /// <summary>
        /// Should PartitionKey/RowKey properties map to ones marked 
        /// with MapsToPartitionKeyAttribute/MapsToRowKeyAttribute.
        /// In most cases this should be true, but if the DataSet is 
        /// created in order to delete partition AND HAS ITS OWN
        /// PARTITION KEY and RowKey FIELDS, this mapping has to be
        /// disabled
        /// </summary>
        public bool MapPartitionAndRowKeys { get; private set; }
        /// <summary>
        /// Injected Context
        /// </summary>
        protected IDataServiceContextWrapper Context { get; private set; }
        protected IQueryable<T> Query
        {
            // Builds the query once on first use; EnsureInitialized may run more than once under a
            // race, but only one result is kept.
            get { return LazyInitializer.EnsureInitialized(ref _query, EnsureInitialized); }
        }

        protected virtual IQueryable<T> EnsureInitialized()
        {
            // The wrapper receives MapPartitionAndRowKeys so that keys marked with MapsTo
            // attributes can be rewritten to PartitionKey/RowKey.
            return new QueryableWrapper<T>(Context.CreateQuery<T>(TableName), MapPartitionAndRowKeys);
        }

        #region IDbSet<T> Members
        public IEnumerator<T> GetEnumerator()
        {
            return Query.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Expression Expression
        {
            get { return Query.Expression; }
        }

        public Type ElementType
        {
            get { return Query.ElementType; }
        }

        public IQueryProvider Provider
        {
            get { return Query.Provider; }
        }

        public T Find(params object[] keyValues)
        {
            try
            {
                // The service reports a missing key as a 404 query error; that case is turned into
                // a null result, and every other failure is rethrown.
                return FindByKeysHelper.Find(typeof (T), Query, keyValues) as T;
            }
            catch (DataServiceQueryException exception)
            {
                if (DataServiceDbContext.IsResourceNotFoundException(exception))
                {
                    return null;
                }

                throw;
            }
        }

        public T Add(T entity)
        {
            // The entity is registered with the context first and then given a back-reference to
            // it; nothing is sent until SaveChanges.
            Context.AddObject(TableName, entity);
            VerifyServiceContext(entity, Context);
            return entity;
        }

        public T Remove(T entity)
        {
            Context.DeleteObject(entity);
            // A removed entity loses its context reference, so it can no longer create queries
            // through that context.
            VerifyServiceContext(entity, null);
            return entity;
        }

        public T Attach(T entity)
        {
            Context.AttachTo(TableName, entity);
            VerifyServiceContext(entity, Context);
            return entity;
        }

        public T Create()
        {
            // Passing true allows non-public parameterless constructors, such as the protected
            // ones on SimpleEntity.
            return Activator.CreateInstance(typeof(T), true) as T;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        public TDerivedEntity Create<TDerivedEntity>() where TDerivedEntity : class, T
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported
        /// </summary>
        public ObservableCollection<T> Local
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        private static void VerifyServiceContext(T entity, IDataServiceContextWrapper context)
        {
            var referencingEntity = entity as IReferencingEntity;
            if (referencingEntity != null)
            {
                referencingEntity.SetServiceContext(context);
            }
        }
        #endregion
    }
}
