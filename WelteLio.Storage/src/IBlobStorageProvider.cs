/*
 * Declares a blob storage contract on top of the Azure StorageClient types, covering container
 * creation, deletion and listing, blob listing, deletion, copy and move, and blob upload, download
 * and URL generation, with blobs addressed by container name or BlobName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.WindowsAzure.StorageClient;

// ReSharper disable MemberCanBeMoved
// ReSharper disable CheckNamespace
namespace WelteLio.Storage
// ReSharper restore CheckNamespace
{
    public interface IBlobStorageProvider
    {
        bool CreateContainer(string containerName, bool areBlobsPublic = false);
        bool DeleteContainer(string containerName);
        IEnumerable<string> ListContainers(string containerNamePrefix = null);

        IEnumerable<IListBlobItem> ListBlobs(string containerName, string blobNamePrefix = null);
        /// <summary>
        /// Unlike ListBlobs, this returns plain strings and accepts an optional CloudBlob
        /// predicate; the prefix and filter both default to null.
        /// </summary>
        IEnumerable<string> FlatBlobList(string containerName, string blobNamePrefix = null, Func<CloudBlob, bool> filter = null);

        bool DeleteBlob(BlobName blobName);
        bool CopyBlob(BlobName source, BlobName destination);
        /// <summary>
        /// Returns a BlobMoveResult rather than the bool that DeleteBlob and CopyBlob return.
        /// </summary>
        BlobMoveResult MoveBlob(BlobName source, BlobName destination);

        void PutBlob(BlobName blobName, Stream stream, string contentType = null);
        BlobStream GetBlob(BlobName blobName);
        string GenerateBlobUrl(BlobName blobName);
    }
}
