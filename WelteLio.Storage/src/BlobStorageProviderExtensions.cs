/*
 * Extension helpers over IBlobStorageProvider: one pair writes and reads deflated streams, one
 * pair writes and reads deflated objects, and ReadAll buffers a whole blob in memory. Each reader
 * turns a resource-not-found storage error into a null result and rethrows every other storage
 * error, so callers must check for null.
 */
using System.IO;
using WelteLio.Utils;
using WelteLio.Utils.Compression;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Storage
{
    public static class BlobStorageProviderExtensions
    {
        public static void DeflateAndPutBlob(this IBlobStorageProvider provider, BlobName blobName, Stream stream)
        {
            // The deflated stream is disposed once PutBlob returns.
            using(var deflatedStream = stream.DeflateStream())
                provider.PutBlob(blobName, deflatedStream);
        }

        public static Stream GetBlobAndInflate(this IBlobStorageProvider provider, BlobName blobName)
        {
            try
            {
                // The blob stream is disposed after inflating; the returned stream belongs to the
                // caller.
                using(var stream = provider.GetBlob(blobName))
                    return stream.InflateStream();
            }
            catch(StorageClientException ex)
            {
                // A missing blob or container gives null rather than an exception.
                if(BlobStorageProvider.IsResourceNotFoundError(ex.ErrorCode))
                    return null;
                throw;
            }
        }

        public static void PutObject<T>(this IBlobStorageProvider provider, BlobName blobName, T instance)
            where T : class
        {
            // The instance is turned into a deflated stream by DeflateObject, and that stream is
            // disposed after the upload.
            using(var deflatedStream = instance.DeflateObject())
                provider.PutBlob(blobName, deflatedStream);
        }

        public static T GetObject<T>(this IBlobStorageProvider provider, BlobName blobName) where T : class
        {
            try
            {
                using(var stream = provider.GetBlob(blobName))
                    return stream.InflateObject<T>();
            }
            catch(StorageClientException ex)
            {
                if(BlobStorageProvider.IsResourceNotFoundError(ex.ErrorCode))
                    return null;
                throw;
            }
        }

        public static Stream ReadAll(this IBlobStorageProvider provider, BlobName blobName)
        {
            Stream outputStream = null;

            try
            {
                using(var stream = provider.GetBlob(blobName))
                {
                    // The whole blob is copied into memory; 16 KB is only the starting capacity
                    // and the buffer grows as needed.
                    outputStream = new MemoryStream(16 * 1024);
                    stream.CopyTo(outputStream);
                    // Rewinds the buffer so the caller reads from the first byte.
                    return outputStream.ResetToBegining();
                }
            }
            catch(StorageClientException ex)
            {
                // The buffer is never returned on failure, so it is disposed here.
                if(outputStream != null)
                    outputStream.Dispose();
                if(BlobStorageProvider.IsResourceNotFoundError(ex.ErrorCode))
                    return null;
                throw;
            }
        }

        public static string ReadAllText(this IBlobStorageProvider provider, BlobName blobName)
        {
            // A missing blob passes through as null; otherwise the buffered stream is read into
            // text and then disposed.
            using(var stream = provider.ReadAll(blobName))
                return stream != null ? stream.StreamToString() : null;
        }
    }
}
