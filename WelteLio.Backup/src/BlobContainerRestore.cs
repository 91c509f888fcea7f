/*
 * Restores one backed-up container by listing the blobs under
 * "<baseContainer>/<originalContainerName>/" in the backup account and running the base class's
 * copy action on each name in parallel. Before copying, it creates a container with the original
 * name in the destination account. Each destination name comes from the delegate stored in
 * MakeDestinationBlobName, which strips the base container segment.
 */
using System;
using System.Threading.Tasks;
using WelteLio.Backup.Impl;
using Microsoft.WindowsAzure;
using WelteLio.Storage;

namespace WelteLio.Backup
{
    public class BlobContainerRestore : BlobContainerBackupRestoreBase
    {
        public void Restore(string originalContainerName, string baseContainer, int maxDegreeOfParallelism = 1)
        {
            var restoreBlobNamePrefix = MakeRestoreBlobNamePrefix(baseContainer, originalContainerName);
            // The cut point is just after the first slash of the prefix. For example, prefix
            // "bk/photos/" gives 3, so "bk/photos/a.jpg" becomes "photos/a.jpg".
            var baseContainerLength = restoreBlobNamePrefix.IndexOf("/") + 1;
            MakeDestinationBlobName = blobName => blobName.Substring(baseContainerLength);

            var sourceProvider = new BlobStorageProvider(GetSourceAccount());
            // The destination container is created before any copy starts.
            new BlobStorageProvider(GetDestinationAccount()).CreateContainer(originalContainerName, false);

            Parallel.ForEach(sourceProvider.FlatBlobList(restoreBlobNamePrefix),
                new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism },
                GetCopyAction());
        }

        protected override CloudStorageAccount GetSourceAccount()
        {
            return DefaultBackupAccountProvider.Default.GetStorageAccount();
        }

        protected override CloudStorageAccount GetDestinationAccount()
        {
            return AzureStorageAccountFactory.Create();
        }

        /// <summary>
        /// Joins the two parts with exactly one slash and always ends with a slash. Both "bk/" and
        /// "bk" with "data" give "bk/data/", so a prefix listing for "data" cannot also match
        /// "data2".
        /// </summary>
        private static string MakeRestoreBlobNamePrefix(string baseContainer, string originalContainerName)
        {
            var prefix = baseContainer;
            if (prefix.EndsWith("/"))
                prefix += originalContainerName;
            else
                prefix = prefix + "/" + originalContainerName;

            if(!prefix.EndsWith("/"))
                prefix += "/";

            return prefix;
        }
    }
}
