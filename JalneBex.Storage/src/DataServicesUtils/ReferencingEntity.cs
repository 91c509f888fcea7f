using System.Data.Entity;

namespace JalneBex.Storage.DataServicesUtils
{
    /// <summary>
    /// Creates DataSet of the same type, as itself.
    /// </summary>
    public abstract class ReferencingEntity : SimpleEntity, IReferencingEntity
    {
        /// <summary>
        /// Injected implicitly: do not touch this property, it will be set
        /// automatically
        /// </summary>
        private IDataServiceContextWrapper _serviceContext;

        protected ReferencingEntity()
        {
        }

        protected ReferencingEntity(string partitionKey, string rowKey) : 
            base(partitionKey, rowKey)
        {
        }

        public IDataServiceContextWrapper GetServiceContext()
        {
            // Null until the entity is read, added or attached through a context; it goes back to
            // null after Remove.
            return _serviceContext;
        }

        public void SetServiceContext(IDataServiceContextWrapper context)
        {
            _serviceContext = context;
        }

        public IDbSet<T> CreateQuery<T>() where T : class 
        {
            // Throws NullReferenceException if no context has been injected yet.
            return _serviceContext.CreateDbSet<T>();
        }

        public void MarkAsModified(object entity)
        {
            _serviceContext.MarkAsModified(entity);
        }
    }
}
