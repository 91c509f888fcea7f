/*
 * Entity that carries a partition key and a row key. It orders entities by both keys joined into
 * one string.
 */
using System;
using System.Xml.Linq;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup.Impl
{
    public partial class BackupEntity
    {
        public BackupEntity()
        {
        }

        public BackupEntity(string partitionKey, string rowKey)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        public int CompareTo(BackupEntity value)
        {
            // With keys "a" and "b" the compared string is "a@b", so entities sort by partition
            // key first and then by row key, using invariant-culture rules.
            return StringComparer.InvariantCulture.Compare(PartitionKey + '@' + RowKey, value.PartitionKey + '@' + value.RowKey);
        }
    }
}
