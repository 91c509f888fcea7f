/*
 * Extension methods on BlobStream that load a blob's attributes only when needed. A non-null ETag
 * is taken to mean the attributes are already loaded, so FetchBlobAttributes contacts the server
 * only while the ETag is empty. Exists turns a not-found error into false.
 */
using System;
using System.Collections.Specialized;
using WelteLio.Storage.Resources;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Storage
{
    public static class BlobStreamExtensions
    {
        public static NameValueCollection GetBlobMetadata(this BlobStream blobStream)
        {
            // Attributes are fetched first so that Metadata is filled before it is read.
            FetchBlobAttributes(blobStream);
            return blobStream.Blob.Metadata;
        }

        public static BlobProperties GetBlobProperties(this BlobStream blobStream)
        {
            FetchBlobAttributes(blobStream);
            return blobStream.Blob.Properties;
        }
        public static bool Exists(this BlobStream blobStream)
        {
            if(blobStream == null)
                throw new ArgumentNullException("blobStream");

            if(blobStream.Blob == null)
                throw new InvalidOperationException(Text.blob_stream_is_not_attached_to_blob);

            // An ETag is present only after attributes were loaded, so the blob is known to exist
            // without a server call.
            if(blobStream.Blob.Properties.ETag != null)
                return true;

            try
            {
                FetchBlobAttributes(blobStream);
            }
            catch (StorageClientException e)
            {
                // Only a missing blob or container is reported as not existing; network or
                // permission errors are thrown.
                if (!BlobStorageProvider.IsResourceNotFoundError(e.ErrorCode))
                    throw;

                return false;
            }

            return true;
        }

        public static void FetchBlobAttributes(this BlobStream blobStream)
        {
            if(blobStream == null)
                throw new ArgumentNullException("blobStream");

            // Skips the round trip when the attributes are already loaded.
            if(blobStream.Blob.Properties.ETag == null)
                blobStream.Blob.FetchAttributes();
        }
    }
}
