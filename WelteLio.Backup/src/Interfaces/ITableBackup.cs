/*
 * Declares a backup of one named table: block and blob limits, an entity filter, blob naming, and
 * a parent link with child tasks.
 */
using System;
using System.Collections.Generic;
using WelteLio.Backup.Impl;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup.Interfaces
{
    public interface ITableBackup
    {
        int MaxBlocksInBlobs { get; set; }
        int MaxBlockSize { get; set; }
        bool CleanHeapAfterEachBlock { get; set; }
        string TableName { get; }
        Func<ISimpleEntity, bool> EntityFilter { get; }
        TableBackupBlobNameProvider BlobNameProvider { get; }
        ITableBackup Parent { get; set; }
        IList<TableBackupTask> ChildrenTasks { get; }

        /// <summary>
        /// Backs up the given table ranges, with parallelism defaulting to 1.
        /// </summary>
        void Backup(IEnumerable<ITableRange> ranges, int maxDegreeOfParallelism = 1);
        /// <summary>
        /// Returns an ITableBackup, so child additions can be chained.
        /// </summary>
        ITableBackup AddChildTask(TableBackupTask task);
    }
}
