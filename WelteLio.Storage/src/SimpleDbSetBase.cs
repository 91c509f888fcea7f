/*
 * Data-service set whose queries are wrapped in SimpleQueryableWrapper. The table name comes from
 * EntityToSetNameMap for T unless one is given, and the key-mapping flag is passed to both the
 * base and the wrapper.
 */
using System.Linq;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Storage
{
    public class SimpleDbSetBase<T> : DataServiceDbSet<T> where T : class
    {
        /// <summary>
        /// Passes true for key mapping to the base, without a table name.
        /// </summary>
        public SimpleDbSetBase(IDataServiceContextWrapper context)
            : base(context, true)
        {
        }

        public SimpleDbSetBase(IDataServiceContextWrapper context, bool mapPartitionAndRowKeys)
            : base(context, EntityToSetNameMap.ResolveEntityTypeToSetName(typeof(T)), mapPartitionAndRowKeys)
        {
        }

        public SimpleDbSetBase(IDataServiceContextWrapper context, string tableName, bool mapPartitionAndRowKeys)
            : base(context, tableName, mapPartitionAndRowKeys)
        {
        }

        protected override IQueryable<T> EnsureInitialized()
        {
            return new SimpleQueryableWrapper<T>(Context.CreateQuery<T>(TableName), MapPartitionAndRowKeys);
        }
    }
}
