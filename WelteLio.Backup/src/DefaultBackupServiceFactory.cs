using System;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using WelteLio.Storage;
using WelteLio.Utils;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace WelteLio.Backup
{
    public class DefaultBackupServiceFactory : IBackupServiceFactory
    {
        // The Azure configuration setting name for the connection string of the storage account to be used to store the backup.
        // The same setting as DefaultBackupAccountProvider reads: one backup account.
        public const string BackupAccountConfigirationKey = DefaultBackupAccountProvider.BackupAccountConfigirationKey;

        // DefaultBackupServiceFactory default instance.
        private static IBackupServiceFactory _default;
        
        /// <summary>
        ///  Gets the default instance. If no default instance has been set return a 'nested' instance.
        /// </summary>
        /// <returns>Default instance.</returns>
        public static IBackupServiceFactory Default
        {
            // The fallback is built by the nested class's static constructor, so it is created
            // once, on the first read while no instance is set; setting null brings it back.
            get { return _default ?? NestedBackupAccountProvider.NestedProvider; }
            set { _default = value; }
        }
        
        public virtual CloudStorageAccount GetStorageAccount()
        {
            // Outside a role environment the backup setting is not consulted and the default
            // account is used.
            if(!RoleEnvironment.IsAvailable)
                return AzureStorageAccountFactory.Create();

            // A blank setting, a read failure or a connection string that fails to parse all fall
            // back to the default account instead of throwing.
            try
            {
                var account = DefaultRoleEnvironmentProvider.Default.GetConfigurationSettingValue(BackupAccountConfigirationKey);
                return string.IsNullOrWhiteSpace(account) ? AzureStorageAccountFactory.Create() : CloudStorageAccount.Parse(account);
            }
            catch
            {
                return AzureStorageAccountFactory.Create();                
            }
        }
        
        // Type of buffers to be created (see SharpZipLibBuffer), must implement IBuffer interface an must have default public constructor.
        public static Type BufferType { get; set; }
        public virtual IBuffer CreateBuffer()
        {
            // Activator throws if BufferType is null or has no public parameterless constructor; a
            // type not implementing IBuffer yields null instead.
            return Activator.CreateInstance(BufferType) as IBuffer;
        }

        
        // Type of progress monitors to be created (see BackupDefaultProgressMonitor), must implement IBackupProgressMonitor interface an must have default public constructor.
        public static Type BackupProgressMonitorType { get; set; }
        public virtual IBackupProgressMonitor CreateBackupProgressMonitor()
        {
            return Activator.CreateInstance(BackupProgressMonitorType) as IBackupProgressMonitor;
        }

        // Type of restore progress monitors to be created (see RestoreDefaultProgressMonitor), must implement IRestoreProgressMonitor interface an must have default public constructor.
        public static Type RestoreProgressMonitorType { get; set; }
        public virtual IRestoreProgressMonitor CreateRestoreProgressMonitor()
        {
            return Activator.CreateInstance(RestoreProgressMonitorType) as IRestoreProgressMonitor;
        }

        // Type of backup storage factory to be created (see AzureBackupStorageFactory), must implement IBackupStorageFactory interface an must have default public constructor.
        public static Type BackupStorageFactoryType { get; set; }
        public virtual IBackupStorageFactory GetBackupStorageFactory()
        {
            return Activator.CreateInstance(BackupStorageFactoryType) as IBackupStorageFactory;
        }

        /// <summary>
        /// This filter and IfModifiedSince split entities exactly: with a cutoff of 10:00, a
        /// Timestamp of 10:00 matches only IfModifiedSince.
        /// </summary>
        public static Func<BackupEntity, bool> IfNotModifiedSince(DateTime lastModifiedUtc)
        {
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

        /// <summary>
        /// Defaults are set before any static member is used; assigning a type property later
        /// changes what subsequent factory calls create.
        /// </summary>
        static DefaultBackupServiceFactory()
        {
            BufferType = typeof(SharpZipLibBuffer);
            BackupProgressMonitorType = typeof(Service.BackupDefaultProgressMonitor);
            RestoreProgressMonitorType = typeof(Service.RestoreDefaultProgressMonitor);
            BackupStorageFactoryType = typeof(AzureBackupStorageFactory);
        }

        private static class NestedBackupAccountProvider
        {
            static NestedBackupAccountProvider()
            {
                NestedProvider = new DefaultBackupServiceFactory();
            }

            internal static IBackupServiceFactory NestedProvider { get; private set; }
        }
    }
}
