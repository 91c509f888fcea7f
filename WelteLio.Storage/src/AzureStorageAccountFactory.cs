/*
 * Picks the storage account from a static switch, a static connection string or configuration, and
 * builds table and blob clients from it. Every helper calls Create afresh, so a change to the two
 * static properties applies on the next call. Those properties are shared static state for every
 * caller.
 */
using System;
using System.Configuration;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Storage
{
    /// <summary>
    /// The storage account everything uses by default. Order: the development account when
    /// UseDevelopmentStorageAccount is set, then DefaultConnectionString, then the setting named
    /// DefaultConnectionStringKey (the role's setting on Azure, else appSettings, else connectionStrings).
    /// </summary>
    public static class AzureStorageAccountFactory
    {
        public const string DefaultConnectionStringKey = "AzureStorageAccountFactory.Create.ConnectionString";

        public static bool UseDevelopmentStorageAccount { get; set; }

        public static string DefaultConnectionString { get; set; }

        public static CloudStorageAccount Create()
        {
            if (UseDevelopmentStorageAccount)
                return CloudStorageAccount.DevelopmentStorageAccount;

            // A blank or whitespace DefaultConnectionString counts as unset and falls through to
            // the configured setting.
            return string.IsNullOrWhiteSpace(DefaultConnectionString)
                ? Create(DefaultConnectionStringKey)
                : CloudStorageAccount.Parse(DefaultConnectionString);
        }

        public static CloudStorageAccount Create(string connectionStringKey)
        {
            return CloudStorageAccount.Parse(GetSetting(connectionStringKey));
        }

        /// <summary>
        /// Publishes DefaultConnectionString when it is set, else the named setting.
        /// </summary>
        public static Action<string, Func<string, bool>> GetConfigurationSettingPublisher()
        {
            // The delegate has the publisher shape that
            // CloudStorageAccount.SetConfigurationSettingPublisher takes. It never looks at
            // UseDevelopmentStorageAccount.
            return (configName, configSetter) =>
                configSetter(string.IsNullOrWhiteSpace(DefaultConnectionString) ? GetSetting(configName) : DefaultConnectionString);
        }

        public static TableServiceContext GetTableServiceContext()
        {
            return Create().CreateCloudTableClient().GetDataServiceContext();
        }

        public static CloudBlob GetBlobReference(string blobAddress)
        {
            return Create().CreateCloudBlobClient().GetBlobReference(blobAddress);
        }

        public static CloudBlobContainer GetContainerReference(string containerName)
        {
            return Create().CreateCloudBlobClient().GetContainerReference(containerName);
        }

        public static CloudBlockBlob GetBlockBlobReference(string blobAddress)
        {
            return Create().CreateCloudBlobClient().GetBlockBlobReference(blobAddress);
        }

        public static CloudPageBlob GetPageBlobReference(string blobAddress)
        {
            return Create().CreateCloudBlobClient().GetPageBlobReference(blobAddress);
        }

        private static string GetSetting(string key)
        {
            // Inside a running role only the role's setting is read. appSettings and
            // connectionStrings are consulted only outside one.
            if (RoleEnvironment.IsAvailable)
                return RoleEnvironment.GetConfigurationSettingValue(key);

            var connectionString = ConfigurationManager.ConnectionStrings[key];
            // appSettings wins when both sources have the key, and the result is null when neither
            // has it.
            return ConfigurationManager.AppSettings[key] ?? (connectionString == null ? null : connectionString.ConnectionString);
        }
    }
}
