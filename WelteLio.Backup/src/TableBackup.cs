/*
 * Copies one table into block blobs, range by range. Each range gets its own query and its own
 * series of blobs numbered from 1, and up to MaxDegreeOfParallelism ranges run at once. Within a
 * blob, entities are written as XML Block and Batch elements into the shared buffer. Each block
 * with at least one entity is handed to the writer, and every blob is finalized once its blocks
 * are done. Child tasks let each written entity trigger a nested backup of related ranges, which
 * runs synchronously during the parent's write.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using WelteLio.Storage;
using WelteLio.Utils;
using Microsoft.WindowsAzure.StorageClient;
// ReSharper disable LocalizableElement

namespace WelteLio.Backup
{
    public class TableBackup
    {
        protected static readonly NLog.Logger Log = LogHelper.GetCurrentAssemblyLogger();

        /// <summary>
        /// Each blob can have up to this maximum number of blocks. Default is 100.
        /// </summary>
        public int MaxBlocksInBlobs { get; set; }

        /// <summary>
        /// Each block will contain no more than this amount of data. Must be greater than maximum data one entity can have.
        /// Default is 95% of 4 megabytes (3,984,588).
        /// </summary>
        public int MaxBlockSize { get; set; }

        /// <summary>
        /// When some settings such as MaxBlocksInBlobs and/or MaxBlockSize being chosen small value, it makes a blob to create
        /// many blocks in it, thus causes lots of heap fragmentation (heavy usage of byte arrays).
        /// When this flag is set to true, it will reduce heap fragmentation by aggressively cleaning heap after each block.
        /// It slows down backup a lot.
        /// </summary>
        public bool CleanHeapAfterEachBlock { get; set; }

        public TableBackupBlobNameProvider BlobNameProvider { get; private set; }
        public string TableName { get; private set; }
        public Func<BackupEntity, bool> EntityFilter { get; private set; }

        /// <summary>
        /// Set by AddChildTask on the child's TableBackup to point at the backup that owns the
        /// task.
        /// </summary>
        public TableBackup Parent { get; set; }

        /// <summary>
        /// Stays null until the first AddChildTask call, and a null list means no nested backups
        /// run.
        /// </summary>
        public IList<TableBackupTask> ChildrenTasks { get; private set; }

        /// <summary>
        /// Supplies one writer per blob name. It defaults to the Azure factory when none is passed.
        /// </summary>
        public ITableBackupStorageFactory WriterFactory { get; private set; }

        public TableBackup(TableBackupBlobNameProvider blobNameProvider, string tableName)
            : this(blobNameProvider, tableName, DefaultBackupAccountProvider.All())
        {
        }

        /// <summary>
        /// A blank table name throws ArgumentNullException even when the string is not null. A null
        /// filter becomes the keep-everything filter. The block limits start at their defaults and
        /// can be changed before Backup runs.
        /// </summary>
        public TableBackup(TableBackupBlobNameProvider blobNameProvider, string tableName, Func<BackupEntity, bool> entityFilter, ITableBackupStorageFactory writerFactory = null)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                throw new ArgumentNullException("tableName");

            if (blobNameProvider == null)
                throw new ArgumentNullException("blobNameProvider");

            if (entityFilter == null)
                entityFilter = DefaultBackupAccountProvider.All();

            WriterFactory = writerFactory ?? new AzureTableBackupStorageFactory();

            MaxBlocksInBlobs = Blob.DefaultMaxBlocksInBlobs;
            MaxBlockSize = Block.DefaultMaxBlockSize;

            BlobNameProvider = blobNameProvider;
            TableName = tableName;
            EntityFilter = entityFilter;
        }

        /// <summary>
        /// A parallelism of zero or less is treated as 1. Parallel.ForEach rethrows range failures
        /// as an AggregateException, which is logged here and passed on unchanged.
        /// </summary>
        public void Backup(IEnumerable<ITableRange> ranges, int maxDegreeOfParallelism = 1)
        {
            try
            {
                if (maxDegreeOfParallelism < 1)
                    maxDegreeOfParallelism = 1;

                var options = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };

                Parallel.ForEach(ranges, options, BackupTableRange);
            }
            catch (Exception e)
            {
                Log.ErrorException(string.Empty, e);
                throw;
            }
        }

        /// <summary>
        /// Returns the child's TableBackup rather than this one, so further children can be chained
        /// onto the child.
        /// </summary>
        public TableBackup AddChildTask(TableBackupTask task)
        {
            if (ChildrenTasks == null)
                ChildrenTasks = new List<TableBackupTask>();

            ChildrenTasks.Add(task);

            task.TableBackup.Parent = this;

            return task.TableBackup;
        }

        /// <summary>
        /// Each range builds its own table context, so parallel ranges never share a context.
        /// ApplyRange must return a DataServiceQuery, or the cast throws InvalidCastException.
        /// </summary>
        private void BackupTableRange(ITableRange range)
        {
            IQueryable<BackupEntity> query = CreateTableContext().CreateQuery<BackupEntity>(TableName).Select(entity => entity);
            var cloudTableQuery = new CloudTableQuery<BackupEntity>((DataServiceQuery<BackupEntity>)range.ApplyRange(query));

            // The blob name depends on table, range and blob index, so different ranges never
            // write to the same blob.
            BackupToContainer(cloudTableQuery, blobIndex => BlobNameProvider.GetBlobName(TableName, range, blobIndex));
        }

        /// <summary>
        /// One State spans the whole range and is disposed at the end. Blobs are opened one after
        /// another until State reports completion. Each blob takes at most MaxBlocksInBlobs blocks,
        /// and MaxBlockSize is read here at run time rather than at construction.
        /// </summary>
        private void BackupToContainer(IEnumerable<BackupEntity> query, Func<int, BlobName> getBlobName)
        {
            using (var state = new State(query, EntityFilter, MaxBlockSize))
            {
                var blobIndex = 1;

                while (!state.HasCompleted)
                {
                    using (var backupWriter = WriterFactory.GetBackupWriter(getBlobName(blobIndex).FullName))
                    {
                        var batchedBlob = new Blob(state, MaxBlocksInBlobs);

                        foreach (Block block in batchedBlob.Blocks)
                        {
                            var backupBlock = BackupBlock(state, backupWriter, block);

                            // A collection is forced only after a block was actually written and
                            // the flag is set. Empty blocks never trigger one.
                            if (!string.IsNullOrEmpty(backupBlock) && CleanHeapAfterEachBlock)
                                GC.Collect();
                        }

                        // Runs even when no block in this blob held any entity.
                        backupWriter.FinalizeBlob();
                    }

                    blobIndex++;
                }
            }
        }

        /// <summary>
        /// Returns the block id when the block held entities and was added to the blob. Returns
        /// null when it was empty, and then nothing is sent to the writer.
        /// </summary>
        private string BackupBlock(State state, ITableBackupWriter backupWriter, Block block)
        {
            using (state.Buffer.StartNewBlock())
            {
                var entitiesInBlock = WriteBlock(state, block);

                if (entitiesInBlock > 0)
                {
                    backupWriter.AddBlock(block.BlockId, state.Buffer.GetFinalData());
                    return block.BlockId;
                }

                return null;
            }
        }

        /// <summary>
        /// Writes a Block element that wraps one Batch element per batch, each holding the XML of
        /// its entities. Returns the entity count, so 0 means the block carries no data. Disposing
        /// the XmlWriter closes the elements before the buffer's final data is read.
        /// </summary>
        protected int WriteBlock(State state, Block block)
        {
            var numberOfEntitiesWritten = 0;

            using (XmlWriter xmlWriter = XmlWriter.Create(state.Buffer.DataStream))
            {
                xmlWriter.WriteStartElement("Block");

                foreach (Batch batch in block.Batches)
                {
                    xmlWriter.WriteStartElement("Batch");

                    foreach (BackupEntity entity in batch.Entities)
                    {
                        numberOfEntitiesWritten++;

                        // Child backups run here, before the entity is written, and the parent
                        // block stays open until they finish.
                        OnWritingEntity(entity);

                        entity.WriteTo(xmlWriter);
                    }

                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();
            }

            return numberOfEntitiesWritten;
        }

        /// <summary>
        /// Each child task derives its ranges from the current entity and backs them up with the
        /// default parallelism of 1.
        /// </summary>
        private void OnWritingEntity(BackupEntity entity)
        {
            if (ChildrenTasks == null)
                return;

            foreach (TableBackupTask task in ChildrenTasks)
                task.TableBackup.Backup(task.GetRanges(entity));
        }

        /// <summary>
        /// NoTracking keeps the context from holding on to each read entity. Every five attempts on
        /// failure use exponential backoff with the default client delay.
        /// </summary>
        private static TableServiceContext CreateTableContext()
        {
            TableServiceContext tableContext = AzureStorageAccountFactory.GetTableServiceContext();

            tableContext.MergeOption = MergeOption.NoTracking;
            tableContext.ResolveType = ResolveType;
            tableContext.RetryPolicy = RetryPolicies.RetryExponential(5, RetryPolicies.DefaultClientBackoff);
            tableContext.ReadingEntity += OnReadingEntity;

            return tableContext;
        }

        /// <summary>
        /// Any entity set name resolves to BackupEntity, so tables with different schemas all load
        /// into one type.
        /// </summary>
        private static Type ResolveType(string entityName)
        {
            return typeof(BackupEntity);
        }

        /// <summary>
        /// Attaches the raw Atom entry element from the response to each BackupEntity that is read.
        /// </summary>
        private static void OnReadingEntity(object sender, ReadingWritingEntityEventArgs args)
        {
            var entity = args.Entity as BackupEntity;

            if (entity != null) entity.EntryElement = args.Data;
        }
    }
}
