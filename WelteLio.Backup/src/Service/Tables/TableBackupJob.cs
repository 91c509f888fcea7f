/*
 * Settings for backing up one table: limits on block size and blocks per blob, parallelism, and
 * the key ranges to include.
 */
using System.Collections.Generic;
using WelteLio.Backup.Interfaces;

namespace WelteLio.Backup.Service.Tables
{
    public class TableBackupJob
    {
        public string TableName { get; set; }
        public int MaxBlocksInBlobs { get; set; }
        public int MaxBlockSize { get; set; }
        public int MaxDegreeOfParallelism { get; set; }
        public IEnumerable<ITableRange> Ranges { get; set; }
    }
}
