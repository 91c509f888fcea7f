/*
 * Opens writers and readers on backup blobs by name and lists the names held in a backup
 * container.
 */
using System.Collections.Generic;

namespace WelteLio.Backup.Interfaces
{
    /// <summary>
    /// DefaultBackupServiceFactory creates AzureBackupStorageFactory unless
    /// BackupStorageFactoryType is changed.
    /// </summary>
    public interface IBackupStorageFactory
    {
        ITableBackupWriter GetTableBackupWriter(string blobName);

        ITableRestoreReader GetTableRestoreReader(string blobName);

        IEnumerable<string> GetTableBlobs(string backupContainerName, string tablePrefix);

        IEnumerable<string> GetTables(string backupContainerName);

        IEnumerable<string> GetOriginalContainers(string backupContainerName);
    }
}
