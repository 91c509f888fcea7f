/*
 * Queue message on "backupblobs" that carries one container backup job: the source and destination
 * containers, the parallelism, an optional modified-since cutoff, and the backup and job ids.
 */
using System;
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Blobs
{
    [Serializable]
    [QueueName("backupblobs")]
    public class BlobContainerBackupMessage : MessageBase
    {
        public string BackupId { get; set; }

        public string JobId { get; set; }

        public string SourceContainerName { get; set; }

        public string DestinationContainerName { get; set; }

        public int MaxDegreeOfParallelism { get; set; }

        public DateTime? OnlyIfModifiedSince { get; set; }
    }
}
