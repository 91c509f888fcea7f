/*
 * Shared copy logic for blob backup and restore, with the source and destination accounts supplied
 * by subclasses. GetCopyAction compares the two account names and returns one of two per-blob
 * actions. If the names match, the action asks the storage provider to copy the blob. Otherwise
 * the action reads the source and writes it through a destination client. Page blobs keep only
 * their written ranges, and properties and metadata are then applied to the new blob. Every action
 * calls MakeDestinationBlobName, so a subclass must set it first.
 */
using System;
using System.IO;
using WelteLio.Storage;
using WelteLio.Utils;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup.Impl
{
    public abstract class BlobContainerBackupRestoreBase
    {
        protected abstract CloudStorageAccount GetSourceAccount();

        protected abstract CloudStorageAccount GetDestinationAccount();

        /// <summary>
        /// This is 4,194,304 bytes, the largest part CopyPageBlob writes in one WritePages call.
        /// </summary>
        internal const int MaxPagesWriteSize = 4 * 1024 * 1024;

        /// <summary>
        /// Maps a source blob name to its destination name. It stays null until a subclass assigns
        /// it.
        /// </summary>
        protected Func<string, string> MakeDestinationBlobName { get; set; }

        /// <summary>
        /// Set to true by the constructor. When false, even page blobs go through CopyBlockBlob.
        /// </summary>
        public bool ExpectPageBlobs { get; set; }

        protected BlobContainerBackupRestoreBase()
        {
            ExpectPageBlobs = true;
        }

        /// <summary>
        /// Only the account names are compared. Both accounts are obtained fresh on each call.
        /// </summary>
        protected virtual bool IsTheSameAccount()
        {
            var source = GetSourceAccount();
            var destination = GetDestinationAccount();

            return source.Credentials.AccountName == destination.Credentials.AccountName;
        }

        protected Action<string> GetCopyAction()
        {
            return IsTheSameAccount() ? (Action<string>)CopyInSameAccount : CopyToDifferentAccount;
        }

        private void CopyInSameAccount(string sourceBlobName)
        {
            // The provider is built without passing either account.
            IBlobOperations provider = new BlobStorageProvider();

            provider.CopyBlob(sourceBlobName, MakeDestinationBlobName(sourceBlobName));
        }

        private void CopyToDifferentAccount(string sourceBlobName)
        {
            // Each call creates its own client, so parallel calls share no client object.
            var client = GetSourceAccount().CreateCloudBlobClient();

            var sourceBlob = client.GetBlobReference(sourceBlobName);

            // The attributes are fetched for the properties and metadata copied below. When page
            // blobs are not expected, every blob is copied as a block blob.
            sourceBlob.FetchAttributes();

            var destinationBlob = ExpectPageBlobs && sourceBlob.Properties.BlobType == BlobType.PageBlob
                                    ? CopyPageBlob(sourceBlob.ToPageBlob, MakeDestinationBlobName(sourceBlobName))
                                    : CopyBlockBlob(sourceBlob.ToBlockBlob, MakeDestinationBlobName(sourceBlobName));

            // Properties and metadata are applied only after the content has been written, because
            // the write is what creates the destination blob.
            CopyProperties(sourceBlob, destinationBlob);

            CopyMetadata(sourceBlob, destinationBlob);
        }

        private CloudBlob CopyBlockBlob(CloudBlockBlob sourceBlob, string destinationBlobName)
        {
            var client = GetDestinationAccount().CreateCloudBlobClient();

            var destinationBlob = client.GetBlockBlobReference(destinationBlobName);

            // The using block closes the write stream once DownloadToStream has filled it.
            using (var stream = destinationBlob.OpenWrite())
            {
                sourceBlob.DownloadToStream(stream);
            }

            return destinationBlob;
        }

        private CloudBlob CopyPageBlob(CloudPageBlob sourceBlob, string destinationBlobName)
        {
            var client = GetDestinationAccount().CreateCloudBlobClient();

            // The destination is created at the full source length, also when the source has no
            // written pages. Only ranges that hold data are written.
            var destinationBlob = client.GetPageBlobReference(destinationBlobName);

            destinationBlob.Create(sourceBlob.Properties.Length);

            var ranges = sourceBlob.GetPageRanges();

            using (var sourceStream = sourceBlob.OpenRead())
            {
                foreach (var range in ranges)
                {
                    // The service takes at most 4 MB in one page write, so a longer range is
                    // written in parts.
                    for (var offset = range.StartOffset; offset <= range.EndOffset; offset += MaxPagesWriteSize)
                    {
                        // The result never exceeds MaxPagesWriteSize, so the cast to int cannot
                        // overflow.
                        int bytesCount = (int)Math.Min(range.EndOffset + 1 - offset, MaxPagesWriteSize);

                        var buffer = new byte[bytesCount];

                        // One Read may return fewer bytes than asked for; CopyRangeTo reads until
                        // the whole part is in the buffer.
                        sourceStream.CopyRangeTo(offset, bytesCount, new MemoryStream(buffer), 64 * 1024);

                        // A new stream over the filled buffer starts at position 0, so WritePages
                        // sends the whole part to the same offset it was read from.
                        using (var bufferStream = new MemoryStream(buffer))
                        {
                            destinationBlob.WritePages(bufferStream, offset);
                        }
                    }
                }
            }

            return destinationBlob;
        }

        private static void CopyProperties(CloudBlob sourceBlob, CloudBlob destinationBlob)
        {
            // No SetProperties call is made when the four properties already match. A null
            // destination content type counts as equal to a source content type of
            // "application/octet-stream".
            if (destinationBlob.Properties.CacheControl == sourceBlob.Properties.CacheControl
                    && destinationBlob.Properties.ContentEncoding == sourceBlob.Properties.ContentEncoding
                        && destinationBlob.Properties.ContentLanguage == sourceBlob.Properties.ContentLanguage
                            && (destinationBlob.Properties.ContentType == sourceBlob.Properties.ContentType ||
                                (destinationBlob.Properties.ContentType == null &&
                                        sourceBlob.Properties.ContentType == "application/octet-stream")))
                return;

            destinationBlob.Properties.CacheControl = sourceBlob.Properties.CacheControl;
            destinationBlob.Properties.ContentEncoding = sourceBlob.Properties.ContentEncoding;
            destinationBlob.Properties.ContentLanguage = sourceBlob.Properties.ContentLanguage;
            destinationBlob.Properties.ContentType = sourceBlob.Properties.ContentType;

            destinationBlob.SetProperties();
        }

        private static void CopyMetadata(CloudBlob sourceBlob, CloudBlob destinationBlob)
        {
            // A source with no metadata causes no SetMetadata call.
            if (sourceBlob.Metadata.Count == 0)
                return;

            // Every source entry is added to the destination's collection before SetMetadata sends
            // it.
            destinationBlob.Metadata.Add(sourceBlob.Metadata);

            destinationBlob.SetMetadata();
        }
    }
}
