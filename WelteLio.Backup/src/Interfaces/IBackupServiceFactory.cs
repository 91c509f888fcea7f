/*
 * Supplies the storage account and fresh buffers, progress monitors and storage factories for
 * backup and restore.
 */
using Microsoft.WindowsAzure;

namespace WelteLio.Backup.Interfaces
{
    public interface IBackupServiceFactory
    {
        /// <summary>
        /// The default implementation uses AzureStorageAccountFactory when the backup setting is
        /// missing, blank or unreadable.
        /// </summary>
        CloudStorageAccount GetStorageAccount();
        IBuffer CreateBuffer();
        IBackupProgressMonitor CreateBackupProgressMonitor();
        IRestoreProgressMonitor CreateRestoreProgressMonitor();
        IBackupStorageFactory GetBackupStorageFactory();
    }
}
