/*
 * Queue message on "restoreblobs" that carries one container restore job: the base and original
 * container names, the parallelism, and the restore and job ids.
 */
using System;
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Blobs
{
    [Serializable]
    [QueueName("restoreblobs")]
    public class BlobContainerRestoreMessage : MessageBase
    {
        public string RestoreId { get; set; }

        public string JobId { get; set; }

        public string BaseContainerName { get; set; }

        public string OriginalContainerName { get; set; }

        public int MaxDegreeOfParallelism { get; set; }
    }
}
