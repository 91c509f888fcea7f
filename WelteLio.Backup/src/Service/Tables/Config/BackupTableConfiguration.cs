/*
 * Configuration section for table backup. backupType and tables are required, and
 * fixedDestinationContainerName may be left out. Each property reads and writes the section's own
 * value under its attribute name.
 */
using System.Configuration;

namespace WelteLio.Backup.Service.Tables.Config
{
    public class BackupTableConfiguration : ConfigurationSection
    {
        private const string BackupTypeProperty = "backupType";
        private const string FixedDestinationContainerNameProperty = "fixedDestinationContainerName";
        private const string TablesProperty = "tables";

        [ConfigurationProperty(BackupTypeProperty, IsRequired = true)]
        public BackupType BackupType
        {
            get { return (BackupType)this[BackupTypeProperty]; }
            set { this[BackupTypeProperty] = value; }
        }

        [ConfigurationProperty(FixedDestinationContainerNameProperty, IsRequired = false)]
        public string FixedDestinationContainerName
        {
            get { return (string)this[FixedDestinationContainerNameProperty]; }
            set { this[FixedDestinationContainerNameProperty] = value; }
        }

        [ConfigurationProperty(TablesProperty, IsRequired = true)]
        public BackupTableConfigurationCollection Tables
        {
            get { return (BackupTableConfigurationCollection)this[TablesProperty]; }
            set { this[TablesProperty] = value; }
        }
    }
}
