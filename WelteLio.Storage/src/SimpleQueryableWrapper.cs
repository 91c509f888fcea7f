/*
 * Wraps an IQueryable so that each query built from it by LINQ operators is wrapped again, keeping
 * the same handling down the chain. The provider hands each expression to the inner query's
 * provider, first through PartitionRowKeyExpressionRewriter when mapPartitionAndRowKeys is set. A
 * wrapped DataServiceQuery is enumerated through CloudTableQuery, while Execute results go
 * straight from the inner provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Services.Client;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Storage
{
    public class SimpleQueryableWrapper<T> : IQueryable<T>
    {
        private readonly QueryableProvider _provider;

        protected IQueryable<T> Query { get; private set; }

        public SimpleQueryableWrapper(IQueryable<T> query, bool mapPartitionAndRowKeys)
        {
            Query = query;
            _provider = new QueryableProvider(query, mapPartitionAndRowKeys);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Data service queries are enumerated through the storage client's CloudTableQuery;
            // any other source enumerates as it is.
            var dataServiceQuery = Query as DataServiceQuery<T>;
            if (dataServiceQuery != null)
                return new CloudTableQuery<T>(dataServiceQuery).GetEnumerator();
            
            return Query.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Expression and ElementType come from the inner query, so new operators extend its tree,
        /// while Provider re-wraps what they build.
        /// </summary>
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
            get { return _provider; }
        }

        /// <summary>
        /// The inner query's provider does all translation and execution; this class only
        /// optionally rewrites expressions and wraps returned queries.
        /// </summary>
        private class QueryableProvider : IQueryProvider
        {
            private readonly IQueryable<T> _query;
            private readonly bool _mapPartitionAndRowKeys;

            public QueryableProvider(IQueryable<T> query, bool mapPartitionAndRowKeys)
            {
                _query = query;
                _mapPartitionAndRowKeys = mapPartitionAndRowKeys;
            }

            public IQueryable CreateQuery(Expression expression)
            {
                // A new rewriter is made for each call, and the result keeps the same flag, so
                // later operators are rewritten too.
                return _mapPartitionAndRowKeys
                    ? new SimpleQueryableWrapper<T>(_query.Provider.CreateQuery<T>(new PartitionRowKeyExpressionRewriter().Visit(expression)), _mapPartitionAndRowKeys)
                    : new SimpleQueryableWrapper<T>(_query.Provider.CreateQuery<T>(expression), _mapPartitionAndRowKeys);
            }

            public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
            {
                return _mapPartitionAndRowKeys
                    ? new SimpleQueryableWrapper<TElement>(_query.Provider.CreateQuery<TElement>(new PartitionRowKeyExpressionRewriter().Visit(expression)), _mapPartitionAndRowKeys)
                    : new SimpleQueryableWrapper<TElement>(_query.Provider.CreateQuery<TElement>(expression), _mapPartitionAndRowKeys);
            }

            /// <summary>
            /// Serves operators that return a value, such as Count or First; the result is returned
            /// unwrapped.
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
        /// An enumerator over no items: MoveNext always returns false and Current is default(T).
        /// </summary>
        public class DummyEnumerator : IEnumerator<T>
        {
            public T Current
            {
                get { return default(T); }
            }

            public void Dispose()
            {
            }

            object IEnumerator.Current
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
        }
    }
}
