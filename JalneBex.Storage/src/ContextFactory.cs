/*
 * Builds context objects of a requested type from a connection string, which can be resolved from
 * a partition key or number through an IPartitionProxy plus a subpartition name. GetCurrentContext
 * overloads return the instance bound to typeof(T) in CurrentObjectBinding's current scope,
 * creating and binding one only when none is bound. CreateContext overloads build an unbound
 * instance on each call. Both paths end in InitializeContext, which calls the replaceable
 * InstanceCreator and tells IUnbindOnDispose contexts whether disposing them should remove the
 * binding. A shared default factory and default partition proxy are created lazily on first use.
 */
using System;
using System.Threading;
using JalneBex.Storage.ObjectBindings;
using JalneBex.Storage.Partitioning;
using JalneBex.Storage.StorageConfiguration;

namespace JalneBex.Storage
{
    public class ContextFactory : IContextFactory
    {
        /// <summary>
        /// Guards only _defaultFactory; _defaultPartitionProxy is set through LazyInitializer
        /// instead.
        /// </summary>
        private static readonly object Locker = new object();
        private static IPartitionProxy _defaultPartitionProxy;
        private static IContextFactory _defaultFactory;

        /// <summary>
        /// Every factory built this way shares one partition proxy created from storage
        /// configuration; if threads race here, LazyInitializer keeps only one result.
        /// </summary>
        public ContextFactory()
            : this(LazyInitializer.EnsureInitialized(ref _defaultPartitionProxy, InitializeDefaultPartitionProxy))
        {
        }

        public ContextFactory(IPartitionProxy partitionProxy)
        {
            PartitionProxy = partitionProxy;

            InstanceCreator = DefaultInstanceCreator;
        }

        public static IContextFactory Default
        {
            // The first read creates a ContextFactory, and assigning null makes the next read
            // create a fresh one.
            get { lock (Locker) return _defaultFactory ?? (_defaultFactory = new ContextFactory()); }
            set { lock (Locker) _defaultFactory = value; }
        }

        public IPartitionProxy PartitionProxy { get; private set; }

        /// <summary>
        /// Receives the context type and the connection string and must return an object of that
        /// type, or the callers get null.
        /// </summary>
        public Func<Type, string, object> InstanceCreator { get; set; }

        public T GetCurrentContext<T>(Guid partitionKey) where T : class
        {
            // The Guid is mapped to a partition number by the proxy, then the int overload picks
            // the subpartition.
            return GetCurrentContext<T>(PartitionProxy.GetPartition(partitionKey));
        }

        public T GetCurrentContext<T>(int partition) where T : class
        {
            // The subpartition name comes from T's SubpartitionAttribute, or "." when T has none,
            // and selects one of the partition's connection strings.
            return GetCurrentContext<T>(PartitionProxy.GetConnectionString(partition)[GetSubpartition<T>()]);
        }

        public T GetCurrentContext<T>(Guid partitionKey, string subPartition) where T : class
        {
            return GetCurrentContext<T>(PartitionProxy.GetPartition(partitionKey), subPartition);
        }

        public T GetCurrentContext<T>(int partition, string subPartition) where T : class
        {
            return GetCurrentContext<T > (PartitionProxy.GetConnectionString(partition)[subPartition]);
        }

        public T GetCurrentContext<T>(string connectionString) where T : class
        {
            // The binding key is typeof(T) alone, so a later call with a different connection
            // string still gets the instance already bound for T. Contexts made here are told to
            // unbind themselves on dispose.
            return CurrentObjectBinding.GetObject(typeof(T), () => InitializeContext<T>(connectionString, true)) as T;
        }

        public T CreateContext<T>(Guid partitionKey) where T : class
        {
            return CreateContext<T>(PartitionProxy.GetPartition(partitionKey));
        }

        public T CreateContext<T>(int partition) where T : class
        {
            return CreateContext<T>(PartitionProxy.GetConnectionString(partition)[GetSubpartition<T>()]);
        }

        public T CreateContext<T>(Guid partitionKey, string subPartition) where T : class
        {
            return CreateContext<T>(PartitionProxy.GetPartition(partitionKey), subPartition);
        }

        public T CreateContext<T>(int partition, string subPartition) where T : class
        {
            return CreateContext<T>(PartitionProxy.GetConnectionString(partition)[subPartition]);
        }

        public T CreateContext<T>(string connectionString) where T : class
        {
            // Passes false because this instance is never bound, so disposing it must not remove
            // another instance's binding for the same type.
            return InitializeContext<T>(connectionString, false);
        }

        public static object UnbindCurrentContext(Type type)
        {
            // Returns the previously bound object, or null, without disposing it.
            return CurrentObjectBinding.Unbind(type);
        }

        private static IPartitionProxy InitializeDefaultPartitionProxy()
        {
            var storageConnection = LorrafenStorageConfiguration.Current;

            return new DefaultPartitionProxy(storageConnection.PartitionApplicationName, storageConnection.PartitionMapConnection);
        }

        private T InitializeContext<T>(string connectionString, bool unbindOnDispose) where T : class
        {
            // If the creator returns something that is not a T, context is null; GetObject then
            // binds nothing and calls the creator again next time.
            var context = InstanceCreator(typeof(T), connectionString) as T;

            var unbindOnDisposeContext = context as IUnbindOnDispose;
            if (unbindOnDisposeContext != null)
                unbindOnDisposeContext.UnbindOnDispose = unbindOnDispose;


            return context;
        }

        private static object DefaultInstanceCreator(Type type, string connectionString)
        {
            // Needs a public constructor taking one string; Activator throws
            // MissingMethodException when T has none.
            return Activator.CreateInstance(type, connectionString);
        }

        public static string GetSubpartition<T>()
        {
            return SubpartitionAttribute.GetPartitionFor(typeof(T)) ?? PartitionConnectionStrings.Default;
        }
    }
}
