/*
 * Asks for a blob backup run from a named configuration section; OnlyIfModifiedSince is passed on
 * to every container job.
 */
using System;
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Blobs
{
    [Serializable, QueueName("backupblobs")]
    public class BlobContainerBackupTriggerMessage : MessageBase
    {
        public string BackupConfiguration { get; set; }
        public DateTime? OnlyIfModifiedSince { get; set; }
    }
}
