using System;
using System.Xml.Linq;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup.Impl
{
    public class BackupEntity : TableServiceEntity
    {
        public BackupEntity()
        {
        }

        public BackupEntity(string partitionKey, string rowKey) : base(partitionKey, rowKey)
        {
        }

        [IgnoreProperty]
        public XElement EntryElement { get; set; }

        public int CompareTo(BackupEntity value)
        {
            // Orders by the partition key, then the row key, joined with '@' and compared in the
            // invariant culture.
            return StringComparer.InvariantCulture.Compare(PartitionKey + '@' + RowKey, value.PartitionKey + '@' + value.RowKey);
        }
    }
}
