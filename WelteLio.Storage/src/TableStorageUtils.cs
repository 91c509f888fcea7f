/*
 * Table storage helpers: a batch save wrapped in a retry loop, a retry policy that decides by HTTP
 * status and waits with randomized exponential backoff, detection of the local emulator, priming
 * of a new emulator table with a sample row, and mapping of service error XML to AtsError.
 * BatchWithRetries takes its decision delegate from a RetryPolicy such as RetryExponential, which
 * in turn relies on GetStatusCodeFromException.
 */
using System;
using System.Data.Services.Client;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.StorageClient;
using NLog;

namespace WelteLio.Storage
{
    public static class TableStorageUtils
    {
        private static readonly Logger Log = Utils.LogHelper.GetCurrentAssemblyLogger();

        public static void BatchWithRetries(this TableServiceContext context, RetryPolicy retryPolicy, bool replaceOnUpdate = true)
        {
            if (context == null) throw new ArgumentNullException("context");

            if (retryPolicy == null) throw new ArgumentNullException("retryPolicy");

            // The policy is invoked once, so a single ShouldRetry delegate sees the whole sequence
            // of attempts.
            var shouldRetry = retryPolicy();
            var originalTimeout = context.Timeout;

            // The 40-second timeout applies only during this call; the finally block restores the
            // caller's value even when the last failure is rethrown.
            context.Timeout = 40;

            // Starting at -1 makes the first attempt report retry count 0 to the policy.
            var retryCount = -1;

            try
            {
                while (true)
                {
                    retryCount = retryCount + 1;

                    try
                    {
                        var options = SaveChangesOptions.Batch;
                        if (replaceOnUpdate)
                            options |= SaveChangesOptions.ReplaceOnUpdate;
                        context.SaveChanges(options);
                        break;
                    }
                    catch (InvalidOperationException ex)
                    {
                        Log.ErrorException(Resources.Text.failed_save_bacth_try_retry, ex);

                        TimeSpan retryInterval;
                        if (!shouldRetry(retryCount, ex, out retryInterval))
                            throw;
                        Thread.Sleep((int) retryInterval.TotalMilliseconds);
                    }
                }
            }
            finally
            {
                context.Timeout = originalTimeout;
            }
        }

        /// <summary>
        /// No retry once the count reaches DefaultClientRetryCount, when the status is unknown
        /// (-1), for 2xx to 4xx, or for 501 and 505. Other 5xx codes, including the 502 substituted
        /// for a WebException without an HTTP response, are retried.
        /// </summary>
        public static bool ShouldRetryOnException(int currentRetryCount, Exception lastException, out TimeSpan retryInterval)
        {
            var statusCode = GetStatusCodeFromException(lastException);

            if ((currentRetryCount == RetryPolicies.DefaultClientRetryCount) || (statusCode == -1)
                || ((statusCode >= 200) && (statusCode < 500)) || (statusCode == 501) || (statusCode == 505)
            )
            {
                retryInterval = TimeSpan.Zero;
                return false;
            }

            var random = new Random();
            // Count 0 gives delta 0, so the first wait is DefaultMinBackoff. Count 2 gives delta
            // 3, so the wait is the minimum plus about three times DefaultClientBackoff, give or
            // take 20% at random, capped at DefaultMaxBackoff.
            double delta = Math.Pow(2.0, currentRetryCount) - 1.0d;
            var increment = (int) (delta * random.Next((int) (RetryPolicies.DefaultClientBackoff.TotalMilliseconds * 0.8), (int) (RetryPolicies.DefaultClientBackoff.TotalMilliseconds * 1.2)));
            var intervalMilliseconds = (int) Math.Min(RetryPolicies.DefaultMinBackoff.TotalMilliseconds + increment, RetryPolicies.DefaultMaxBackoff.TotalMilliseconds);
            retryInterval = TimeSpan.FromMilliseconds(intervalMilliseconds);
            return true;
        }

        public static RetryPolicy RetryExponential()
        {
            // Each call of the returned policy hands out a delegate to ShouldRetryOnException,
            // which keeps no state of its own between attempts.
            return () => new ShouldRetry(ShouldRetryOnException);
        }

        /// <summary>
        /// Returns true when the development account is forced, or when the factory's account is
        /// the emulator's (its table endpoint).
        /// </summary>
        public static bool TryGuessIsItDevFabric()
        {
            if(AzureStorageAccountFactory.UseDevelopmentStorageAccount)
                return true;

            return AzureStorageAccountFactory.Create().TableEndpoint == Microsoft.WindowsAzure.CloudStorageAccount.DevelopmentStorageAccount.TableEndpoint;
        }

        /// <summary>
        /// Inserts and then deletes one entity of entityType whose public properties hold sample
        /// values chosen by type. String properties get fresh GUID text, so PartitionKey and RowKey
        /// are unique, while properties of other types keep their defaults.
        /// </summary>
        public static void InitializeTableSchemaForDevFabric(CloudTableClient tableClient, Type entityType, string entityName)
        {
            var context = tableClient.GetDataServiceContext();
            var now = DateTime.UtcNow;

            var entity = Activator.CreateInstance(entityType);

            Array.ForEach(
                entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance),
                p =>
                {
                    // Timestamp is skipped and left at its default.
                    if (p.Name == "Timestamp")
                        return;

                    if (p.PropertyType == typeof (String))
                        p.SetValue(entity, Guid.NewGuid().ToString(), null);
                    else if (p.PropertyType == typeof(Byte[]))
                        p.SetValue(entity, Guid.NewGuid().ToByteArray(), null);
                    else if ((p.PropertyType == typeof(DateTime)) || (p.PropertyType == typeof(DateTime?)))
                        p.SetValue(entity, now, null);
                    else if ((p.PropertyType == typeof(Guid)) || (p.PropertyType == typeof(Guid?)))
                        p.SetValue(entity, Guid.NewGuid(), null);
                    else if ((p.PropertyType == typeof(Double)) || (p.PropertyType == typeof(Double?)))
                        p.SetValue(entity, 42.42, null);
                    else if ((p.PropertyType == typeof(Int64)) || (p.PropertyType == typeof(Int64?)))
                        p.SetValue(entity, 42L, null);
                    else if ((p.PropertyType == typeof(Int32)) || (p.PropertyType == typeof(Int32?)))
                        p.SetValue(entity, 42, null);
                    else if ((p.PropertyType == typeof(Boolean)) || (p.PropertyType == typeof(Boolean?)))
                        p.SetValue(entity, true, null);
                }
            );

            context.AddObject(entityName, entity);
            context.SaveChangesWithRetries();

            // The delete relies on the context still tracking the entity added above, so both
            // steps must use the same context.
            context.DeleteObject(entity);
            context.SaveChangesWithRetries();
        }

        private static int GetStatusCodeFromException(Exception exception)
        {
            var restException = exception as DataServiceRequestException;
            if (restException != null)
            {
                // For a batch the first operation's status is used; if there are no per-operation
                // responses, the batch status is used instead.
                var operationResponse = restException.Response.FirstOrDefault();
                if (operationResponse == null)
                    return restException.Response.BatchStatusCode;

                return operationResponse.StatusCode;
            }

            var clientException = exception as DataServiceClientException;
            if (clientException != null)
            {
                return clientException.StatusCode;
            }

            var webException = exception as WebException;
            if (webException != null)
            {
                var response = webException.Response as HttpWebResponse;
                if (response == null)
                    return (int) HttpStatusCode.BadGateway;

                return (int) response.StatusCode;
            }

            // Any other exception type gives -1, which ShouldRetryOnException treats as "do not
            // retry".
            return -1;
        }

        public static AtsError ExtractAtsError(this Exception e)
        {
            // Walks the InnerException chain to the first DataServiceClientException; if there is
            // none, the result is Unknown.
            while ((!(e is DataServiceClientException)) && (e != null))
                e = e.InnerException;

            if (e == null)
                return AtsError.Unknown;

            var error = AtsError.Unknown;

            try
            {
                // With no resolver, parsing the message never fetches external resources.
                var errorXml = new XmlDocument { XmlResolver = null };
                errorXml.LoadXml(e.Message);

                var names = new XmlNamespaceManager(errorXml.NameTable);
                names.AddNamespace("n", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");

                // The text of the code element must match an AtsError name exactly;
                // "ResourceNotFound" maps directly and "PreConditionFailed" maps through its
                // alias. An unmatched name, non-XML text or a missing element all end as Unknown.
                var errorCodeNode = errorXml.SelectSingleNode("/n:error/n:code", names);
                if (errorCodeNode != null)
                {
                    var errorString = errorCodeNode.InnerText;
                    error = (AtsError)Enum.Parse(typeof(AtsError), errorString);
                }
            }
            catch 
            {
                error = AtsError.Unknown;
            }

            return error;
        }
    }
}
