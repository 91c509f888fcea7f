/*
 * Queued payload for one table backup job. TableBackupTrigger fills it and
 * TableBackupMessageHandler consumes it. JobId is the job's progress record row key.
 * OnlyIfModifiedSince, when set, becomes a per-entity filter in the handler.
 */
using System;
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Tables
{
    [Serializable]
    [QueueName(DefaultNames.TableBackupQueueName)]
    public class TableBackupMessage : MessageBase
    {
        public string BackupId { get; set; }
        public string JobId { get; set; }
        public string BackupContainerName { get; set; }
        public TableBackupJob JobDescription { get; set; }
        public DateTime? OnlyIfModifiedSince { get; set; }
    }
}
