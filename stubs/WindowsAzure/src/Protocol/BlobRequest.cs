// Stand-in for the Windows Azure SDK 1.x (Microsoft.WindowsAzure.StorageClient.Protocol).
using System;
using System.Net;

namespace Microsoft.WindowsAzure.StorageClient.Protocol
{
    public static class BlobRequest
    {
        /// <summary>
        /// An unsigned GET of the bytes [offset, offset + count) of the blob at uri.
        /// </summary>
        public static HttpWebRequest Get(Uri uri, int timeout, DateTime? snapshot, long offset, long count, string leaseId)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.Timeout = timeout * 1000;
            request.AddRange(offset, offset + count - 1);
            if (leaseId != null)
                request.Headers["x-ms-lease-id"] = leaseId;
            return request;
        }
    }
}
