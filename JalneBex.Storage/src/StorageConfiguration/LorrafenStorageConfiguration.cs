/*
 * Exposes a configuration section holding a partition-map connection value and an entity-set name
 * map. The connection value may be a ${Name} placeholder, which is resolved through the default
 * configuration manager's connection strings each time the property is read. Sections are fetched
 * by name.
 */
using System.Configuration;
using JalneBex.Utils;

namespace JalneBex.Storage.StorageConfiguration
{
    /// <summary>
    /// Handles per-project JalneBex.Storage configuration placed
    /// right in the app.config/Web.config
    /// </summary>
    /// <example>
    ///   point it to JalneBex.Storage.StorageConfiguration.LorrafenStorageConfiguration inside the section node.
    ///   <configSections>
    ///     <section name="lorrafenStorageConfiguration" type="JalneBex.Storage.StorageConfiguration.LorrafenStorageConfiguration, JalneBex.Storage" />
    ///   </configSections>
    /// </example>
    /// <example>
    /// <![CDATA[
    /// <lorrafenStorageConfiguration partitionMapConnection="${PartitionMapConnection}">
    ///   <entitySetNameMap>
    ///     <!-- when EntityTypeName appears, use EntityTable as a table name -->
    ///     <add entityType="JalneBex.Storage.Sample.Monitoring.CrossPartition.EntityTypeName,JalneBex.Storage.Sample.Monitoring.CrossPartition" entitySetName="EntityTable" />
    ///     <!-- when ... -->
    ///   </entitySetNameMap>
    /// </lorrafenStorageConfiguration>
    /// ]]>
    /// </example>
    public class LorrafenStorageConfiguration : ConfigurationSection
    {
        public const string DefaultSectionName = "lorrafenStorageConfiguration";
        private const string PartitionMapConnectionProperty = "partitionMapConnection";
        private const string EntitySetNameMapProperty = "entitySetNameMap";

        [ConfigurationProperty(PartitionMapConnectionProperty, IsRequired = false)]
        public string PartitionMapConnection 
        {
            get
            {   
                return VerifyConnectionString(
                    (string)this[PartitionMapConnectionProperty]);
            }
            set
            {
                this[PartitionMapConnectionProperty] = value;
            }
        }

        [ConfigurationProperty(EntitySetNameMapProperty, IsRequired = false)]
        public EntitySetNameConfigurationMap EntitySetNameMap
        {
            get
            {
                return (EntitySetNameConfigurationMap)this[EntitySetNameMapProperty];
            }
            set
            {
                this[EntitySetNameMapProperty] = value;
            }
        }

        protected string VerifyConnectionString(string original)
        {
            // Null, empty or whitespace values are returned unchanged.
            if (string.IsNullOrWhiteSpace(original))
            {
                return original;
            }

            // connection strings, declared inplace of .config/connectionStrings
            // start with ${
            if (!original.StartsWith("${"))
            {
                return original;
            }

            // Drops the two leading characters and the last one: "${PartitionMapConnection}"
            // becomes "PartitionMapConnection", which is then looked up as a connection string
            // name.
            return DefaultConfigurationManager.Default.GetConnectionString(original.Substring(2, original.Length - 3));
        }

        public static LorrafenStorageConfiguration GetDefaultSection()
        {
            return GetSection(DefaultSectionName);
        }

        public static LorrafenStorageConfiguration GetSection(string sectionName)
        {
            // The as cast yields null when the section is missing or is registered with another
            // type.
            return DefaultConfigurationManager.Default.GetSection(sectionName) as LorrafenStorageConfiguration;
        }
    }
}
