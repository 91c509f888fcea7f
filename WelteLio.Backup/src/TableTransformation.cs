/*
 * Rewrites the entities of one table in place. Ranges are processed in parallel; each range is
 * read as BackupEntity objects, split into size-bounded batches through State and Block, and
 * written back per batch. Each entity that reaches a batch first runs every child transformation
 * over ranges derived from it, then has UpdateAction applied. Reading stores each entity's raw
 * Atom entry, and writing replaces the serialized properties with the properties of that stored
 * entry, so the payload sent is what EntryElement holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using Microsoft.WindowsAzure.StorageClient;
using WelteLio.Storage;
using WelteLio.Utils;
using System.Data.Services.Client;
using NLog;

namespace WelteLio.Backup
{
    public class TableTransformation
    {
        protected static readonly Logger Log = LogHelper.GetCurrentAssemblyLogger();

        public int MaxBlockSize { get; set; }
        public string TableName { get; private set; }
        public Func<BackupEntity, bool> EntityFilter { get; private set; }
        public Action<BackupEntity> UpdateAction { get; private set; }
        public TableTransformation Parent { get; set; }
        public IList<TableTransformationTask> ChildrenTasks { get; private set; }

        public TableTransformation(string tableName, Action<BackupEntity> updateAction)
            : this(tableName, updateAction, DefaultBackupAccountProvider.All())
        {
        }

        public TableTransformation(string tableName, Action<BackupEntity> updateAction, Func<BackupEntity, bool> entityFilter)
        {
            // A blank or whitespace name is rejected like a null one.
            if (string.IsNullOrWhiteSpace(tableName))
                throw new ArgumentNullException("tableName");

            if (updateAction == null)
                throw new ArgumentNullException("updateAction");

            if (entityFilter == null)
                throw new ArgumentNullException("entityFilter");

            // Passed to State, where it bounds the size of each batch.
            MaxBlockSize = Block.DefaultMaxBlockSize;
            TableName = tableName;
            UpdateAction = updateAction;
            EntityFilter = entityFilter;
        }

        public void Transform(IEnumerable<ITableRange> ranges, int maxDegreeOfParallelism = 1)
        {
            try
            {
                // ParallelOptions rejects 0 and treats -1 as unlimited, so both are clamped to 1,
                // which means sequential.
                if (maxDegreeOfParallelism < 1)
                    maxDegreeOfParallelism = 1;

                // The ranges are enumerated up to three times, so they must be re-enumerable and
                // yield the same ranges each time.
                PreTransform(ranges);
                Parallel.ForEach(ranges, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, TransformTableRange);
                PostTransform(ranges);
            }
            catch(Exception e)
            {
                // Parallel failures arrive wrapped in AggregateException; "throw;" keeps the
                // original stack trace.
                Log.ErrorException(string.Empty, e);
                throw;
            }
        }

        /// <summary>
        /// Links the child to this parent and returns the child, so chained calls configure the
        /// child, not this transformation.
        /// </summary>
        public TableTransformation AddChildTask(TableTransformationTask task)
        {
            if (ChildrenTasks == null)
                ChildrenTasks = new List<TableTransformationTask>();

            ChildrenTasks.Add(task);

            task.TableTransformation.Parent = this;

            return task.TableTransformation;
        }

        protected virtual void PreTransform(IEnumerable<ITableRange> ranges)
        {
        }

        protected virtual void PostTransform(IEnumerable<ITableRange> ranges)
        {
        }

        private void TransformTableRange(ITableRange range)
        {
            // Every entity set name resolves to BackupEntity, and reads are untracked.
            var query = (DataServiceQuery<BackupEntity>)CreateReadingTableContext().CreateQuery<BackupEntity>(TableName);

            var selectQuery = query.Select(entity => entity);
            // The range narrows the query. CloudTableQuery then follows continuation tokens across
            // result pages.
            var cloudTable = new CloudTableQuery<BackupEntity>((DataServiceQuery<BackupEntity>)range.ApplyRange(selectQuery));

            // Only used to track approximate batch size; its stream members throw.
            var buffer = new BufferWrapper();
            using (var state = new State(cloudTable, EntityFilter, MaxBlockSize, buffer))
                foreach (var batch in new Block(state).Batches)
                {
                    // A fresh context per batch means each SaveChanges sends only this batch's
                    // entities.
                    var tableContext = CreateUpdatingTableContext();
                    // Resetting here keeps the running total limited to the current batch.
                    buffer.ApproxLength = 0;

                    foreach (var entity in batch.Entities)
                    {
                        // Child work runs sequentially and fully before the parent entity is
                        // updated.
                        if (ChildrenTasks != null)
                            foreach (var childTask in ChildrenTasks)
                                childTask.TableTransformation.Transform(childTask.GetRanges(entity), maxDegreeOfParallelism:1);

                        UpdateAction(entity);
                        // Adds the entity's recalculated size to the batch's running total.
                        buffer.ApproxLength += entity.RecalculateApproxEntitySize();

                        // The "*" ETag makes the update unconditional, so it overwrites the stored
                        // entity whatever its current version.
                        tableContext.AttachTo(TableName, entity, "*");
                        tableContext.UpdateObject(entity);
                    }

                    // ReplaceOnUpdate sends the whole entity, and properties missing from the
                    // payload are removed.
                    tableContext.SaveChangesWithRetries(SaveChangesOptions.ReplaceOnUpdate);
                }
        }

        /// <summary>
        /// Updates go through OnWritingEntity, so the properties sent come from the stored Atom
        /// entry.
        /// </summary>
        private static TableServiceContext CreateUpdatingTableContext()
        {
            var context = AzureStorageAccountFactory.GetTableServiceContext();
            context.WritingEntity += OnWritingEntity;

            return context;
        }

        /// <summary>
        /// Retries reads up to 5 times with exponential backoff and keeps each raw entry via
        /// OnReadingEntity.
        /// </summary>
        private static TableServiceContext CreateReadingTableContext()
        {
            var context = AzureStorageAccountFactory.GetTableServiceContext();
            context.MergeOption = MergeOption.NoTracking;
            context.ResolveType = ResolveType;
            context.RetryPolicy = RetryPolicies.RetryExponential(5, RetryPolicies.DefaultClientBackoff);
            context.ReadingEntity += OnReadingEntity;

            return context;
        }

        private static Type ResolveType(string entityName)
        {
            return typeof(BackupEntity);
        }

        /// <summary>
        /// Keeps the raw Atom entry so that OnWritingEntity can send it back later.
        /// </summary>
        private static void OnReadingEntity(object sender, ReadingWritingEntityEventArgs args)
        {
            var entity = args.Entity as BackupEntity;

            if (entity != null)
                entity.EntryElement = args.Data;
        }

        private static void OnWritingEntity(object sender, ReadingWritingEntityEventArgs args)
        {
            // Remove the serialized <properties> element from <content>.
            // Then populate <content> with the <properties> element of the original <entry>.
            var contentElement = args.Data.Element(AtomAccessor.AtomNamespace + "content");
            // Without a content element, the payload is left unchanged.
            if (contentElement == null)
                return;

            var entity = args.Entity as BackupEntity;
            
            var propertiesElement = contentElement.Element(AtomAccessor.AstoriaMetadataNamespace + "properties");
            if(propertiesElement != null)
                propertiesElement.Remove();

            // For any other entity type, content is left without properties.
            if(entity == null)
                return;

            // If the stored entry has no properties element, FirstOrDefault gives null and
            // Add(null) adds nothing.
            var entryContentPropertiesElement =
                entity.EntryElement.Elements(AtomAccessor.AtomNamespace + "content")
                    .Elements(AtomAccessor.AstoriaMetadataNamespace + "properties").FirstOrDefault();

            contentElement.Add(entryContentPropertiesElement);
        }

        /// <summary>
        /// Stands in for a real buffer during transformation: only size tracking and StartNewBlock
        /// are supported, and the data members throw.
        /// </summary>
        private class BufferWrapper : IBuffer
        {
            public void Dispose()
            {
            }

            public int MaxBlockSize { get; set; }
            public long ApproxLength { get; set; }
            public Stream DataStream { get { throw new NotSupportedException(); } }

            public IDisposable StartNewBlock()
            {
                // Each new block starts counting from zero.
                ApproxLength = 0;
                return new DisposableDummy();
            }

            public Stream GetFinalData()
            {
                throw new NotSupportedException();
            }

            public Stream InflateStream(Stream stream)
            {
                throw new NotSupportedException();
            }

            private class DisposableDummy : IDisposable
            {
                public void Dispose()
                {
                }
            }
        }
    }
}
