using System;
using System.IO;
using WelteLio.Storage;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup.Impl
{
    /// <summary>
    /// Copies blobs from the source account to the destination account. How a destination name is
    /// built is set by the subclass through MakeDestinationBlobName.
    /// </summary>
    public abstract class BlobContainerBackupRestoreBase
    {
        protected abstract CloudStorageAccount GetSourceAccount();

        protected abstract CloudStorageAccount GetDestinationAccount();

        protected Func<string, string> MakeDestinationBlobName { get; set; }

        public bool ExpectPageBlobs { get; set; }

        /// <summary>
        /// By default the blob type is looked up, so page blobs are copied as page blobs.
        /// </summary>
        protected BlobContainerBackupRestoreBase()
        {
            ExpectPageBlobs = true;
        }

        protected virtual bool IsTheSameAccount()
        {
            var source = GetSourceAccount();
            var destination = GetDestinationAccount();

            // Accounts count as the same when their account names match.
            return source.Credentials.AccountName == destination.Credentials.AccountName;
        }

        protected Action<string> GetCopyAction()
        {
            // Within one account the copy is done on the server side. Across accounts the data is
            // streamed through this process.
            return IsTheSameAccount() ? (Action<string>)CopyInSameAccount : CopyToDifferentAccount;
        }

        private void CopyInSameAccount(string sourceBlobName)
        {
            IBlobOperations provider = new BlobStorageProvider();

            provider.CopyBlob(sourceBlobName, MakeDestinationBlobName(sourceBlobName));
        }

        private void CopyToDifferentAccount(string sourceBlobName)
        {
            var client = GetSourceAccount().CreateCloudBlobClient();

            var sourceBlob = client.GetBlobReference(sourceBlobName);

            // When page blobs are not expected, the attributes are never fetched, and every blob
            // is copied as a block blob.
            if (ExpectPageBlobs)
                sourceBlob.FetchAttributes();

            var destinationBlob = ExpectPageBlobs && sourceBlob.Properties.BlobType == BlobType.PageBlob
                                    ? CopyPageBlob(sourceBlob.ToPageBlob, MakeDestinationBlobName(sourceBlobName))
                                    : CopyBlockBlob(sourceBlob.ToBlockBlob, MakeDestinationBlobName(sourceBlobName));

            CopyProperties(sourceBlob, destinationBlob);

            CopyMetadata(sourceBlob, destinationBlob);
        }

        private CloudBlob CopyBlockBlob(CloudBlockBlob sourceBlob, string destinationBlobName)
        {
            var client = GetDestinationAccount().CreateCloudBlobClient();

            var destinationBlob = client.GetBlockBlobReference(destinationBlobName);

            using (var stream = destinationBlob.OpenWrite())
            {
                sourceBlob.DownloadToStream(stream);
            }

            return destinationBlob;
        }

        private CloudBlob CopyPageBlob(CloudPageBlob sourceBlob, string destinationBlobName)
        {
            CloudPageBlob destinationBlob = null;

            var ranges = sourceBlob.GetPageRanges();

            using (var sourceStream = sourceBlob.OpenRead())
            {
                foreach (var range in ranges)
                {
                    // A page range's end offset is inclusive. For example, offsets 0 to 511 give
                    // 512 bytes.
                    int bytesCount = (int)(range.EndOffset + 1 - range.StartOffset);

                    sourceStream.Seek(range.StartOffset, SeekOrigin.Begin);

                    var buffer = new byte[bytesCount];

                    sourceStream.Read(buffer, 0, bytesCount);

                    // The destination is created at the full source length, and only when the
                    // first range comes. Only ranges that hold data are written.
                    if (destinationBlob == null)
                    {
                        var client = GetDestinationAccount().CreateCloudBlobClient();

                        destinationBlob = client.GetPageBlobReference(destinationBlobName);

                        destinationBlob.Create(sourceBlob.Properties.Length);
                    }

                    using (var bufferStream = new MemoryStream(buffer))
                    {
                        destinationBlob.WritePages(bufferStream, range.StartOffset);
                    }
                }
            }

            return destinationBlob;
        }

        private static void CopyProperties(CloudBlob sourceBlob, CloudBlob destinationBlob)
        {
            // Nothing is written when the properties already match. A null content type on the
            // destination counts as equal to application/octet-stream on the source.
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
            // Metadata is written only when the source has some.
            if (sourceBlob.Metadata.Count == 0)
                return;

            destinationBlob.Metadata.Add(sourceBlob.Metadata);

            destinationBlob.SetMetadata();
        }
    }
}
