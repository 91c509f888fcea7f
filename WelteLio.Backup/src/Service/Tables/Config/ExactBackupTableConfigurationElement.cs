/*
 * Per-table backup settings for one table named exactly, returned directly as the table's
 * configuration. Table is required and serves as the element key. The other settings share their
 * defaults with the include element: Blob and Block limits, and 1 for jobs per table and for
 * parallelism.
 */
using System.Configuration;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;

namespace WelteLio.Backup.Service.Tables.Config
{
    public class ExactBackupTableConfigurationElement : ConfigurationElement, ITableBackupTableConfiguration
    {
        private const string TableProperty = "table";
        private const string MaxBlocksInBlobsProperty = "maxBlocksInBlobs";
        private const string MaxBlockSizeProperty = "maxBlockSize";
        private const string RangesProperty = "ranges";
        private const string JobsPerTableProperty = "jobsPerTable";
        private const string MaxDegreeOfParallelismProperty = "maxDegreeOfParallelism";

        /// <summary>
        /// The name is used literally, with no pattern matching, so it must equal the storage table
        /// name.
        /// </summary>
        [ConfigurationProperty(TableProperty, IsKey = true, IsRequired = true)]
        public string Table
        {
            get { return (string)this[TableProperty]; }
            set { this[TableProperty] = value; }
        }

        [ConfigurationProperty(MaxBlocksInBlobsProperty, IsRequired = false, DefaultValue = Blob.DefaultMaxBlocksInBlobs)]
        public int MaxBlocksInBlobs
        {
            get { return (int)this[MaxBlocksInBlobsProperty]; }
            set { this[MaxBlocksInBlobsProperty] = value; }
        }

        [ConfigurationProperty(MaxBlockSizeProperty, IsRequired = false, DefaultValue = Block.DefaultMaxBlockSize)]
        public int MaxBlockSize
        {
            get { return (int)this[MaxBlockSizeProperty]; }
            set { this[MaxBlockSizeProperty] = value; }
        }

        /// <summary>
        /// Ranges has no default, so loading fails if an entry omits it.
        /// </summary>
        [ConfigurationProperty(RangesProperty, IsRequired = true)]
        public string Ranges
        {
            get { return (string)this[RangesProperty]; }
            set { this[RangesProperty] = value; }
        }

        /// <summary>
        /// Defaults to 1 job per table when the attribute is not given.
        /// </summary>
        [ConfigurationProperty(JobsPerTableProperty, IsRequired = false, DefaultValue = 1)]
        public int JobsPerTable
        {
            get { return (int)this[JobsPerTableProperty]; }
            set { this[JobsPerTableProperty] = value; }
        }

        /// <summary>
        /// Defaults to 1 when the attribute is not given.
        /// </summary>
        [ConfigurationProperty(MaxDegreeOfParallelismProperty, IsRequired = false, DefaultValue = 1)]
        public int MaxDegreeOfParallelism
        {
            get { return (int)this[MaxDegreeOfParallelismProperty]; }
            set { this[MaxDegreeOfParallelismProperty] = value; }
        }

        /// <summary>
        /// Returning false allows the settings to be changed after the configuration is loaded.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
