/*
 * Queue names and blob name category labels shared by the backup and restore messages and
 * handlers.
 */
namespace WelteLio.Backup.Service
{
    public static class DefaultNames
    {
        // ReSharper disable InconsistentNaming

        public const string TableBackupQueueName = "backuptables";
        public const string TableRestoreQueueName = "restoretables";

        public const string BlobBackupQueueName = "backupblobs";
        public const string BlobRestoreQueueName = "restoreblobs";

        /// <summary>
        /// TableBackupMessageHandler writes every table blob under this category.
        /// </summary>
        public const string XmlTableBackupCategory = "tables-xml";
        public const string JsonTableBackupCategory = "tables-json";

        // ReSharper restore InconsistentNaming
    }
}
