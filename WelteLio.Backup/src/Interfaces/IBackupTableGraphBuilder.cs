/*
 * Declares a fluent builder for a graph of table backups, exposing the current node, the root
 * backup and the parent builder.
 */
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Backup.Interfaces
{
    public interface IBackupTableGraphBuilder
    {
        IBackupTableGraphBuilder BuilderParent { get; }
        ITableBackup BackupNode { get; }
        ITableBackup BackupRoot { get; }

        /// <summary>
        /// Each method returns a builder so calls chain; TChild picks the entity type and
        /// parallelism defaults to 1.
        /// </summary>
        IBackupTableGraphBuilder ChildByPartitionKey<TChild>(int maxDegreeOfParallelism = 1) where TChild : class, ISimpleEntity;
        IBackupTableGraphBuilder SiblingByPartitionKey<TChild>(int maxDegreeOfParallelism = 1) where TChild : class, ISimpleEntity;

        IBackupTableGraphBuilder ChildByRowKey<TChild>(int maxDegreeOfParallelism = 1) where TChild : class, ISimpleEntity;
        IBackupTableGraphBuilder SiblingByRowKey<TChild>(int maxDegreeOfParallelism = 1) where TChild : class, ISimpleEntity;
    }
}
