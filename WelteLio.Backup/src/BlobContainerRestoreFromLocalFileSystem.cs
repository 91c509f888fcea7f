/*
 * Restores one container's blobs from a local folder tree back to blob storage. Restore finds
 * every meta file matching "*.$--" under baseFolder/container, including subfolders, and runs
 * RestoreBlob on each in parallel. RestoreBlob reads a FileBackupBlobInfo from the meta file and
 * checks its marker. UploadBlob then uploads the content file whose name MetaFileNameToContent
 * derives from the meta file name. It writes a page blob or a block blob, creates a missing
 * container and retries once, and finally copies the content properties and metadata. A bad meta
 * file is logged and skipped, while an upload error propagates.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Resources;
using WelteLio.Storage;
using WelteLio.Utils;
using WelteLio.Utils.Serialization;
using Microsoft.WindowsAzure.StorageClient;
using NLog;

namespace WelteLio.Backup
{
  public static class BlobContainerRestoreFromLocalFileSystem
  {
    private static readonly Logger Log = LogHelper.GetCurrentAssemblyLogger();

    public static void Restore(string originalContainer, string baseFolder, int maxDegreeOfParallelism = 1)
    {
      var containerFolder = Path.Combine(baseFolder, originalContainer);
      var blobMetaFiles = Directory.EnumerateFiles(containerFolder, "*.$--", SearchOption.AllDirectories);
      var options = new ParallelOptions {MaxDegreeOfParallelism = maxDegreeOfParallelism};
      // An exception from any blob stops new iterations and comes out of ForEach wrapped in an
      // AggregateException.
      Parallel.ForEach(blobMetaFiles, options, RestoreBlob);
    }

    public static void RestoreBlob(string metaFileName)
    {
      using (var readStream = new FileStream(metaFileName, FileMode.Open, FileAccess.Read, FileShare.None))
      {
        FileBackupBlobInfo info;
        try
        {
          info = readStream.Deserialize<FileBackupBlobInfo>();
          // A meta file whose marker does not verify is logged with its blob name and skipped, not
          // treated as an error.
          if (!info.VerifyMarker())
          {
            Log.Warn(Text.wrong_metafile_format, info.BlobName);
            return;
          }
        }
        catch (Exception ex)
        {
          // A meta file that cannot be deserialized is logged with its path and skipped, so the
          // other blobs still restore.
          Log.ErrorException(string.Format(Text.fails_restore_blob_for_metafile, metaFileName), ex);
          return;
        }
        // Runs inside the using block, so the meta file stays opened exclusively until the upload
        // and property copy finish.
        UploadBlob(info, FileBackupBlobInfo.MetaFileNameToContent(metaFileName));
      }
    }

    private static void UploadBlob(FileBackupBlobInfo info, string fileName)
    {
      using (var sourceStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
      {
        CloudBlob destinationBlob;
        try
        {
          destinationBlob = UploadBlobContent(info, sourceStream);
        }
        catch (StorageClientException ex)
        {
          // Only a resource-not-found error is recovered from; any other storage error is rethrown
          // unchanged.
          if (!BlobStorageProvider.IsResourceNotFoundError(ex.ErrorCode))
            throw;
          // The container name is the part of BlobName before the first '/'; for "images/a/b.png"
          // it is "images". A name without '/' cannot be mapped to a container, so the error is
          // rethrown.
          var i = info.BlobName.IndexOf("/");
          if (i < 0)
            throw;
          var containerName = info.BlobName.Substring(0, i);
          AzureStorageAccountFactory.GetContainerReference(containerName).CreateIfNotExist(); // container does not exist, create one
          // Rewinds the source because the failed attempt may already have read from it. Errors
          // from this second attempt are not caught.
          destinationBlob = UploadBlobContent(info, sourceStream.ResetToBegining());
        }

        CopyProperties(info, destinationBlob);
        CopyMetadata(info, destinationBlob);
      }
    }

    private static CloudBlob UploadBlobContent(FileBackupBlobInfo info, Stream sourceStream)
    {
      // Any blob type other than PageBlob is uploaded as a block blob.
      return info.BlobType != BlobType.PageBlob ? UploadBlockBlob(info, sourceStream) : UploadPageBlob(info, sourceStream);
    }

    private static CloudBlob UploadBlockBlob(FileBackupBlobInfo info, Stream sourceStream)
    {
      var blob = AzureStorageAccountFactory.GetBlockBlobReference(info.BlobName);
      blob.UploadFromStream(sourceStream);
      return blob;
    }

    private static CloudBlob UploadPageBlob(FileBackupBlobInfo info, Stream sourceStream)
    {
      // A page blob is first created at its full BlobSize, and only the recorded ranges are then
      // written, so the ranges are required.
      if (info.PageRanges == null)
        throw new InvalidOperationException(string.Format(Text.page_ranges_are_null, info.BlobName));
      var blob = AzureStorageAccountFactory.GetPageBlobReference(info.BlobName);
      blob.Create(info.BlobSize);

      foreach (var pageRange in info.PageRanges)
      {
        // The service takes at most 4 MB in one page write, so a longer range is written in parts.
        for (var offset = pageRange.StartOffset; offset <= pageRange.EndOffset; offset += BlobContainerBackupRestoreBase.MaxPagesWriteSize)
        {
          // EndOffset is inclusive, hence the +1. With a part size of M, a range from 0 to 2.5M−1
          // is written as parts of M, M and 0.5M at offsets 0, M and 2M.
          var length = (int) Math.Min(pageRange.EndOffset + 1 - offset, BlobContainerBackupRestoreBase.MaxPagesWriteSize);
          // The buffer is sized exactly to this part, so WritePages gets a stream of that exact
          // length.
          var block = new byte[length];
          // One Read may return fewer bytes than asked for; CopyRangeTo reads the whole part.
          sourceStream.CopyRangeTo(sourceStream.Position, length, new MemoryStream(block), 64 * 1024);
          using (var blockStream = new MemoryStream(block))
          {
            blob.WritePages(blockStream, offset);
          }
        }
      }
      return blob;
    }

    private static void CopyProperties(FileBackupBlobInfo info, CloudBlob destinationBlob)
    {
      // SetProperties is skipped when nothing differs. A destination ContentType of null counts as
      // equal to "application/octet-stream".
      if (destinationBlob.Properties.CacheControl == info.CacheControl
        && destinationBlob.Properties.ContentEncoding == info.ContentEncoding
        && destinationBlob.Properties.ContentLanguage == info.ContentLanguage
        && (   destinationBlob.Properties.ContentType == info.ContentType
            || (destinationBlob.Properties.ContentType == null && info.ContentType == "application/octet-stream")))
        return;

      destinationBlob.Properties.CacheControl = info.CacheControl;
      destinationBlob.Properties.ContentEncoding = info.ContentEncoding;
      destinationBlob.Properties.ContentLanguage = info.ContentLanguage;
      destinationBlob.Properties.ContentType = info.ContentType;
      destinationBlob.SetProperties();
    }

    private static void CopyMetadata(FileBackupBlobInfo info, CloudBlob destinationBlob)
    {
      // With null or empty metadata, no SetMetadata call is made.
      if (info.Metadata == null || info.Metadata.Count == 0)
        return;
      // The saved entries are added to the destination's current metadata collection, and
      // SetMetadata then stores them.
      destinationBlob.Metadata.Add(info.Metadata);
      destinationBlob.SetMetadata();
    }
  }
}
