/*
 * One include rule: a required regular expression, which is the element key, plus the backup
 * settings copied onto every table it matches. Optional values that are not set fall back to the
 * defaults from Blob and Block, and to 1 for jobs per table and for the degree of parallelism.
 * Ranges has no default and must be given. The section tests the rules in key order and applies
 * only the first match for each table.
 */
using System.Configuration;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;

namespace WelteLio.Backup.Service.Tables.Config
{
    public class DiscoveringIncludeBackupTableConfigurationElement : ConfigurationElement
    {
        private const string PatternProperty = "pattern";
        private const string MaxBlocksInBlobsProperty = "maxBlocksInBlobs";
        private const string MaxBlockSizeProperty = "maxBlockSize";
        private const string RangesProperty = "ranges";
        private const string JobsPerTableProperty = "jobsPerTable";
        private const string MaxDegreeOfParallelismProperty = "maxDegreeOfParallelism";

        /// <summary>
        /// The pattern matches anywhere in a table name unless it is anchored with ^ and $.
        /// </summary>
        [ConfigurationProperty(PatternProperty, IsKey = true, IsRequired = true)]
        public string Pattern
        {
            get { return (string)this[PatternProperty]; }
            set { this[PatternProperty] = value; }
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
        /// Ranges is kept as a raw string and passed unchanged into each table's settings.
        /// </summary>
        [ConfigurationProperty(RangesProperty, IsRequired = true)]
        public string Ranges
        {
            get { return (string)this[RangesProperty]; }
            set { this[RangesProperty] = value; }
        }

        [ConfigurationProperty(JobsPerTableProperty, IsRequired = false, DefaultValue = 1)]
        public int JobsPerTable
        {
            get { return (int)this[JobsPerTableProperty]; }
            set { this[JobsPerTableProperty] = value; }
        }

        [ConfigurationProperty(MaxDegreeOfParallelismProperty, IsRequired = false, DefaultValue = 1)]
        public int MaxDegreeOfParallelism
        {
            get { return (int)this[MaxDegreeOfParallelismProperty]; }
            set { this[MaxDegreeOfParallelismProperty] = value; }
        }

        /// <summary>
        /// Returning false allows the properties to be changed after the configuration is loaded.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
