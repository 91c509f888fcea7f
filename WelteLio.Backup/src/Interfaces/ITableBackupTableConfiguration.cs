/*
 * Per-table settings from IBackupTableTriggerConfiguration.BackupTables, covering blob block
 * limits, ranges, jobs and parallelism.
 */
namespace WelteLio.Backup.Interfaces
{
    public interface ITableBackupTableConfiguration
    {
        string Table { get; }

        int MaxBlocksInBlobs { get; }

        int MaxBlockSize { get; }

        string Ranges { get; }

        int JobsPerTable { get; }

        int MaxDegreeOfParallelism { get; }
    }
}
