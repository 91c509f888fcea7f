/*
 * Lets an entity carry and swap a context wrapper, get typed sets and flag entities modified.
 */
using System.Data.Entity;

namespace JalneBex.Storage.DataServicesUtils
{
    public interface IReferencingEntity
    {
        IDataServiceContextWrapper GetServiceContext();
        void SetServiceContext(IDataServiceContextWrapper context);
        IDbSet<T> CreateQuery<T>() where T: class;
        void MarkAsModified(object entity);
    }
}
