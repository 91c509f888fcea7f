/*
 * A configuration section that names the tables to back up exactly, with BackupType defaulting to
 * AdHoc and an optional fixed destination container. BackupTables returns the elements of Tables
 * in key order. The elements implement the per-table interface themselves, so nothing is copied
 * and no storage listing takes place.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using WelteLio.Backup.Interfaces;

namespace WelteLio.Backup.Service.Tables.Config
{
    public class ExactBackupTableConfiguration : ConfigurationSection, IBackupTableTriggerConfiguration
    {
        private const string BackupTypeProperty = "backupType";
        private const string FixedDestinationContainerNameProperty = "fixedDestinationContainerName";
        private const string TablesProperty = "tables";

        [ConfigurationProperty(BackupTypeProperty, IsRequired = false, DefaultValue = BackupType.AdHoc)]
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
        public ExactBackupTableConfigurationCollection Tables
        {
            get { return (ExactBackupTableConfigurationCollection)this[TablesProperty]; }
            set { this[TablesProperty] = value; }
        }

        public IEnumerable<ITableBackupTableConfiguration> BackupTables
        {
            // Cast requires every element in the collection to implement
            // ITableBackupTableConfiguration. ToList builds the list at once, so callers get a
            // fixed snapshot.
            get { return (from key in Tables.AllKeys select Tables[key]).Cast<ITableBackupTableConfiguration>().ToList(); }
        }
    }
}
