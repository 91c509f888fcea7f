/*
 * Declares the factory contract: bound contexts via GetCurrentContext, unbound ones via
 * CreateContext, each reachable from a partition key, a partition number, an optional
 * subpartition, or a connection string.
 */
using System;
using JalneBex.Storage.Partitioning;

namespace JalneBex.Storage
{
    public interface IContextFactory
    {
        IPartitionProxy PartitionProxy { get; }

        /// <summary>
        /// Reuses the context bound to T in the current scope, creating it if absent.
        /// </summary>
        T GetCurrentContext<T>(Guid partitionKey) where T : class;
        T GetCurrentContext<T>(int partition) where T : class;
        T GetCurrentContext<T>(Guid partitionKey, string subPartition) where T : class;
        T GetCurrentContext<T>(int partition, string subPartition) where T : class;
        T GetCurrentContext<T>(string connectionString) where T : class;

        /// <summary>
        /// Returns a new, unbound context on every call.
        /// </summary>
        T CreateContext<T>(Guid partitionKey) where T : class;
        T CreateContext<T>(int partition) where T : class;
        T CreateContext<T>(Guid partitionKey, string subPartition) where T : class;
        T CreateContext<T>(int partition, string subPartition) where T : class;
        T CreateContext<T>(string connectionString) where T : class;
    }
}
