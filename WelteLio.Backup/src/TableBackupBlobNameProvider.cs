/*
 * Builds blob names for table backups in one container and category, and lists a table's backup
 * blobs by a category/table prefix.
 */
using System.Collections.Generic;
using WelteLio.Backup.Interfaces;
using WelteLio.Storage;

namespace WelteLio.Backup
{
    public class TableBackupBlobNameProvider
    {
        public string ContainerName { get; private set; }
        public string BackupCategory { get; private set; }

        public TableBackupBlobNameProvider(string containerName, string backupCategory)
        {
            // Names are lowercased, because blob container names must be lowercase.
            ContainerName = containerName.ToLower();
            BackupCategory = backupCategory.ToLower();
        }

        /// <summary>
        /// Range joins the range's string form with the blob index; a null range becomes "null", so
        /// index 2 gives "null.2".
        /// </summary>
        public virtual BlobName GetBlobName(string tableName, ITableRange range, int blobIndex)
        {
            return new TableBackupBlobName(ContainerName)
                       {
                           BackupCategory = BackupCategory,
                           TableName      = tableName,
                           Range          = range != null ? range + "." + blobIndex : "null." + blobIndex
                       };
        }

        public virtual string GetTablePrefix(string tableName)
        {
            // Example: category "daily" and table "Orders" give "daily/orders/". The trailing
            // slash keeps table "order" from also matching blobs of "orders".
            return BackupCategory + "/" + tableName.ToLower() + "/";
        }

        /// <summary>
        /// The "container/blob" names of the table's backup blobs in the backup account.
        /// </summary>
        public virtual IEnumerable<string> GetTableBlobs(IBackupAccountProvider accountProvider, string tableName)
        {
            // The account is asked for on every call, so each listing uses whatever account the
            // provider returns at that moment.
            return new BlobStorageProvider(accountProvider.GetStorageAccount()).FlatBlobList(ContainerName, GetTablePrefix(tableName));
        }
    }
}
