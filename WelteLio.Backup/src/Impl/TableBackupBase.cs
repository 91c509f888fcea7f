/*
 * Backs up a table to block blobs. Backup runs BackupTableRange for each range in parallel; each
 * call builds a TEntity query limited to its range and streams the results through a State into
 * one or more blobs. Each blob is filled block by block: the subclass serializes a block in
 * WriteBlock, the block is uploaded with PutBlock, and the ids collected are committed with
 * PutBlockList. Subclasses call OnWritingEntity for each entity they write, and that call backs up
 * every child task's ranges straight away. The graph-builder tree is therefore walked depth-first
 * while a parent block is being written.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using WelteLio.Backup.Interfaces;
using WelteLio.Utils;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;
using WelteLio.Storage;

namespace WelteLio.Backup.Impl
{
    public abstract class TableBackupBase<TEntity, TEntityWrapper> : ITableBackup
        where TEntity : ISimpleEntity
        where TEntityWrapper : IBackupEntityWrapper
    {
        protected static readonly NLog.Logger Log = LogHelper.GetCurrentAssemblyLogger();

        public int MaxBlocksInBlobs { get; set; }

        public int MaxBlockSize { get; set; }

        /// <summary>
        /// When true, GC.Collect runs after each uploaded block.
        /// </summary>
        public bool CleanHeapAfterEachBlock { get; set; }

        public TableBackupBlobNameProvider BlobNameProvider { get; private set; }

        public string TableName { get; private set; }

        public Func<ISimpleEntity, bool> EntityFilter { get; private set; }

        public ITableBackup Parent { get; set; }

        public IList<TableBackupTask> ChildrenTasks { get; private set; }

        protected TableBackupBase(TableBackupBlobNameProvider blobNameProvider, string tableName, Func<ISimpleEntity, bool> entityFilter)
        {
            MaxBlocksInBlobs = Blob.DefaultMaxBlocksInBlobs;
            MaxBlockSize = Block.DefaultMaxBlockSize;

            BlobNameProvider = blobNameProvider;
            TableName = tableName;
            EntityFilter = entityFilter;
        }

        /// <summary>
        /// Zero or a negative value becomes 1, so -1 here means one range at a time rather than no
        /// limit.
        /// </summary>
        public void Backup(IEnumerable<ITableRange> ranges, int maxDegreeOfParallelism = 1)
        {
            try
            {
                if (maxDegreeOfParallelism < 1)
                {
                    maxDegreeOfParallelism = 1;
                }

                Parallel.ForEach(ranges, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, BackupTableRange);
            }
            catch (Exception e)
            {
                // Parallel.ForEach wraps the failures of its range workers in an
                // AggregateException, which is logged and then rethrown.
                LogHelper.LogExceptionDetails(Log, e);
                throw;
            }
        }

        /// <summary>
        /// The child list is created on first use, so ChildrenTasks stays null on leaf nodes, and
        /// OnWritingEntity checks for that. The child's Parent is set, and the child backup is
        /// returned.
        /// </summary>
        public ITableBackup AddChildTask(TableBackupTask task)
        {
            if (ChildrenTasks == null)
            {
                ChildrenTasks = new List<TableBackupTask>();
            }

            ChildrenTasks.Add(task);

            task.TableBackup.Parent = this;

            return task.TableBackup;
        }

        protected void BackupTableRange(ITableRange range)
        {
            var dataQuery = CreateTableContext().CreateQuery<TEntity>(TableName);
            // The identity projection entity => entity is built as an expression tree, which gives
            // ApplyRange a query to narrow.
            var entity = Expression.Parameter(typeof(TEntity), "entity");
            var resultQuery = dataQuery.Select(Expression.Lambda<Func<TEntity, TEntity>>(entity, entity));
            var restOfResultQuery = range.ApplyRange(resultQuery);
            // The conversion goes through object because the compiler rejects a direct cast
            // between these query types; CloudTableQuery is what enumerates across continuation
            // tokens.
            var newRestOfResultQuery = new CloudTableQuery<ISimpleEntity>((DataServiceQuery<ISimpleEntity>)(object)restOfResultQuery);

            // Blob names come from the table, the range and a blob index that counts from 1.
            BackupToContainer(newRestOfResultQuery, blobIndex => BlobNameProvider.GetBlobName(TableName, range, blobIndex));
        }

        protected void BackupToContainer(IEnumerable<ISimpleEntity> query, Func<int, BlobName> getBlobName)
        {
            using (var state = new State<TEntityWrapper>(query, EntityFilter, MaxBlockSize))
            {
                var requestOptions = new BlobRequestOptions { RetryPolicy = RetryPolicies.RetryExponential(5, RetryPolicies.DefaultClientBackoff) };
                // The index grows by one per pass, so a range that needs three blobs writes
                // indexes 1, 2 and 3.
                var blobIndex = 1;

                while (!state.HasCompleted)
                {
                    var blobName = getBlobName(blobIndex);

                    var container = DefaultBackupAccountProvider.Default.GetStorageAccount().CreateCloudBlobClient().GetContainerReference(blobName.ContainerName);
                    BlobStorageProvider.CreateContainer(container, TimeSpan.FromHours(2));
                    
                    var backupBlob = container.GetBlockBlobReference(blobName.Name);
                    var blob = new Blob(state, MaxBlocksInBlobs);
                    var blockList = new List<string>();

                    foreach (var block in blob.Blocks)
                    {
                        var blockId = BackupBlock(state, requestOptions, backupBlob, block);

                        // A block that wrote no entities yields no id and stays out of the list.
                        if (string.IsNullOrEmpty(blockId))
                        {
                            continue;
                        }

                        blockList.Add(blockId);

                        if (CleanHeapAfterEachBlock)
                        {
                            GC.Collect();
                        }
                    }

                    // If every block was empty, nothing is committed and no blob appears, but the
                    // index still advances.
                    if (blockList.Count > 0)
                    {
                        backupBlob.PutBlockList(blockList, requestOptions);
                    }

                    blobIndex++;
                }
            }
        }

        private string BackupBlock(IState state, BlobRequestOptions requestOptions, CloudBlockBlob backupBlob, Block block)
        {
            // The buffer collects this block's data inside the StartNewBlock scope, and
            // GetFinalData gives the bytes to upload under the block's id.
            using (state.Buffer.StartNewBlock())
            {
                if (WriteBlock(state, block) > 0)
                {
                    backupBlob.PutBlock(block.BlockId, state.Buffer.GetFinalData(), null, requestOptions);

                    return block.BlockId;
                }
            }

            return null;
        }

        protected abstract int WriteBlock(IState state, Block block);

        /// <summary>
        /// Each child runs Backup with the default parallelism of 1 and may recurse into its own
        /// children, so the parent block stays open until every descendant for this entity is done.
        /// </summary>
        protected virtual void OnWritingEntity(IBackupEntityWrapper entity)
        {
            if (ChildrenTasks == null)
            {
                return;
            }

            foreach (var childTask in ChildrenTasks)
            {
                childTask.TableBackup.Backup(childTask.GetRanges(entity));
            }
        }

        protected virtual TableServiceContext CreateTableContext()
        {
            var context = AzureStorageAccountFactory.Create().CreateCloudTableClient().GetDataServiceContext();

            // NoTracking stops the context from keeping the entities it reads.
            context.MergeOption = MergeOption.NoTracking;
            context.ResolveType = ResolveType;

            context.RetryPolicy = RetryPolicies.RetryExponential(5, RetryPolicies.DefaultClientBackoff);

            return context;
        }

        /// <summary>
        /// Every feed entry maps to TEntity, whatever type name it carries.
        /// </summary>
        protected static Type ResolveType(string entityName)
        {
            return typeof(TEntity);
        }
    }
}
