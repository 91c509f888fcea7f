// Stand-in for the Windows Azure SDK 1.x (Microsoft.WindowsAzure): accounts, connection strings and
// request signing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.WindowsAzure
{
    /// <summary>
    /// Builds an account from a connection string or from the emulator settings, holding its
    /// credentials and its blob, queue and table endpoints. A request is signed with an HMAC-SHA256
    /// under the decoded key.
    /// </summary>
    public abstract class StorageCredentials
    {
        public virtual string AccountName { get { return null; } }

        public virtual void SignRequest(HttpWebRequest request)
        {
        }
    }

    /// <summary>
    /// Signs with the shared key: HMAC-SHA256 of the date and the account's resource path.
    /// </summary>
    public class StorageCredentialsAccountAndKey : StorageCredentials
    {
        private readonly string _accountName;
        private readonly byte[] _key;

        public StorageCredentialsAccountAndKey(string accountName, string base64Key)
        {
            _accountName = accountName;
            _key = Convert.FromBase64String(base64Key ?? "");
        }

        public override string AccountName { get { return _accountName; } }

        public override void SignRequest(HttpWebRequest request)
        {
            var date = DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture);
            request.Headers["x-ms-date"] = date;
            request.Headers["x-ms-version"] = "2009-09-19";
            using (var hmac = new HMACSHA256(_key))
            {
                // One string is signed for every service and verb. The service's SharedKeyLite for
                // blobs and queues also signs the verb, content headers and x-ms headers, and none
                // of these are included here.
                var toSign = date + "\n/" + _accountName + request.RequestUri.AbsolutePath;
                request.Headers[HttpRequestHeader.Authorization] = "SharedKeyLite " + _accountName + ":" +
                    Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
            }
        }
    }

    public class CloudStorageAccount
    {
        public const string DevelopmentAccountName = "devstoreaccount1";
        public const string DevelopmentAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        public CloudStorageAccount(StorageCredentials credentials, Uri blobEndpoint, Uri queueEndpoint, Uri tableEndpoint)
        {
            Credentials = credentials;
            BlobEndpoint = blobEndpoint;
            QueueEndpoint = queueEndpoint;
            TableEndpoint = tableEndpoint;
        }

        public StorageCredentials Credentials { get; private set; }
        public Uri BlobEndpoint { get; private set; }
        public Uri QueueEndpoint { get; private set; }
        public Uri TableEndpoint { get; private set; }

        /// <summary>
        /// The storage emulator's account: blobs on 127.0.0.1:10000, queues on :10001, tables on :10002.
        /// </summary>
        public static CloudStorageAccount DevelopmentStorageAccount
        {
            get
            {
                return new CloudStorageAccount(new StorageCredentialsAccountAndKey(DevelopmentAccountName, DevelopmentAccountKey),
                    new Uri("http://127.0.0.1:10000/" + DevelopmentAccountName), new Uri("http://127.0.0.1:10001/" + DevelopmentAccountName),
                    new Uri("http://127.0.0.1:10002/" + DevelopmentAccountName));
            }
        }

        /// <summary>
        /// "UseDevelopmentStorage=true", or "DefaultEndpointsProtocol=...;AccountName=...;AccountKey=..."
        /// with optional BlobEndpoint, QueueEndpoint and TableEndpoint.
        /// </summary>
        public static CloudStorageAccount Parse(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentNullException("connectionString");

            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ix = part.IndexOf('=');
                if (ix <= 0)
                    throw new FormatException("Invalid connection string part: " + part);
                settings[part.Substring(0, ix).Trim()] = part.Substring(ix + 1).Trim();
            }

            string value;
            if (settings.TryGetValue("UseDevelopmentStorage", out value))
            {
                if (!bool.Parse(value))
                    throw new FormatException("UseDevelopmentStorage must be true");
                return DevelopmentStorageAccount;
            }

            string name, key;
            if (!settings.TryGetValue("AccountName", out name) || !settings.TryGetValue("AccountKey", out key))
                throw new FormatException("AccountName and AccountKey are required");

            string protocol;
            if (!settings.TryGetValue("DefaultEndpointsProtocol", out protocol))
                protocol = "https";

            Func<string, string, Uri> endpoint = (setting, service) =>
                new Uri(settings.TryGetValue(setting, out value) ? value : string.Format("{0}://{1}.{2}.core.windows.net", protocol, name, service));

            return new CloudStorageAccount(new StorageCredentialsAccountAndKey(name, key),
                endpoint("BlobEndpoint", "blob"), endpoint("QueueEndpoint", "queue"), endpoint("TableEndpoint", "table"));
        }

        /// <summary>
        /// The SDK keeps this publisher for FromConfigurationSetting to call, but here the argument
        /// is dropped.
        /// </summary>
        public static void SetConfigurationSettingPublisher(Action<string, Func<string, bool>> configurationSettingPublisher)
        {
            // Off Azure the accounts come from connection strings; nothing asks the publisher.
        }
    }
}
