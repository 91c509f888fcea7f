/*
 * Copies every blob of one container, or only those modified since a given time, into files under
 * a local folder, writing each blob's content next to a sidecar metadata file. Backup lists the
 * blob names and hands each one to BackupBlob on a Parallel.ForEach. BackupBlob maps the name to a
 * file path inside the destination folder, and DownloadBlob then writes the content followed by
 * the metadata through FileBackupBlobInfo. Page blobs are stored as their written page ranges
 * only, and block blobs as their whole content. ExpectPageBlobs is read for every blob during the
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelteLio.Backup.Impl;
using WelteLio.Storage;
using WelteLio.Utils;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup
{
    public class BlobContainerBackupToLocalFileSystem
    {
        /// <summary>
        /// When true, each blob's attributes are fetched so page blobs can be told apart from block
        /// blobs. When false, every blob is downloaded as a block blob and that extra request is
        /// skipped.
        /// </summary>
        public bool ExpectPageBlobs { get; set; }

        public BlobContainerBackupToLocalFileSystem()
        {
            ExpectPageBlobs = true;
        }

        public void Backup(string sourceContainerName, string destinationBaseFolder, DateTime? onlyIfModifiedSince, int maxDegreeOfParallelism = 1)
        {
            var storage = new BlobStorageProvider();
            // A null filter lists every blob; otherwise only blobs modified since the given time
            // are listed.
            var list = storage.FlatBlobList(sourceContainerName, null, onlyIfModifiedSince == null ? (Func<CloudBlob, bool>) null : BlobStorageProvider.IfModifiedSince(onlyIfModifiedSince.GetValueOrDefault()));
            // With the default of 1, blobs are downloaded one at a time. An exception from any
            // blob surfaces from Parallel.ForEach as an AggregateException.
            var options = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };
            Parallel.ForEach(list, options, delegate(string sourceBlobName)
            {
                BackupBlob(sourceBlobName, destinationBaseFolder);
            });
        }

        public void DownloadBlob(string sourceBlobName, string destinationFileName)
        {
            // Missing folders are created first, and FileMode.Create then overwrites any existing
            // file of the same name.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFileName));

            using(var destinationStream = new FileStream(destinationFileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var blob = AzureStorageAccountFactory.GetBlobReference(sourceBlobName);

                if(ExpectPageBlobs)
                {
                    blob.FetchAttributes();

                    if(blob.Properties.BlobType == BlobType.BlockBlob)
                    {
                        DownloadBlockBlob(destinationFileName, blob.ToBlockBlob, destinationStream);
                    }
                    else
                    {
                        DownloadPageBlob(destinationFileName, blob.ToPageBlob, destinationStream);
                    }
                }
                else
                {
                    DownloadBlockBlob(destinationFileName, blob.ToBlockBlob, destinationStream);
                }
            }
        }

        private void BackupBlob(string sourceBlobName, string destinationBaseFolder)
        {
            string destinationFileName;
            // Finds the slash that ends the container part, skipping a leading slash.
            // "photos/a/b.jpg" gives 6 and container "photos", while "/photos/a.jpg" gives 7 and
            // container "/photos". A name with no further slash gives -1 and is refused below.
            var slashIndex = sourceBlobName[0] != '/' ? sourceBlobName.IndexOf("/") : sourceBlobName.IndexOf("/", 1);

            if (slashIndex <= 0)
            {
                throw new ArgumentException(string.Format(Resources.Text.no_container_in_blob_name, sourceBlobName), "sourceBlobName");
            }

            var sourceContainerName = sourceBlobName.Substring(0, slashIndex);

            try
            {
                // The path checked is the metadata file's, which is the content path plus
                // MetaFileExtension. That way the longer of the two names is the one tested for
                // length and containment.
                destinationFileName = Path.GetFullPath(Path.Combine(destinationBaseFolder, sourceBlobName + FileBackupBlobInfo.MetaFileExtension));

                // Names whose segments, such as "..", resolve outside the destination folder are
                // written under a generated name in the container's special subfolder instead.
                if(!IsInsideFolder(destinationFileName, destinationBaseFolder))
                {
                    destinationFileName = FileBackupBlobInfo.MakeSpecialMetaFileNameFor(destinationBaseFolder, sourceContainerName);
                }
            }
            catch(System.ArgumentException)
            {
                destinationFileName = FileBackupBlobInfo.MakeSpecialMetaFileNameFor(destinationBaseFolder, sourceContainerName);
            }
            catch (PathTooLongException)
            {
                destinationFileName = FileBackupBlobInfo.MakeSpecialMetaFileNameFor(destinationBaseFolder, sourceContainerName);
            }
            catch (NotSupportedException)
            {
                // A colon inside the path, such as "c/a:b", is refused on Windows.
                destinationFileName = FileBackupBlobInfo.MakeSpecialMetaFileNameFor(destinationBaseFolder, sourceContainerName);
            }
            
            // The content file name is the metadata name minus its extension, so a redirected blob
            // lands as a GUID-named file in the special subfolder.
            DownloadBlob(sourceBlobName, FileBackupBlobInfo.MetaFileNameToContent(destinationFileName));
        }

        private static bool IsInsideFolder(string fullPath, string baseFolder)
        {
            // An empty base folder is taken as the current directory.
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);

            // Appending the separator keeps a sibling folder such as "backup2" from matching the
            // base "backup". The comparison below ignores case.
            if(!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }

            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private static void DownloadBlockBlob(string destinationFileName, CloudBlockBlob blob, Stream destinationStream)
        {
            blob.DownloadToStream(destinationStream);

            FileBackupBlobInfo.Save(destinationFileName, blob, null);
        }

        private static void DownloadPageBlob(string destinationFileName, CloudPageBlob blob, Stream destinationStream)
        {
            // Only the page ranges that hold data are read, and they are written back to back.
            // Ranges 0–511 and 4096–8191 give a 512 + 4096 = 4608 byte file, and the saved ranges
            // let the original layout be rebuilt.
            var pageRanges = blob.GetPageRanges().ToArray();

            using(var sourceStream = blob.OpenRead())
            {
                foreach(var pageRange in pageRanges)
                {
                    const int bufferSize = 64 * 1024;
                    // EndOffset is inclusive, hence the +1. Each range's start and length are
                    // passed with a 64 KB buffer size.
                    var blockLength = (int) (pageRange.EndOffset + 1 - pageRange.StartOffset);

                    sourceStream.CopyRangeTo(pageRange.StartOffset, blockLength, destinationStream, bufferSize);
                }
            }

            FileBackupBlobInfo.Save(destinationFileName, blob, pageRanges);
        }
    }
}
