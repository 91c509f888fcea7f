/*
 * Adapts a WCF Data Services DataServiceContext to IDataServiceContextWrapper and wraps LINQ
 * queries so their expressions can be adjusted before the data service sees them.
 * DataServiceContextWrapper forwards each change-tracking call to the context it holds, and
 * CreateDbSet hands the wrapper itself to DataServiceDbSet. QueryableWrapper pairs a query with a
 * QueryableProvider. Every query that provider creates is wrapped again with the same flag, so the
 * partition/row key rewriting and the not-found handling in GetEnumerator carry through a whole
 * chain of LINQ operators. DummyEnumerator stands in for an empty result.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Services.Client;
using System.Linq;
using System.Linq.Expressions;

namespace JalneBex.Storage.DataServicesUtils
{
    public class DataServiceContextWrapper : IDataServiceContextWrapper
    {
        /// <summary>
        /// Every forwarded call goes to this one context, which is set once in the constructor and
        /// never replaced.
        /// </summary>
        readonly DataServiceContext _context;

        public DataServiceContextWrapper(DataServiceContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Maps to UpdateObject, which flags an entity the context already tracks so that the next
        /// save sends it as an update.
        /// </summary>
        public void MarkAsModified(object entity)
        {
            _context.UpdateObject(entity);
        }

        public void AddObject(string entitySetName, object entity)
        {
            _context.AddObject(entitySetName, entity);
        }

        public void AttachTo(string entitySetName, object entity)
        {
            _context.AttachTo(entitySetName, entity);
        }

        /// <summary>
        /// This overload attaches the entity together with a concurrency token, which the data
        /// service checks on a later update or delete.
        /// </summary>
        public void AttachTo(string entitySetName, object entity, string etag)
        {
            _context.AttachTo(entitySetName, entity, etag);
        }

        public void DeleteObject(object entity)
        {
            _context.DeleteObject(entity);
        }

        public IQueryable<T> CreateQuery<T>(string entitySetName)
        {
            return _context.CreateQuery<T>(entitySetName);
        }

        /// <summary>
        /// Builds a new DataServiceDbSet around this wrapper on each call; nothing is cached, so
        /// two calls give two separate set instances.
        /// </summary>
        public IDbSet<T> CreateDbSet<T>() where T : class
        {
            return new DataServiceDbSet<T>(this);
        }
    }

    /// <summary>
    /// A wrapper to deal with Resource not found exceptions which 
    /// can be thrown even if the use of SingleOrDefault is used.
    /// </summary>
    public class QueryableWrapper<T> : IQueryable<T>
    {
        readonly IQueryable<T> _query;
        readonly QueryableProvider _provider;

        /// <summary>
        /// mapPartitionAndRowKeys decides whether the provider runs
        /// PartitionRowKeyExpressionRewriter over expressions. _query is kept for enumeration and
        /// metadata, while the provider builds derived queries from _query.Provider.
        /// </summary>
        public QueryableWrapper(IQueryable<T> query, bool mapPartitionAndRowKeys)
        {
            _query = query;
            _provider = new QueryableProvider(query, mapPartitionAndRowKeys);
        }

        /// <summary>
        /// Only the call to GetEnumerator sits inside the try. A DataServiceQueryException that
        /// IsResourceNotFoundException accepts becomes an empty DummyEnumerator. Any other such
        /// exception is rethrown with its stack intact.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            try
            {
                return _query.GetEnumerator();
            }
            catch(DataServiceQueryException e)
            {
                if(DataServiceDbContext.IsResourceNotFoundException(e))
                    return new DummyEnumerator();

                throw;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Expression and ElementType come straight from the inner query, while Provider returns
        /// the wrapping provider. As a result, LINQ operators applied to this wrapper are routed
        /// through QueryableProvider.
        /// </summary>
        public Expression Expression
        {
            get { return _query.Expression; }
        }

        public System.Type ElementType
        {
            get { return _query.ElementType; }
        }

        public IQueryProvider Provider
        {
            get { return _provider; }
        }

        /// <summary>
        /// Sits between LINQ and the inner query's provider. With the flag set, each expression
        /// passes through a fresh PartitionRowKeyExpressionRewriter before it reaches the inner
        /// provider; without the flag, the expression goes through unchanged.
        /// </summary>
        class QueryableProvider : IQueryProvider
        {
            readonly IQueryable<T> _query;
            readonly bool _mapPartitionAndRowKeys;

            public QueryableProvider(IQueryable<T> query, bool mapPartitionAndRowKeys)
            {
                _query = query;
                _mapPartitionAndRowKeys = mapPartitionAndRowKeys;
            }

            public IQueryable CreateQuery(Expression expression)
            {
                // This is a ridiculous hack. WCF Data Services LINQ translator has a bug where it is
                // treating Velocity partition keys as though they were the complex type
                // Leaving the method body blank does not prevent the specific exception, because a new
                // QueryProvider is spawned inside the WCF Data Services library after the initial
                // expression call to this method enters the stack
                return _mapPartitionAndRowKeys
                    ? new QueryableWrapper<T>(_query.Provider.CreateQuery<T>(new PartitionRowKeyExpressionRewriter().Visit(expression)), true)
                    : new QueryableWrapper<T>(_query.Provider.CreateQuery<T>(expression), false);
            }

            public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
            {
                // See comments on CreateQuery method above
                return _mapPartitionAndRowKeys
                    ? new QueryableWrapper<TElement>(_query.Provider.CreateQuery<TElement>(new PartitionRowKeyExpressionRewriter().Visit(expression)), true)
                    : new QueryableWrapper<TElement>(_query.Provider.CreateQuery<TElement>(expression), false);
            }

            /// <summary>
            /// The Execute paths serve operators that return a single value, such as First or
            /// Count. Their results are returned exactly as the inner provider gives them and are
            /// not wrapped.
            /// </summary>
            public object Execute(Expression expression)
            {
                return _mapPartitionAndRowKeys
                    ? _query.Provider.Execute(new PartitionRowKeyExpressionRewriter().Visit(expression))
                    : _query.Provider.Execute(expression);
            }

            public TResult Execute<TResult>(Expression expression)
            {
                return _mapPartitionAndRowKeys
                    ? _query.Provider.Execute<TResult>(new PartitionRowKeyExpressionRewriter().Visit(expression))
                    : _query.Provider.Execute<TResult>(expression);
            }
        }

        /// <summary>
        /// An enumerator over nothing: MoveNext always returns false, Current is default(T), and
        /// Reset and Dispose do nothing.
        /// </summary>
        public class DummyEnumerator : IEnumerator<T>
        {
            #region Implementation of IDisposable

            public void Dispose()
            {
            }

            #endregion

            #region Implementation of IEnumerator

            public T Current
            {
                get { return default(T); }
            }

            object System.Collections.IEnumerator.Current
            {
                get { return default(T); }
            }

            public bool MoveNext()
            {
                return false;
            }

            public void Reset()
            {
            }

            #endregion
        }
    }
}
