using System;

// ReSharper disable CheckNamespace
// ReSharper disable MemberCanBeMoved
namespace WelteLio.Storage
// ReSharper restore CheckNamespace
{
    public interface ISimpleContextBase : IDisposable
    {
        /// <summary>
        /// Marks an entity as modified for the next save.
        /// </summary>
        void MarkAsModified(object entity);
        void SaveChanges();
        /// <summary>
        /// A separate save path from SaveChanges.
        /// </summary>
        void SaveBatchWithRetries();
        void CreateTablesIfNotExist();
        void DeleteTables();
    }
}
