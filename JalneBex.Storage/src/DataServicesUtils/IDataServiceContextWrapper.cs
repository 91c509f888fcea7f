/*
 * Declares context operations keyed by entity set name: add, attach with or without an etag,
 * delete and mark modified, plus typed query and set creation.
 */
using System.Data.Entity;
using System.Linq;

namespace JalneBex.Storage.DataServicesUtils
{
    public interface IDataServiceContextWrapper
    {
        void MarkAsModified(object entity);
        void AddObject(string entitySetName, object entity);
        void AttachTo(string entitySetName, object entity);
        void AttachTo(string entitySetName, object entity, string etag);
        void DeleteObject(object entity);
        IQueryable<T> CreateQuery<T>(string entitySetName);
        IDbSet<T> CreateDbSet<T>() where T : class;
    }
}
