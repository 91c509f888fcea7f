/*
 * Supplies the storage account and buffer that backups use, through a replaceable process-wide
 * default instance, plus three entity filters keyed on Timestamp. Default returns the value a
 * caller set or, if none was set, one lazily created built-in instance.
 */
using System;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using WelteLio.Storage;
using WelteLio.Utils;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace WelteLio.Backup
{
    public class DefaultBackupAccountProvider : IBackupAccountProvider
    {
        public const string BackupAccountConfigirationKey = "DefaultBackupAccountProvider.GetStorageAccount.ConnectionString";

        /// <summary>
        /// The nested class's static constructor runs on the first read of NestedProvider. The
        /// built-in instance is therefore created only if Default is read while nothing has been
        /// set.
        /// </summary>
        private static class NestedBackupAccountProvider
        {
            internal static IBackupAccountProvider NestedProvider { get; private set; }

            static NestedBackupAccountProvider()
            {
                NestedProvider = new DefaultBackupAccountProvider();
            }
        }

        private static IBackupAccountProvider _default;

        public static IBackupAccountProvider Default
        {
            get { return _default ?? NestedBackupAccountProvider.NestedProvider; }
            // Setting null makes Default fall back to the built-in instance again.
            set { _default = value; }
        }

        public static Type BufferType { get; set; }

        static DefaultBackupAccountProvider()
        {
            // The type must implement IBuffer and have a public parameterless constructor;
            // otherwise CreateBuffer throws or returns null.
            BufferType = typeof(SharpZipLibBuffer);
        }

        public CloudStorageAccount GetStorageAccount()
        {
            // The account from AzureStorageAccountFactory is used outside a role environment, and
            // also when the setting is blank or reading it throws.
            if (!RoleEnvironment.IsAvailable)
            {
                return AzureStorageAccountFactory.Create();
            }

            try
            {
                var connectionString = DefaultRoleEnvironmentProvider.Default.GetConfigurationSettingValue(BackupAccountConfigirationKey);

                return string.IsNullOrWhiteSpace(connectionString) ? AzureStorageAccountFactory.Create() : CloudStorageAccount.Parse(connectionString);
            }
            catch
            {
                return AzureStorageAccountFactory.Create();
            }
        }

        public virtual IBuffer CreateBuffer()
        {
            return Activator.CreateInstance(BufferType) as IBuffer;
        }

        public static Func<BackupEntity, bool> IfNotModifiedSince(DateTime lastModifiedUtc)
        {
            // The two filters split entities at the same instant: an entity stamped exactly
            // lastModifiedUtc counts as modified, not as unmodified.
            return entity => entity.Timestamp < lastModifiedUtc;
        }

        public static Func<BackupEntity, bool> IfModifiedSince(DateTime lastModifiedUtc)
        {
            return entity => entity.Timestamp >= lastModifiedUtc;
        }

        public static Func<BackupEntity, bool> All()
        {
            return entity => true;
        }
    }
}
