/*
 * Configuration element for one blob backup entry, keyed by its required container prefix. It
 * stores both values in the ConfigurationElement property bag.
 */
using System.Configuration;

namespace WelteLio.Backup.Service.Blobs.Config
{
    public class BackupBlobConfigurationElement : ConfigurationElement
    {
        private const string ContainerPrefixProperty = "containerPrefix";
        private const string MaxDegreeOfParallelismProperty = "maxDegreeOfParallelism";

        [ConfigurationProperty(ContainerPrefixProperty, IsKey = true, IsRequired = true)]
        public string ContainerPrefix { get { return (string)base[ContainerPrefixProperty]; } set { base[ContainerPrefixProperty] = value; } }

        /// <summary>
        /// When the attribute is absent, the parallelism is 1.
        /// </summary>
        [ConfigurationProperty(MaxDegreeOfParallelismProperty, DefaultValue = 1, IsRequired = false)]
        public int MaxDegreeOfParallelism { get { return (int)base[MaxDegreeOfParallelismProperty]; } set { base[MaxDegreeOfParallelismProperty] = value; } }
    }
}
