/*
 * Restores a table from its backup blobs. Restore lists the table's blobs and runs RestoreTo on
 * each in parallel. RestoreTo creates the table if it does not exist, reads the blob's committed
 * block list and fetches each block with its own signed range GET, which it passes to the
 * subclass's RestoreBlock. Each block is therefore read and parsed on its own. InsertOrUpdateBatch
 * is the one-entity-at-a-time path that subclasses use when rows already exist.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Threading.Tasks;
using WelteLio.Backup.Interfaces;
using WelteLio.Storage;
using WelteLio.Utils;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure.StorageClient.Protocol;

namespace WelteLio.Backup.Impl
{
    public abstract class TableRestoreBase
    {
        protected static readonly NLog.Logger Log = LogHelper.GetCurrentAssemblyLogger();

        public TableBackupBlobNameProvider BlobNameProvider { get; private set; }

        public string TableName { get; private set; }

        public bool CleanHeapAfterEachBlock { get; set; }

        protected TableRestoreBase(TableBackupBlobNameProvider blobNameProvider, string tableName)
        {
            BlobNameProvider = blobNameProvider;
            TableName = tableName;
        }

        public void Restore(int maxDegreeOfParallelism = 1)
        {
            // As in backup, zero or a negative value means one blob at a time.
            if (maxDegreeOfParallelism < 1)
            {
                maxDegreeOfParallelism = 1;
            }

            try
            {
                Parallel.ForEach(BlobNameProvider.GetTableBlobs(DefaultBackupAccountProvider.Default, TableName),
                    new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism },
                    RestoreTo);
            }
            catch (Exception e)
            {
                LogHelper.LogExceptionDetails(Log, e);
                throw;
            }
        }

        public void RestoreTo(string blobName)
        {
            var blob = DefaultBackupAccountProvider.Default.GetStorageAccount().CreateCloudBlobClient().GetBlockBlobReference(blobName);
            var tableClient = AzureStorageAccountFactory.Create().CreateCloudTableClient();

            tableClient.CreateTableIfNotExist(TableName);

            var requestOptions = new BlobRequestOptions { RetryPolicy = RetryPolicies.RetryExponential(5, RetryPolicies.DefaultClientBackoff) };

            // Only committed blocks are listed, in blob order, so blocks that were uploaded but
            // never committed are ignored.
            var blockList = blob.DownloadBlockList(BlockListingFilter.Committed, requestOptions);
            var bytePosition = 0L;

            foreach (var block in blockList)
            {
                // The offset is the sum of the earlier block sizes. With blocks of 1000 and 800
                // bytes, the second read starts at 1000 and is 800 long. A protocol-level request
                // like this one has to be signed by hand.
                var request = BlobRequest.Get(blob.Uri, 120, null, bytePosition, block.Size, null);
                blob.ServiceClient.Credentials.SignRequest(request);

                RestoreBlock(tableClient, block, request);

                bytePosition += block.Size;

                if (CleanHeapAfterEachBlock)
                {
                    GC.Collect();
                }
            }
        }

        protected abstract void RestoreBlock(CloudTableClient tableClient, ListBlockItem block, System.Net.HttpWebRequest request);

        protected virtual TableServiceContext CreateTableContext(CloudTableClient tableClient)
        {
            return tableClient.GetDataServiceContext();
        }

        /// <summary>
        /// Each entity gets a fresh context and is attached with ETag "*" and saved with
        /// ReplaceOnUpdate, so an existing row is replaced with no concurrency check. If the row is
        /// missing, the entity is detached and inserted instead. Each entity costs at least one
        /// request.
        /// </summary>
        protected virtual void InsertOrUpdateBatch(CloudTableClient tableClient, IEnumerable<EntityDescriptor> sourceEntities)
        {
            foreach (var source in sourceEntities)
            {
                var context = CreateTableContext(tableClient);
                context.AttachTo(TableName, source.Entity, "*");
                context.UpdateObject(source.Entity);

                try
                {
                    context.SaveChangesWithRetries(SaveChangesOptions.ReplaceOnUpdate);
                }
                catch (Exception e)
                {
                    // Any error other than resource not found is rethrown as it is.
                    if (!DataServiceDbContext.IsResourceNotFoundException(e))
                    {
                        throw;
                    }

                    context.Detach(source.Entity);
                    context.AddObject(TableName, source.Entity);
                    context.SaveChangesWithRetries(SaveChangesOptions.ReplaceOnUpdate);
                }
            }
        }
    }
}
