/*
 * Copies the blobs of one container into a destination container on the backup account, either all
 * of them or only those changed since a given time. Backup first sets the base class's
 * MakeDestinationBlobName and creates the destination container. It then lists the source blob
 * names and runs the copy action from GetCopyAction over them in parallel. The base class uses the
 * two account overrides to pick its copy path and its clients.
 */
using System;
using System.Threading.Tasks;
using WelteLio.Backup.Impl;
using WelteLio.Storage;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup
{
    public class BlobContainerBackup : BlobContainerBackupRestoreBase
    {
        public void Backup(string sourceContainerName, string destinationContainerName, DateTime? onlyIfModifiedSince, int maxDegreeOfParallelism = 1)
        {
            // The trailing slash makes the container name a path prefix, so with "bak" and a blob
            // named "x" the destination name becomes "bak/x".
            if (!destinationContainerName.EndsWith("/"))
                destinationContainerName += "/";

            // Both copy paths in the base class call this delegate, so it must be set before
            // GetCopyAction's action runs.
            MakeDestinationBlobName = destinationBlobName => destinationContainerName + destinationBlobName;

            var sourceProvider = new BlobStorageProvider(GetSourceAccount());
            var destinationProvider = new BlobStorageProvider(GetDestinationAccount());

            destinationProvider.CreateContainer(destinationContainerName, false);

            // A null filter lists every blob in the source container.
            var filter = onlyIfModifiedSince == null ? null : (Func<CloudBlob, bool>)BlobStorageProvider.IfModifiedSince(onlyIfModifiedSince.Value);

            var blobNames = sourceProvider.FlatBlobList(sourceContainerName, null, filter);

            // GetCopyAction compares the two accounts once, and the chosen action is then used for
            // every blob name.
            Parallel.ForEach(blobNames, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, GetCopyAction());
        }

        protected override CloudStorageAccount GetSourceAccount()
        {
            return AzureStorageAccountFactory.Create();
        }

        protected override CloudStorageAccount GetDestinationAccount()
        {
            return DefaultBackupAccountProvider.Default.GetStorageAccount();
        }
    }
}
