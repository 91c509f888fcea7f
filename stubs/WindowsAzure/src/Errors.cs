// Stand-in for the Windows Azure SDK 1.x (Microsoft.WindowsAzure.StorageClient): error codes,
// exceptions and retry policies.
using System;
using System.Net;

namespace Microsoft.WindowsAzure.StorageClient
{
    public enum StorageErrorCode
    {
        None,
        ServiceBadRequest,
        ResourceNotFound,
        ResourceAlreadyExists,
        ContainerNotFound,
        ContainerAlreadyExists,
        BlobNotFound,
        BlobAlreadyExists,
        BadRequest,
    }

    public static class BlobErrorCodeStrings
    {
        public const string ContainerAlreadyExists = "ContainerAlreadyExists";
        public const string ContainerBeingDeleted = "ContainerBeingDeleted";
    }

    public class StorageExtendedErrorInformation
    {
        public string ErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    public class StorageClientException : Exception
    {
        public StorageClientException(StorageErrorCode errorCode, string message, HttpStatusCode statusCode, string extendedErrorCode)
            : base(message)
        {
            ErrorCode = errorCode;
            StatusCode = statusCode;
            ExtendedErrorInformation = new StorageExtendedErrorInformation { ErrorCode = extendedErrorCode, ErrorMessage = message };
        }

        public StorageErrorCode ErrorCode { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
        public StorageExtendedErrorInformation ExtendedErrorInformation { get; private set; }

        internal static StorageClientException NotFound(StorageErrorCode code, string what)
        {
            return new StorageClientException(code, "The specified resource does not exist: " + what, HttpStatusCode.NotFound, code.ToString());
        }
    }

    public delegate bool ShouldRetry(int currentRetryCount, Exception lastException, out TimeSpan retryInterval);

    public delegate ShouldRetry RetryPolicy();

    public static class RetryPolicies
    {
        public static readonly TimeSpan DefaultClientBackoff = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan DefaultMaxBackoff = TimeSpan.FromSeconds(90);
        public static readonly TimeSpan DefaultMinBackoff = TimeSpan.FromSeconds(3);
        public static readonly int DefaultClientRetryCount = 3;

        /// <summary>
        /// Retries up to retryCount times, waiting about deltaBackoff * (2^n - 1) between the
        /// DefaultMinBackoff and DefaultMaxBackoff; a refusal of the request itself (a 4xx) is not retried.
        /// </summary>
        public static RetryPolicy RetryExponential(int retryCount, TimeSpan deltaBackoff)
        {
            return () => (int currentRetryCount, Exception lastException, out TimeSpan retryInterval) =>
            {
                retryInterval = TimeSpan.Zero;
                if (currentRetryCount >= retryCount || IsRefusal(lastException))
                    return false;

                var delta = (Math.Pow(2.0, currentRetryCount) - 1.0) * new Random().Next((int)(deltaBackoff.TotalMilliseconds * 0.8), (int)(deltaBackoff.TotalMilliseconds * 1.2));
                retryInterval = TimeSpan.FromMilliseconds(Math.Min(DefaultMinBackoff.TotalMilliseconds + delta, DefaultMaxBackoff.TotalMilliseconds));
                return true;
            };
        }

        private static bool IsRefusal(Exception exception)
        {
            for (var e = exception; e != null; e = e.InnerException)
            {
                var status = e is StorageClientException ? (int)((StorageClientException)e).StatusCode
                    : e is System.Data.Services.Client.DataServiceClientException ? ((System.Data.Services.Client.DataServiceClientException)e).StatusCode
                    : 0;
                if (status >= 400 && status < 500)
                    return true;
            }
            return false;
        }
    }
}
