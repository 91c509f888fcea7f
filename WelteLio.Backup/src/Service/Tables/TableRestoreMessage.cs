/*
 * Queue message on "restoretables" that carries one table restore job: its backup container, job
 * description, and restore and job ids.
 */
using System;
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Tables
{
    [Serializable]
    [QueueName("restoretables")]
    public class TableRestoreMessage : MessageBase
    {
        public string RestoreId { get; set; }

        public string JobId { get; set; }

        public string BackupContainerName { get; set; }

        public TableRestoreJob JobDescription { get; set; }
    }
}
