/*
 * Exposes a wrapped table entity with its partition key and approximate size.
 */
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Backup.Interfaces
{
    public interface IBackupEntityWrapper
    {
        string PartitionKey { get; }
        ISimpleEntity WrappedEntity { get; }
        int ApproxEntitySize { get; }
    }
}
