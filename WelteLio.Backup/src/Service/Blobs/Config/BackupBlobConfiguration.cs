/*
 * Configuration section for blob backups, read from the attributes "backupType" and
 * "fixedDestinationContainerName" and a "blobs" collection. A missing required entry makes loading
 * the section fail with a configuration error, and backupType must parse as the BackupType enum.
 */
using System.Configuration;

namespace WelteLio.Backup.Service.Blobs.Config
{
    public class BackupBlobConfiguration : ConfigurationSection
    {
        private const string BackupTypeProperty                     = "backupType";
        private const string FixedDestinationContainerNameProperty  = "fixedDestinationContainerName";
        private const string BlobsProperty                          = "blobs";

        [ConfigurationProperty(BackupTypeProperty, IsRequired = true)]
        public BackupType BackupType
        {
            get { return (BackupType) this[BackupTypeProperty]; }
            set { this[BackupTypeProperty] = value; }
        }

        [ConfigurationProperty(FixedDestinationContainerNameProperty, IsRequired = false)]
        public string FixedDestinationContainerName
        {
            get { return (string) this[FixedDestinationContainerNameProperty]; }
            set { this[FixedDestinationContainerNameProperty] = value; }
        }

        [ConfigurationProperty(BlobsProperty, IsRequired = true)]
        public BackupBlobConfigurationCollection Blobs
        {
            get { return (BackupBlobConfigurationCollection) this[BlobsProperty]; }
            set { this[BlobsProperty] = value; }
        }
    }
}
