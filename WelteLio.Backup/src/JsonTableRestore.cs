/*
 * Restores one JSON block. The response stream is inflated through a buffer, read fully into a
 * string and deserialized into batches, and each batch is inserted as one table batch. If a batch
 * fails because a row already exists, every entity in that batch is written again one by one
 * through InsertOrUpdateBatch.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using WelteLio.Backup.Impl;
using WelteLio.Utils;
using WelteLio.Storage;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup
{
    public class JsonTableRestore<TEntity> : TableRestoreBase
    {
        public JsonTableRestore(TableBackupBlobNameProvider blobNameProvider, string tableName)
            : base(blobNameProvider, tableName)
        {
        }

        protected override void RestoreBlock(CloudTableClient tableClient, ListBlockItem block, System.Net.HttpWebRequest request)
        {
            List<List<TEntity>> batches;

            using (var response = request.GetResponse() as System.Net.HttpWebResponse)
            using (var partialStream = response.GetResponseStream())
            using (var buffer = DefaultBackupAccountProvider.Default.CreateBuffer())
            using (var decompress = buffer.InflateStream(partialStream))
            {
                // The whole inflated block is held in memory as one string before deserializing.
                batches = WelteLio.Utils.JsonSerialization.DefaultJsonSerializer.DeserializeFromString<List<List<TEntity>>>(StreamUtils.StreamToString(decompress));
            }

            foreach (var entities in batches)
            {
                ExecuteBatch(tableClient, entities);
            }
        }

        private void ExecuteBatch(CloudTableClient tableClient, IEnumerable<TEntity> entities)
        {
            var context = CreateTableContext(tableClient);

            foreach (var entity in entities)
            {
                context.AddObject(TableName, entity);
            }

            try
            {
                context.BatchWithRetries(TableStorageUtils.RetryExponential(), true);
            }
            catch (Exception e)
            {
                if (DataServiceDbContext.IsEntityAlreadyExistException(e))
                {
                    // context.Entities holds every entity added for this batch, so the fallback
                    // rewrites all of them, replacing existing rows and inserting missing ones.
                    InsertOrUpdateBatch(tableClient, context.Entities);
                }
                else
                {
                    // Any other failure propagates and stops the restore of this blob.
                    throw;
                }
            }
        }
    }
}
