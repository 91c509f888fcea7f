/*
 * Provides blob-backed writers and readers for table backups, all against the default backup
 * account. The writer uploads each block as an uncommitted block, remembers its id, and commits
 * the ids in upload order when FinalizeBlob runs. Until that call nothing is visible in the blob.
 * The reader lists the committed blocks and streams each one back by byte range, in block-list
 * order. GetTableBlobs lists blob names in a container under a table prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelteLio.Backup.Interfaces;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure.StorageClient.Protocol;
using WelteLio.Storage;
using WelteLio.Utils;
using JalneBex.Storage;

namespace WelteLio.Backup.Impl
{
    public class AzureTableBackupStorageFactory : ITableBackupStorageFactory
    {
        public ITableBackupWriter GetBackupWriter(string blobName)
        {
            return new StorageTableBackupWriter(blobName);
        }

        public ITableRestoreReader GetRestoreReader(string blobName)
        {
            return new StorageTableRestoreReader(blobName);
        }

        public IEnumerable<string> GetTableBlobs(string container, string tablePrefix)
        {
            return new BlobStorageProvider(DefaultBackupAccountProvider.Default.GetStorageAccount()).FlatBlobList(container, tablePrefix);
        }

        public class StorageTableBackupWriter : ITableBackupWriter
        {
            public string BlobName { get; private set; }
            public CloudBlockBlob BackupBlob { get; private set; }
            public BlobRequestOptions RequestOptions { get; private set; }
            /// <summary>
            /// Ids are kept in upload order, and PutBlockList commits them in that order, so the
            /// blob's content order matches the order of AddBlock calls.
            /// </summary>
            private List<string> BlockIdList { get; set; }

            public StorageTableBackupWriter(string blobName)
            {
                BlobName = blobName;
                BlockIdList = new List<string>();
                RequestOptions = new BlobRequestOptions
                                     {RetryPolicy = RetryPolicies.RetryExponential(5, RetryPolicies.DefaultClientBackoff)};
            }

            public void AddBlock(string blockId, Stream dataStream)
            {
                // The blob reference and its container are created lazily on the first block. A
                // writer that never receives a block touches no storage.
                if (BackupBlob == null)
                {
                    BackupBlob = DefaultBackupAccountProvider.Default.GetStorageAccount().CreateCloudBlobClient().GetBlockBlobReference(BlobName);
                    BlobStorageProvider.CreateContainer(BackupBlob.Container, TimeSpan.FromHours(2));
                }

                // Uploads with up to 5 exponential-backoff retries. The block stays uncommitted
                // until FinalizeBlob.
                BackupBlob.PutBlock(blockId, dataStream, null, RequestOptions);
                BlockIdList.Add(blockId);
            }

            public void FinalizeBlob()
            {
                // With no blocks added, nothing is committed and no empty blob is created.
                if (BackupBlob == null)
                    return;

                if (BlockIdList.Count > 0)
                    BackupBlob.PutBlockList(BlockIdList, RequestOptions);
            }

            public void Dispose()
            {
            }
        }

        public class StorageTableRestoreReader : ITableRestoreReader
        {
            public CloudBlockBlob RestoreBlob { get; private set; }
            public BlobRequestOptions RequestOptions { get; private set; }

            public StorageTableRestoreReader(string blobName)
            {
                RestoreBlob = DefaultBackupAccountProvider.Default.GetStorageAccount().CreateCloudBlobClient().GetBlockBlobReference(blobName);
                RequestOptions = new BlobRequestOptions
                                     {RetryPolicy = RetryPolicies.RetryExponential(5, RetryPolicies.DefaultClientBackoff)};
            }

            public IEnumerable<Stream> GetBlocks()
            {
                // Only committed blocks are listed, so blocks that were uploaded but never
                // finalized are ignored.
                var blocks = RestoreBlob.DownloadBlockList(BlockListingFilter.Committed, RequestOptions);

                // Committed blocks lie back to back in list order, so each block's offset is the
                // sum of the earlier sizes. Sizes 100 and 250 give ranges starting at 0 and 100.
                long currentOffset = 0;
                foreach (var block in blocks)
                {
                    // Builds a raw ranged GET with a 120-second timeout for exactly this block's
                    // bytes.
                    var request = BlobRequest.Get(RestoreBlob.Uri, 120, null, currentOffset, block.Size, null);
                    currentOffset += block.Size;

                    // A raw request bypasses the client library, so it must be signed with the
                    // account credentials by hand.
                    RestoreBlob.ServiceClient.Credentials.SignRequest(request);
                    // Streams are produced lazily, one request per block as the caller advances,
                    // and the caller must dispose each one.
                    yield return request.GetResponse().GetResponseStream();
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
