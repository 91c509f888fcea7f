// Stand-in for the Windows Azure SDK 1.x (Microsoft.WindowsAzure.StorageClient): queues, kept in the
// data folder of LocalStorage (<account>/queues/<queue>/<insertion order>.json, one file a message).
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.WindowsAzure.StandIn;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudQueueMessage
    {
        /// <summary>
        /// The largest message body the service takes.
        /// </summary>
        public const long MaxMessageSize = 64 * 1024;

        public CloudQueueMessage(byte[] content)
        {
            AsBytes = content;
        }

        public byte[] AsBytes { get; private set; }
        public string Id { get; internal set; }
        public string PopReceipt { get; internal set; }
        public int DequeueCount { get; internal set; }
    }

    internal class QueueRecord
    {
        public string Content, PopReceipt;
        public int DequeueCount;
        public DateTime InsertionTime, NextVisibleTime;
    }

    public class CloudQueueClient
    {
        public CloudQueueClient(string baseAddress, StorageCredentials credentials)
        {
            BaseUri = new Uri(baseAddress);
            Credentials = credentials;
        }

        public Uri BaseUri { get; private set; }
        public StorageCredentials Credentials { get; private set; }

        public CloudQueue GetQueueReference(string queueName)
        {
            return new CloudQueue(Path.Combine(LocalStorage.AccountFolder(Credentials.AccountName, "queues"), queueName), queueName);
        }
    }

    public class CloudQueue
    {
        private readonly string _folder;

        internal CloudQueue(string folder, string name)
        {
            _folder = folder;
            Name = name;
        }

        public string Name { get; private set; }

        public bool Exists()
        {
            return Directory.Exists(_folder);
        }

        public bool CreateIfNotExist()
        {
            if (Exists())
                return false;
            Directory.CreateDirectory(_folder);
            return true;
        }

        public void Clear()
        {
            using (Lock())
                foreach (var file in Directory.GetFiles(_folder, "*.json"))
                    File.Delete(file);
        }

        public void AddMessage(CloudQueueMessage message)
        {
            if (!Exists())
                throw StorageClientException.NotFound(StorageErrorCode.ResourceNotFound, Name);
            var now = DateTime.UtcNow;
            var id = now.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N");
            // Records here carry no expiry, so a message stays until it is deleted, unlike the
            // service, which drops a message once its time-to-live runs out (seven days by
            // default).
            LocalStorage.WriteJson(Path.Combine(_folder, id + ".json"),
                new QueueRecord { Content = Convert.ToBase64String(message.AsBytes), InsertionTime = now, NextVisibleTime = now });
        }

        /// <summary>
        /// The oldest visible message, hidden then for the visibility timeout; null when none is visible.
        /// </summary>
        public CloudQueueMessage GetMessage(TimeSpan visibilityTimeout)
        {
            if (!Exists())
                throw StorageClientException.NotFound(StorageErrorCode.ResourceNotFound, Name);
            using (Lock())
            {
                var now = DateTime.UtcNow;
                // Ordinal order of the tick-prefixed names hands out the oldest visible message
                // first, a stricter order than the service, which does not promise first-in,
                // first-out delivery.
                foreach (var file in Directory.GetFiles(_folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    var record = LocalStorage.ReadJson<QueueRecord>(file);
                    if (record == null || record.NextVisibleTime > now)
                        continue;
                    record.DequeueCount++;
                    record.NextVisibleTime = now + visibilityTimeout;
                    record.PopReceipt = Guid.NewGuid().ToString("N");
                    LocalStorage.WriteJson(file, record);
                    // The returned message has no InsertionTime, ExpirationTime or
                    // NextVisibleTime, which the SDK's message exposes after a receive.
                    return new CloudQueueMessage(Convert.FromBase64String(record.Content))
                    {
                        Id = Path.GetFileNameWithoutExtension(file),
                        PopReceipt = record.PopReceipt,
                        DequeueCount = record.DequeueCount
                    };
                }
                return null;
            }
        }

        /// <summary>
        /// Deletes a received message; its pop receipt must be the latest one.
        /// </summary>
        public void DeleteMessage(CloudQueueMessage message)
        {
            using (Lock())
            {
                var file = Path.Combine(_folder, message.Id + ".json");
                var record = LocalStorage.ReadJson<QueueRecord>(file);
                if (record == null || record.PopReceipt != message.PopReceipt)
                    throw new StorageClientException(StorageErrorCode.ResourceNotFound, "The specified message does not exist or was received again.",
                        System.Net.HttpStatusCode.NotFound, "MessageNotFound");
                File.Delete(file);
            }
        }

        /// <summary>
        /// One receiver at a time, across threads and processes.
        /// </summary>
        private IDisposable Lock()
        {
            var path = Path.Combine(_folder, ".lock");
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (attempt > 500)
                        throw;
                    Thread.Sleep(10);
                }
            }
        }
    }
}
