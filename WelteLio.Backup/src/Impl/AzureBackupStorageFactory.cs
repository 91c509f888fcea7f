/*
 * Stores table backups as Azure block blobs, reads them back block by block, and lists what a
 * backup container holds. The writer stages each block as it arrives and commits the collected
 * block IDs in FinalizeBlob. The reader fetches the committed block list and requests each block
 * as a byte range at its running offset. Every storage call gets the account from
 * DefaultBackupServiceFactory.Default, so that must be set up before any method here runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelteLio.Backup.Interfaces;
using WelteLio.Storage;
using WelteLio.Utils;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure.StorageClient.Protocol;

namespace WelteLio.Backup.Impl
{
    public class AzureBackupStorageFactory : IBackupStorageFactory
    {
        public ITableBackupWriter GetTableBackupWriter(string blobName)
        {
            return new StorageTableBackupWriter(blobName);
        }

        public ITableRestoreReader GetTableRestoreReader(string blobName)
        {
            return new StorageTableRestoreReader(blobName);
        }

        /// <summary>
        /// Lists blob names under tablePrefix in one flat listing, without nesting.
        /// </summary>
        public IEnumerable<string> GetTableBlobs(string backupContainerName, string tablePrefix)
        {
            var provider = new BlobStorageProvider(DefaultBackupServiceFactory.Default.GetStorageAccount());
            return provider.FlatBlobList(backupContainerName, tablePrefix, null);
        }

        /// <summary>
        /// Tables and original containers are both taken as the first-level virtual directories of
        /// the backup container, so these two methods return the same list.
        /// </summary>
        public IEnumerable<string> GetTables(string backupContainerName)
        {
            return GetSubfoldersOnRoot(backupContainerName);
        }

        public IEnumerable<string> GetOriginalContainers(string backupContainerName)
        {
            return GetSubfoldersOnRoot(backupContainerName);
        }

        /// <summary>
        /// The index is where a child name starts in a directory URI: the base URI length, plus a
        /// separator if one is missing, plus the container name and its separator. For a
        /// 30-character base URI with no trailing slash and container "backups", the index is 31 +
        /// 7 + 1 = 39. A directory URI ending in "backups/tableA/" then yields "tableA" once the
        /// trailing slash is dropped.
        /// </summary>
        protected IEnumerable<string> GetSubfoldersOnRoot(string backupContainerName)
        {
            var account = DefaultBackupServiceFactory.Default.GetStorageAccount();
            var provider = new BlobStorageProvider(account);
            var blobUrl = provider.BlobClient.BaseUri.ToString();
            var index = blobUrl.Length;
            if (!blobUrl.EndsWith("/")) index++;
            index += backupContainerName.Length;
            if (!backupContainerName.EndsWith("/")) index++;
            var result = new List<string>();
            foreach (var item in provider.ListBlobs(backupContainerName, null))
            {
                // Only virtual directories are kept; plain blobs at the container root are
                // skipped.
                if (item is CloudBlobDirectory)
                {
                    var full = item.Uri.ToString();
                    result.Add(full.EndsWith("/") ? full.Substring(index, full.Length - index - 1) : full.Substring(index));
                }
            }
            return result;
        }

        public class StorageTableBackupWriter : ITableBackupWriter
        {
            public string BlobName { get; private set; }
            public CloudBlockBlob BackupBlob { get; private set; }
            public BlobRequestOptions RequestOptions { get; private set; }

            /// <summary>
            /// Block IDs in upload order; PutBlockList commits exactly this list, which fixes the
            /// order of the blob's content.
            /// </summary>
            private List<string> BlockIdList { get; set; }

            public StorageTableBackupWriter(string blobName)
            {
                BlobName = blobName;
                BlockIdList = new List<string>();
                RequestOptions = new BlobRequestOptions
                {
                    RetryPolicy = RetryPolicies.RetryExponential(5, RetryPolicies.DefaultClientBackoff)
                };
            }

            public void AddBlock(string blockId, Stream dataStream)
            {
                // The blob reference is resolved and the container helper is called only on the
                // first block, so a writer that never gets a block touches no storage.
                if (BackupBlob == null)
                {
                    BackupBlob = DefaultBackupServiceFactory.Default.GetStorageAccount().CreateCloudBlobClient().GetBlockBlobReference(BlobName);
                    BlobStorageProvider.CreateContainer(BackupBlob.Container, TimeSpan.FromHours(2));
                }

                // PutBlock stages the block as uncommitted; it becomes part of the blob only when
                // FinalizeBlob commits the list.
                BackupBlob.PutBlock(blockId, dataStream, null, RequestOptions);
                BlockIdList.Add(blockId);
            }

            public void FinalizeBlob()
            {
                // don't do anything - return
                if (BackupBlob == null) return;

                if (BlockIdList.Count > 0)
                {
                    // only do it if there were any blocks written
                    BackupBlob.PutBlockList(BlockIdList, RequestOptions);
                }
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
                RestoreBlob = DefaultBackupServiceFactory.Default.GetStorageAccount().CreateCloudBlobClient().GetBlockBlobReference(blobName);
                RequestOptions = new BlobRequestOptions
                {
                    RetryPolicy = RetryPolicies.RetryExponential(5, RetryPolicies.DefaultClientBackoff)
                };
            }

            public IEnumerable<Stream> GetBlocks()
            {
                // Only committed blocks are listed, in blob order, so adding up their sizes gives
                // each block's start: sizes 100 and 50 produce the ranges 0–99 and 100–149.
                // Because this is an iterator, each signed ranged request is sent only when the
                // caller reaches that block.
                var blocks = RestoreBlob.DownloadBlockList(BlockListingFilter.Committed, RequestOptions);
                long offset = 0;
                foreach (var block in blocks)
                {
                    var blockRequest = BlobRequest.Get(RestoreBlob.Uri, 120, null, offset, block.Size, null);
                    offset += block.Size;
                    RestoreBlob.ServiceClient.Credentials.SignRequest(blockRequest);
                    var stream = blockRequest.GetResponse().GetResponseStream();
                    yield return stream;
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
