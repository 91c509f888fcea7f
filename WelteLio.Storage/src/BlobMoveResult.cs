/*
 * Defines blob operations addressed by blob name, and the result of a move, whose failure values
 * name a copy step and a delete step separately.
 */
namespace WelteLio.Storage
{
    public enum BlobMoveResult
    {
        CopyFailed,
        DeleteFailed,
        Success
    }

    public interface IBlobOperations
    {
        bool DeleteBlob(string blobName);

        bool CopyBlob(string source, string destination);
        
        BlobMoveResult MoveBlob(string source, string destination);

        void PutBlob(string blobName, System.IO.Stream stream, string contentType = null, System.Collections.Specialized.NameValueCollection metadata = null);

        Microsoft.WindowsAzure.StorageClient.BlobStream GetBlob(string blobName);
    }
}
