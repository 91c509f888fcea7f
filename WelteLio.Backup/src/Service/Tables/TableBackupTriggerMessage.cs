/*
 * Queued request that starts a whole table backup for a named configuration, routed to the same
 * queue as the per-job backup messages.
 */
using System;
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Tables
{
    [Serializable]
    [QueueName(DefaultNames.TableBackupQueueName)]
    public class TableBackupTriggerMessage : MessageBase
    {
        public string BackupConfiguration { get; set; }
        public DateTime? OnlyIfModifiedSince { get; set; }
        /// <summary>
        /// When true, the date is applied per entity by the job handlers instead of being passed to
        /// job creation.
        /// </summary>
        public bool UseFilterForIfModifiedSince { get; set; }
    }
}
