// Stand-in for the Windows Azure SDK 1.x (Microsoft.WindowsAzure.StorageClient): tables, through the
// real WCF Data Services client speaking the Atom protocol to the account's table endpoint
// (stubs/StorageService serves it on this machine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Microsoft.WindowsAzure.StorageClient
{
    public static class CloudStorageAccountStorageClientExtensions
    {
        public static CloudBlobClient CreateCloudBlobClient(this CloudStorageAccount account)
        {
            return new CloudBlobClient(account.BlobEndpoint.ToString(), account.Credentials);
        }

        public static CloudTableClient CreateCloudTableClient(this CloudStorageAccount account)
        {
            return new CloudTableClient(account.TableEndpoint.ToString(), account.Credentials);
        }
    }

    public class TableServiceContext : DataServiceContext
    {
        public TableServiceContext(string baseAddress, StorageCredentials credentials)
            : base(new Uri(baseAddress))
        {
            StorageCredentials = credentials;
            IgnoreMissingProperties = true;
            MergeOption = MergeOption.PreserveChanges;
            RetryPolicy = RetryPolicies.RetryExponential(RetryPolicies.DefaultClientRetryCount, RetryPolicies.DefaultClientBackoff);
            SendingRequest += (sender, args) =>
            {
                var request = args.Request as HttpWebRequest;
                if (request != null && StorageCredentials != null)
                    StorageCredentials.SignRequest(request);
            };
        }

        public StorageCredentials StorageCredentials { get; private set; }
        public RetryPolicy RetryPolicy { get; set; }

        public DataServiceResponse SaveChangesWithRetries()
        {
            return SaveChangesWithRetries(SaveChangesOptions.None);
        }

        public DataServiceResponse SaveChangesWithRetries(SaveChangesOptions options)
        {
            var shouldRetry = RetryPolicy();
            for (var retry = 0; ; retry++)
            {
                try
                {
                    return SaveChanges(options);
                }
                catch (Exception e)
                {
                    TimeSpan wait;
                    if (!shouldRetry(retry, e, out wait))
                        throw;
                    Thread.Sleep(wait);
                }
            }
        }
    }

    /// <summary>
    /// Every row the query matches, following the service's continuation headers across pages.
    /// </summary>
    public class CloudTableQuery<TElement> : IEnumerable<TElement>
    {
        private readonly DataServiceQuery<TElement> _query;

        public CloudTableQuery(DataServiceQuery<TElement> query)
        {
            _query = query;
        }

        /// <summary>
        /// Each page is executed once with no retry, unlike the SDK's CloudTableQuery, which
        /// applies a retry policy to its requests.
        /// </summary>
        public IEnumerator<TElement> GetEnumerator()
        {
            var query = _query;
            while (true)
            {
                var response = (QueryOperationResponse<TElement>)query.Execute();
                foreach (var item in response)
                    yield return item;

                string partition, row;
                if (!response.Headers.TryGetValue("x-ms-continuation-NextPartitionKey", out partition))
                    yield break;
                response.Headers.TryGetValue("x-ms-continuation-NextRowKey", out row);
                query = _query.AddQueryOption("NextPartitionKey", partition);
                if (row != null)
                    query = query.AddQueryOption("NextRowKey", row);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CloudTableClient
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Data = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace Metadata = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        public CloudTableClient(string baseAddress, StorageCredentials credentials)
        {
            BaseUri = new Uri(baseAddress.TrimEnd('/') + "/");
            Credentials = credentials;
        }

        public Uri BaseUri { get; private set; }
        public StorageCredentials Credentials { get; private set; }

        public TableServiceContext GetDataServiceContext()
        {
            return new TableServiceContext(BaseUri.AbsoluteUri.TrimEnd('/'), Credentials);
        }

        /// <summary>
        /// True only when this call created the table.
        /// </summary>
        public bool CreateTableIfNotExist(string tableName)
        {
            var entry = new XElement(Atom + "entry",
                new XElement(Atom + "title"), new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
                new XElement(Atom + "author", new XElement(Atom + "name")), new XElement(Atom + "id"),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"),
                    new XElement(Metadata + "properties", new XElement(Data + "TableName", tableName))));
            return Send("POST", "Tables", entry.ToString()) == HttpStatusCode.Created;
        }

        public bool DeleteTableIfExist(string tableName)
        {
            return Send("DELETE", "Tables('" + tableName + "')", null) == HttpStatusCode.NoContent;
        }

        public IEnumerable<string> ListTables()
        {
            string body;
            // Only the first response is read and no NextTableName continuation is sent, unlike
            // the SDK, which follows the service's continuation headers to list every table past
            // the first page.
            Send("GET", "Tables", null, out body);
            return XDocument.Parse(body).Descendants(Data + "TableName").Select(e => e.Value).ToList();
        }

        private HttpStatusCode Send(string method, string path, string content)
        {
            string body;
            return Send(method, path, content, out body);
        }

        /// <summary>
        /// A 404 or 409 comes back as its status; any other failure throws.
        /// </summary>
        private HttpStatusCode Send(string method, string path, string content, out string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(BaseUri, path));
            request.Method = method;
            request.Accept = "application/atom+xml,application/xml";
            if (Credentials != null)
                Credentials.SignRequest(request);
            if (content != null)
            {
                var bytes = Encoding.UTF8.GetBytes(content);
                request.ContentType = "application/atom+xml";
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null || (response.StatusCode != HttpStatusCode.NotFound && response.StatusCode != HttpStatusCode.Conflict))
                    throw new StorageClientException(StorageErrorCode.ServiceBadRequest, e.Message,
                        response == null ? HttpStatusCode.ServiceUnavailable : response.StatusCode, null);
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                body = reader.ReadToEnd();
                return response.StatusCode;
            }
        }
    }
}
