/*
 * Wraps a CloudBlobClient to create, list and delete containers and to put, get, copy, move and
 * delete blobs, named as container/blob. Every constructor ends in the one that builds the client
 * from a base address and credentials. In deletes, copies and listings, not-found storage errors
 * become a false result or an ended sequence. Other storage errors are logged and rethrown. Copy
 * and put retry once after creating a missing container, and container creation polls while a
 * container of that name is still being deleted, bounded by the shared
 * DefaultWaitIfContainerBeingDeleted.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using NLog;
using WelteLio.Storage.Resources;
using WelteLio.Utils;
using JalneBex.Storage;

namespace WelteLio.Storage
{
    public class BlobStorageProvider : IBlobStorageProvider, IBlobOperations
    {
        private static readonly Logger Log = LogHelper.GetCurrentAssemblyLogger();
        
        /// <summary>
        /// Shared by every instance: how long the instance CreateContainer, and through it CopyBlob
        /// and PutBlob, keeps retrying while a container of the same name is still being deleted;
        /// the static constructor sets two hours, and zero or less makes such a conflict throw at
        /// once.
        /// </summary>
        public static TimeSpan DefaultWaitIfContainerBeingDeleted { get; set; }

        static BlobStorageProvider()
        {
            DefaultWaitIfContainerBeingDeleted = TimeSpan.FromHours(2);
        }

        public BlobStorageProvider()
            : this(AzureStorageAccountFactory.Create())
        {
        }

        public BlobStorageProvider(string connectionStringKey)
            : this(AzureStorageAccountFactory.Create(connectionStringKey))
        {
        }

        public BlobStorageProvider(CloudStorageAccount storageAccount)
            : this(storageAccount.BlobEndpoint.ToString(), storageAccount.Credentials)
        {
        }

        public BlobStorageProvider(string baseAddress, StorageCredentials credentials)
        {
            Credentials = credentials;
            BlobClient = new CloudBlobClient(baseAddress, credentials);
        }
        
        public StorageCredentials Credentials { get; private set; }
        public CloudBlobClient BlobClient { get; private set; }

        /// <summary>
        /// Builds a FlatBlobList filter that keeps blobs last modified strictly before the given
        /// UTC time; IfModifiedSince uses &gt;= instead, so the two split every blob and one
        /// modified exactly at that time counts as modified.
        /// </summary>
        public static Func<CloudBlob, bool> IfNotModifiedSince(DateTime lastModifiedUtc)
        {
            return blob => blob.Properties.LastModifiedUtc < lastModifiedUtc;
        }

        public static Func<CloudBlob, bool> IfModifiedSince(DateTime lastModifiedUtc)
        {
            return blob => blob.Properties.LastModifiedUtc >= lastModifiedUtc;
        }

        /// <summary>
        /// Returns true when the container was newly made and false when it already existed; the
        /// public setting is applied in both cases, so it also changes an existing container, and
        /// Blob access allows anonymous reads of blobs but not listing of the container.
        /// </summary>
        public bool CreateContainer(string containerName, bool areBlobsPublic = false)
        {
            Log.Trace(Text.entering_with_0_1, containerName, areBlobsPublic);
            
            try
            {
                var blobContainer = BlobClient.GetContainerReference(containerName);

                var created = CreateContainer(blobContainer, DefaultWaitIfContainerBeingDeleted);

                if (areBlobsPublic)
                {
                    var permissions = new BlobContainerPermissions {PublicAccess = BlobContainerPublicAccessType.Blob};
                    blobContainer.SetPermissions(permissions);
                }

                return created;
            }
            catch (Exception exception)
            {
                Log.ErrorException(string.Format(Text.failed_create_container, containerName), exception);
                throw;
            }
        }

        public bool DeleteContainer(string containerName)
        {
            Log.Trace(Text.entering_with_0, containerName);
            
            try
            {
                var blobContainer = BlobClient.GetContainerReference(containerName);
                blobContainer.Delete();
                return true;
            }
            catch (StorageClientException exception)
            {
                // A missing container gives false, so a second delete of the same name returns
                // false instead of throwing.
                if (IsResourceNotFoundError(exception.ErrorCode))
                {
                    Log.Info(Text.blob_was_not_found, containerName);
                    return false;
                }
                
                Log.ErrorException(string.Format(Text.failed_delete_container, containerName), exception);
                throw;
            }
        }

        public IEnumerable<string> ListContainers(string containerNamePrefix = null)
        {
            // A null or empty prefix lists every container in the account.
            var enumerator = string.IsNullOrEmpty(containerNamePrefix)
                                    ? BlobClient.ListContainers().GetEnumerator()
                                    : BlobClient.ListContainers(containerNamePrefix).GetEnumerator();

            while (enumerator.MoveNext())
            {
                // A null item ends the sequence instead of yielding a null name.
                if (enumerator.Current == null)
                    yield break;

                yield return enumerator.Current.Name;
            }
        }

        public IEnumerable<IListBlobItem> ListBlobs(string containerName, string blobNamePrefix = null)
        {
            // Builds the listing prefix with one separating slash: container "photos" alone gives
            // "photos/", and with prefix "img" gives "photos/img"; a container given as "photos/"
            // keeps its own slash.
            var path = containerName.EndsWith("/") ? containerName : containerName + "/";

            if (blobNamePrefix != null)
            {
                path = containerName.EndsWith("/")
                                        ? containerName + blobNamePrefix
                                        : containerName + "/" + blobNamePrefix;
            }

            // Hierarchical listing, so items below a further slash come back as directory entries
            // rather than as separate blobs.
            var blobs = BlobClient.ListBlobsWithPrefix(path, new BlobRequestOptions {UseFlatBlobListing = false})
                                    .GetEnumerator();

            while (true)
            {
                // MoveNext sits in its own try because the listing request can fail while
                // enumerating, and C# forbids yield return inside a try block with a catch clause;
                // a not-found error, such as a missing container, ends the sequence as if it were
                // empty.
                try
                {
                    if (!blobs.MoveNext() || blobs.Current == null)
                        break;
                }
                catch (StorageClientException exception)
                {
                    if (IsResourceNotFoundError(exception.ErrorCode))
                        break;
                    
                    throw;
                }

                yield return blobs.Current;
            }
        }
        
        /// <summary>
        /// Yields the full container/blob names of all blobs under the prefix, ignoring directory
        /// levels; with a filter, each item is cast to CloudBlob and skipped when the filter
        /// returns false.
        /// </summary>
        public IEnumerable<string> FlatBlobList(string containerName, string blobNamePrefix = null, Func<CloudBlob, bool> filter = null)
        {
            var path = containerName.EndsWith("/") ? containerName : containerName + "/";

            if (blobNamePrefix != null)
            {
                path = containerName.EndsWith("/")
                        ? containerName + blobNamePrefix
                        : containerName + "/" + blobNamePrefix;
            }

            var blobs = BlobClient.ListBlobsWithPrefix(path, new BlobRequestOptions { UseFlatBlobListing = true}).GetEnumerator();

            var baseAddress = BlobClient.BaseUri.ToString();
            var nameStart = baseAddress.Length;
            if (!baseAddress.EndsWith("/"))
                nameStart++;

            while (true)
            {
                try
                {
                    if (!blobs.MoveNext() || blobs.Current == null)
                        break;
                }
                catch (StorageClientException exception)
                {
                    if (IsResourceNotFoundError(exception.ErrorCode))
                        break;

                    throw;
                }

                if (filter != null && filter((CloudBlob)blobs.Current) == false)
                    continue;

                yield return blobs.Current.Uri.ToString().Substring(nameStart);
            }
        }

        /// <summary>
        /// The BlobName overloads pass FullName to the explicit IBlobOperations implementations,
        /// which hold the logic.
        /// </summary>
        public bool DeleteBlob(BlobName blobName)
        {
            return ((IBlobOperations)this).DeleteBlob(blobName.FullName);
        }

        bool IBlobOperations.DeleteBlob(string blobName)
        {
            Log.Trace(Text.entering_with_0, blobName);
            
            try
            {
                var blobReference = BlobClient.GetBlobReference(blobName);
                blobReference.Delete();
                return true;
            }
            catch (StorageClientException exception)
            {
                // A missing blob or container gives false, which MoveBlob reports as DeleteFailed.
                if (IsResourceNotFoundError(exception.ErrorCode))
                {
                    Log.Info(Text.blob_was_not_found, blobName);
                    return false;
                }
                
                Log.ErrorException(string.Format(Text.failed_delete_blob, blobName), exception);
                throw;
            }
        }

        public bool CopyBlob(BlobName source, BlobName destination)
        {
            return ((IBlobOperations) this).CopyBlob(source.FullName, destination.FullName);
        }

        bool IBlobOperations.CopyBlob(string source, string destination)
        {
            Log.Trace(Text.entering_with_0_1, source, destination);
            // At most two attempts: the first may create the destination's container after
            // ContainerNotFound, and the second reports a still-missing container as false.
            for (var i = 0; i <= 1; ++i)
            {
                CloudBlob destinationBlobReference = null;
                try
                {
                    var sourceBlobReference = BlobClient.GetBlobReference(source);
                    destinationBlobReference = BlobClient.GetBlobReference(destination);
                    destinationBlobReference.CopyFromBlob(sourceBlobReference);
                    return true;
                }
                catch (StorageClientException exception)
                {
                    if (exception.ErrorCode == StorageErrorCode.ContainerNotFound)
                    {
                        if (i > 0)
                        {
                            Log.Info(Text.container_for_0_was_not_found, destination);
                            return false;
                        }

                        // If the error came before the destination reference was assigned, there
                        // is no container name to create, so it is rethrown.
                        if (destinationBlobReference == null)
                            throw;

                        // Creates the destination's container, waiting out a pending deletion of
                        // it, then loops to repeat the copy.
                        CreateContainer(destinationBlobReference.Container.Name);
                        continue;
                    }

                    // Other not-found codes, such as BlobNotFound, are logged as the source
                    // missing and return false.
                    if (IsResourceNotFoundError(exception.ErrorCode))
                    {
                        Log.Info(Text.resource_0_was_not_found, source);
                        return false;
                    }
                    
                    Log.ErrorException(string.Format(Text.failed_copy_blob, source, destination), exception);
                    throw;
                }
            }
            return false;
        }
        	
        public BlobMoveResult MoveBlob(BlobName source, BlobName destination)
        {
            return ((IBlobOperations)this).MoveBlob(source.FullName, destination.FullName);
        }

        /// <summary>
        /// Copy then delete: a failed copy returns CopyFailed with the source untouched, and a
        /// not-found on delete returns DeleteFailed with the copy already made; other storage
        /// errors propagate from either step.
        /// </summary>
        BlobMoveResult IBlobOperations.MoveBlob(string source, string destination)
        {
            Log.Trace(Text.entering_with_0_1, source, destination);
            if (!((IBlobOperations)this).CopyBlob(source, destination))
                return BlobMoveResult.CopyFailed;
            
            if (!((IBlobOperations)this).DeleteBlob(source))
                return BlobMoveResult.DeleteFailed;

            return BlobMoveResult.Success;
        }
            
        public void PutBlob(BlobName blobName, System.IO.Stream stream, string contentType = null)
        {
            ((IBlobOperations)this).PutBlob(blobName.FullName, stream, contentType, null);
        }

        void IBlobOperations.PutBlob(string blobName, System.IO.Stream stream, string contentType, System.Collections.Specialized.NameValueCollection metadata)
        {
            Log.Trace(Text.entering_with_0, blobName);
            
            var blobReference = BlobClient.GetBlockBlobReference(blobName);

            if (contentType != null)
                blobReference.Properties.ContentType = contentType;

            // Remembers where a seekable stream starts so a retried upload sends the same bytes;
            // for a stream that cannot seek it stays 0 and is not used.
            var position = 0L;
            if (stream.CanSeek)
                position = stream.Position;

            for (var i = 0; i <= 1; ++i)
            {
                try
                {
                    if (stream.CanSeek)
                    {
                        // Rewinds only when an earlier attempt moved the stream, which happens on
                        // the retry after creating the container.
                        if (position != stream.Position)
                            stream.Seek(position, System.IO.SeekOrigin.Begin);

                        blobReference.UploadFromStream(stream);
                    }
                    else
                    {
                        blobReference.UploadFromStream(stream);
                    }
                    break;
                }
                catch (StorageClientException exception)
                {
                    // Any storage error on the second attempt is logged as a missing container and
                    // rethrown.
                    if (i > 0)
                    {
                        Log.Info(Text.container_was_not_found, blobName);
                        throw;
                    }

                    // On a first not-found the container is created; a seekable stream is then
                    // uploaded again, but a non-seekable one has already been read, so the error
                    // is rethrown and the new container stays.
                    if (IsResourceNotFoundError(exception.ErrorCode) && blobReference != null)
                    {
                        CreateContainer(blobReference.Container.Name);
                        
                        if (!stream.CanSeek)
                        {
                            Log.Error(Text.wont_be_able_to_retry_putblob, blobName);
                            throw;
                        }
                        continue;
                    }
                    
                    Log.ErrorException(string.Format(Text.failed_putblob, blobName), exception);
                    throw;
                }
            }

            // Metadata goes in a separate request after the upload, so if it fails the blob stays
            // stored without it.
            if (metadata == null)
                return;

            blobReference.Metadata.Add(metadata);
            blobReference.SetMetadata();
        }

        public BlobStream GetBlob(BlobName blobName)
        {
            return ((IBlobOperations)this).GetBlob(blobName.FullName);
        }

        BlobStream IBlobOperations.GetBlob(string blobName)
        {
            Log.Trace(Text.entering_with_0, blobName);
            // Errors from opening the blob reach the caller, who owns the returned stream.
            return BlobClient.GetBlobReference(blobName).OpenRead();
        }

        public string GenerateBlobUrl(BlobName blobName)
        {
            // Joins the endpoint and FullName with one slash whether or not AbsoluteUri ends in
            // one; this only forms the address and does not check the blob.
            var endpoint = BlobClient.BaseUri.AbsoluteUri;

            return !endpoint.EndsWith("/") ? endpoint + "/" + blobName.FullName : endpoint + blobName.FullName;
        }

        /// <summary>
        /// The codes that deletes, copies, puts and listings treat as an absent resource rather
        /// than a failure.
        /// </summary>
        public static bool IsResourceNotFoundError(StorageErrorCode errorCode)
        {
            return errorCode == StorageErrorCode.ContainerNotFound
                   || errorCode == StorageErrorCode.BlobNotFound
                   || errorCode == StorageErrorCode.ResourceNotFound;
        }

        /// <summary>
        /// Used by the static CreateContainer to spot a conflict, after which the extended error
        /// code tells an existing container from one being deleted.
        /// </summary>
        public static bool IsResourceAlreadyExistsError(StorageErrorCode errorCode)
        {
            return errorCode == StorageErrorCode.ResourceAlreadyExists
                   || errorCode == StorageErrorCode.BlobAlreadyExists
                   || errorCode == StorageErrorCode.ContainerAlreadyExists;
        }

        /// <summary>
        /// Returns true when created and false when the container already exists; on
        /// ContainerBeingDeleted it retries every 10 seconds until the wait has passed, about 720
        /// times for the two-hour default, blocking the calling thread. Any other error, or a wait
        /// of zero or less, is rethrown at once.
        /// </summary>
        public static bool CreateContainer(CloudBlobContainer blobContainer, TimeSpan waitIfContainerBeingDeleted)
        {
            var operationStarted = DateTime.UtcNow;

            for (; ; )
            {
                try
                {
                    blobContainer.Create();
                    return true;
                }
                catch (StorageClientException exception)
                {
                    if (!IsResourceAlreadyExistsError(exception.ErrorCode))
                        throw;

                    // The conflict code alone cannot tell an existing container from one being
                    // deleted, so the extended error string decides.
                    if (exception.ExtendedErrorInformation.ErrorCode == BlobErrorCodeStrings.ContainerAlreadyExists)
                        return false;

                    if (exception.ExtendedErrorInformation.ErrorCode != BlobErrorCodeStrings.ContainerBeingDeleted)
                        throw;

                    // https://azure.microsoft.com/blog/2011/05/30/how-to-handle-blob-container-deletion-and-avoid-conflicts/
                    // Wait until the container is finished deleting and then retry the creation.  We have to do this in a polling loop, since
                    // CreateContainerIfNotExist does not deal with 409 (Conflict) errors.

                    if (waitIfContainerBeingDeleted <= TimeSpan.Zero)
                        throw;

                    var now = DateTime.UtcNow;

                    if (now >= operationStarted + waitIfContainerBeingDeleted)
                        throw;

                    // After 30 minutes of waiting the same message is logged as a warning instead
                    // of as info.
                    if ((now - operationStarted).TotalMinutes > 30)
                        Log.Warn(Text.waiting_container_being_deleted, blobContainer.Name);
                    else
                        Log.Info(Text.waiting_container_being_deleted, blobContainer.Name);

                    System.Threading.Thread.Sleep(10000);
                }
            }
        }

        public static string ExtractBlobName(CloudBlob blob)
        {
            var baseAddress = blob.ServiceClient.BaseUri.ToString();
            var nameStart = baseAddress.Length;
            if (!baseAddress.EndsWith("/"))
                nameStart++;
            
            return blob.Attributes.Uri.ToString().Substring(nameStart);
        }
    }
}
