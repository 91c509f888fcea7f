/*
 * Restores one table from its backup blobs. Restore lists the table's blobs through the reader
 * factory and runs RestoreTo on them in parallel. Each blob yields compressed blocks, and each
 * block is an XML document of batches of Atom entries. Each batch is inserted as one table batch,
 * and if any entity already exists the batch falls back to a per-entity replace, or insert when
 * missing. Every context uses OnWritingEntity, which swaps the serializer's properties for those
 * kept from the backup entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

using System.Linq;

using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using WelteLio.Storage;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;

using System.Data.Services.Client;
using Environment = System.Environment;

using System.Threading.Tasks;

namespace WelteLio.Backup
{
    public class TableRestore
    {
        protected static readonly NLog.Logger Log = WelteLio.Utils.LogHelper.GetCurrentAssemblyLogger();

        public TableBackupBlobNameProvider BlobNameProvider { get; private set; }

        public string TableName { get; private set; }

        /// <summary>
        /// When true, a full garbage collection runs after each restored block.
        /// </summary>
        public bool CleanHeapAfterEachBlock { get; set; }

        public ITableBackupStorageFactory ReaderFactory { get; private set; }

        public TableRestore(TableBackupBlobNameProvider blobNameProvider, string tableName, ITableBackupStorageFactory readerFactory = null)
        {
            BlobNameProvider = blobNameProvider;

            TableName = tableName;

            // A null factory falls back to the Azure-backed factory.
            ReaderFactory = readerFactory ?? new AzureTableBackupStorageFactory();
        }

        /// <summary>
        /// Values below 1 become 1. An exception from any blob is logged and rethrown, wrapped by
        /// Parallel.ForEach in an AggregateException.
        /// </summary>
        public void Restore(int maxDegreeOfParallelism = 1)
        {
            if (maxDegreeOfParallelism < 1)
                maxDegreeOfParallelism = 1;

            try
            {
                var blobNames = ReaderFactory.GetTableBlobs(BlobNameProvider.ContainerName, BlobNameProvider.GetTablePrefix(TableName));

                var options = new ParallelOptions();

                options.MaxDegreeOfParallelism = maxDegreeOfParallelism;

                Parallel.ForEach(blobNames, options, RestoreTo);
            }
            catch (Exception e)
            {
                Log.ErrorException(String.Empty, e);
                
                throw;
            }
        }

        public void RestoreTo(string blobName)
        {
            // Each blob creates its own client and ensures the table exists, so parallel calls do
            // not depend on one another to create it.
            var tableClient = AzureStorageAccountFactory.Create().CreateCloudTableClient();

            tableClient.CreateTableIfNotExist(TableName);

            using (var reader = ReaderFactory.GetRestoreReader(blobName))
            {
                foreach (var blockStream in reader.GetBlocks())
                {
                    // Each block stream is disposed as soon as its block is restored.
                    using (blockStream)
                    {
                        RestoreBlock(tableClient, blockStream);
                    }

                    if (CleanHeapAfterEachBlock)
                        GC.Collect();
                }
            }
        }

        /// <summary>
        /// The handler is attached to every context, so each written entity carries its backed-up
        /// properties.
        /// </summary>
        protected virtual TableServiceContext CreateTableContext(CloudTableClient tableClient)
        {
            var context = tableClient.GetDataServiceContext();

            context.WritingEntity += OnWritingEntity;

            return context;
        }

        /// <summary>
        /// Each entity gets its own context. It is first replaced unconditionally through the "*"
        /// ETag, and only a not-found error makes it an insert instead.
        /// </summary>
        protected virtual void InsertOrUpdateBatch(CloudTableClient tableClient, IEnumerable<EntityDescriptor> sourceEntities)
        {
            foreach (var sourceEntity in sourceEntities)
            {
                var context = CreateTableContext(tableClient);

                context.AttachTo(TableName, sourceEntity.Entity, "*");

                context.UpdateObject(sourceEntity.Entity);

                try
                {
                    context.SaveChangesWithRetries(SaveChangesOptions.ReplaceOnUpdate);
                }
                catch (Exception e)
                {
                    if (!DataServiceDbContext.IsResourceNotFoundException(e))
                        throw;

                    context.Detach(sourceEntity.Entity);

                    context.AddObject(TableName, sourceEntity.Entity);

                    context.SaveChangesWithRetries(SaveChangesOptions.ReplaceOnUpdate);
                }
            }
        }

        private void RestoreBlock(CloudTableClient tableClient, Stream blockStream)
        {
            XDocument batchDocument;

            // The block is decompressed through the buffer's inflate stream, and the XML reader
            // forbids DTDs and resolves no external resources.
            using (var buffer = DefaultBackupAccountProvider.Default.CreateBuffer())
            using (var stream = buffer.InflateStream(blockStream))
            using (var xmlReader = new XmlTextReader(stream) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
            {
                batchDocument = XDocument.Load(xmlReader);
            }

            var block = batchDocument.Element("Block");

            // A document with no Block root restores nothing.
            if (block == null)
                return;

            foreach (var batchElement in block.Elements("Batch"))
            {
                ExecuteBatch(tableClient, batchElement);
            }
        }

        private void ExecuteBatch(CloudTableClient tableClient, XContainer batchNode)
        {
            var context = CreateTableContext(tableClient);

            // One context holds every entry of the batch, so they are sent together.
            var entryNodes = batchNode.Elements(AtomAccessor.AtomNamespace + "entry");

            foreach (var entryElement in entryNodes)
            {
                var atom = new AtomAccessor(entryElement);

                // Only the keys and timestamp are parsed. The whole entry element is kept so
                // OnWritingEntity can send its original properties.
                var entity = new BackupEntity
                {
                    PartitionKey = atom.GetValue<BackupEntity, string>(x => x.PartitionKey),
                    RowKey = atom.GetValue<BackupEntity, string>(x => x.RowKey),
                    Timestamp = atom.GetValue<BackupEntity, DateTime>(x => x.Timestamp),
                    EntryElement = entryElement
                };

                context.AddObject(TableName, entity);
            }

            try
            {
                TableStorageUtils.BatchWithRetries(context, TableStorageUtils.RetryExponential(), true);
            }
            catch (Exception e)
            {
                if (DataServiceDbContext.IsEntityAlreadyExistException(e))
                {
                    // context.Entities holds every entity of this batch, so the whole batch is
                    // replayed entity by entity.
                    InsertOrUpdateBatch(tableClient, context.Entities);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes the properties element the serializer wrote. For a BackupEntity, it adds the one
        /// taken from the backup entry; for any other entity, the content is left without
        /// properties.
        /// </summary>
        private static void OnWritingEntity(object sender, ReadingWritingEntityEventArgs args)
        {
            var contentElement = args.Data.Element(AtomAccessor.AtomNamespace + "content");

            if (contentElement == null)
                return;

            var entity = args.Entity as BackupEntity;

            var emptyPropertiesElement = contentElement.Element(AtomAccessor.AstoriaMetadataNamespace + "properties");

            if (emptyPropertiesElement != null)
                emptyPropertiesElement.Remove();

            if (entity == null)
                return;

            // fixing bug when properties can be recognized as Namespace = x and Namespace = ""
            // that results in throwing exception because of duplicated properties

            var correctPropertiesElement = entity.EntryElement.
                Elements(AtomAccessor.AtomNamespace + "content").
                Elements(AtomAccessor.AstoriaMetadataNamespace + "properties").
                FirstOrDefault();

            // Adding an element that already has a parent adds a copy, so the backup entry is not
            // changed. A missing element is passed as null, which Add ignores.
            contentElement.Add(correctPropertiesElement);
        }
    }
}
