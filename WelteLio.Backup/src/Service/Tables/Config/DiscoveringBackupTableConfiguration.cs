/*
 * A configuration section that finds tables to back up by listing every table in storage and
 * selecting them with regular expressions. A table is dropped when any exclude pattern matches it.
 * The remaining tables are kept only if an include pattern matches, and the first matching include
 * entry in AllKeys order supplies the table's settings. Storage is listed again on every read of
 * BackupTables, so the result reflects the tables present at that moment. GetAllTables is virtual,
 * so the table source can be replaced.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using WelteLio.Backup.Interfaces;
using WelteLio.Storage;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup.Service.Tables.Config
{
    public class DiscoveringBackupTableConfiguration : ConfigurationSection, IBackupTableTriggerConfiguration
    {
        /// <summary>
        /// A plain holder for settings copied from the matching include element, one instance per
        /// selected table.
        /// </summary>
        private class TableBackupTableConfiguration : ITableBackupTableConfiguration
        {
            public string Table { get; set; }
            public int MaxBlocksInBlobs { get; set; }
            public int MaxBlockSize { get; set; }
            public string Ranges { get; set; }
            public int JobsPerTable { get; set; }
            public int MaxDegreeOfParallelism { get; set; }
        }

        private const string BackupTypeProperty = "backupType";
        private const string FixedDestinationContainerNameProperty = "fixedDestinationContainerName";
        private const string IncludeProperty = "include";
        private const string ExcludeProperty = "exclude";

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

        [ConfigurationProperty(IncludeProperty, IsRequired = true)]
        public DiscoveringIncludeBackupTableConfigurationCollection Include
        {
            get { return (DiscoveringIncludeBackupTableConfigurationCollection)this[IncludeProperty]; }
            set { this[IncludeProperty] = value; }
        }

        [ConfigurationProperty(ExcludeProperty, IsRequired = false)]
        public DiscoveringExcludeBackupTableConfigurationCollection Exclude
        {
            get { return (DiscoveringExcludeBackupTableConfigurationCollection)this[ExcludeProperty]; }
            set { this[ExcludeProperty] = value; }
        }

        /// <summary>
        /// Returning false lets code modify the section's properties after it is loaded.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }

        public IEnumerable<ITableBackupTableConfiguration> BackupTables
        {
            get
            {
                var result = new List<ITableBackupTableConfiguration>();

                var allTables = GetAllTables();

                // Regex.Match succeeds on a match anywhere in the name unless the pattern is
                // anchored, so an exclude pattern "log" drops both "auditlog" and "logs".
                // Exclusion is applied first and always wins over inclusion.
                var serviceTables = allTables.Where(table => !Exclude.AllKeys.Any(pattern =>
                    Regex.Match(table, pattern).Success));

                foreach (var table in serviceTables)
                {
                    // The break after the first match lists each table at most once. Pattern order
                    // decides which settings apply: if "^a" comes before "b$", the table "ab" gets
                    // the settings of "^a".
                    foreach (var pattern in Include.AllKeys)
                    {
                        var tableConfigElem = Include[pattern];
                        if (Regex.Match(table, pattern).Success)
                        {
                            result.Add(new TableBackupTableConfiguration()
                            {
                                Table = table,
                                MaxBlocksInBlobs = tableConfigElem.MaxBlocksInBlobs,
                                MaxBlockSize = tableConfigElem.MaxBlockSize,
                                Ranges = tableConfigElem.Ranges,
                                JobsPerTable = tableConfigElem.JobsPerTable,
                                MaxDegreeOfParallelism = tableConfigElem.MaxDegreeOfParallelism
                            });

                            break;
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Lists the table names through the configured storage account's table client.
        /// </summary>
        protected virtual IEnumerable<string> GetAllTables()
        {
            var client = AzureStorageAccountFactory.Create().CreateCloudTableClient();
            return client.ListTables();
        }
    }
}
