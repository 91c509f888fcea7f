/*
 * Declares state for reading entities into size-limited blocks, with a look-ahead entity, a buffer
 * and a completion flag.
 */
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup.Interfaces
{
    public interface IState
    {
        long CurrentBlockSize { get; }
        int MaxBlockSize { get; }

        IBackupEntityWrapper LookAheadEntity { get; set; }

        bool HasCompleted { get; }

        IBuffer Buffer { get; }

        IBackupEntityWrapper GetNextEntity();
    }
}
