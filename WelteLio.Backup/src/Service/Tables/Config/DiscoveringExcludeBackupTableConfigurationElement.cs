/*
 * A configuration element holding one required key, a regular expression for tables that discovery
 * leaves out; it can be modified at runtime.
 */
using System.Configuration;

namespace WelteLio.Backup.Service.Tables.Config
{
    public class DiscoveringExcludeBackupTableConfigurationElement : ConfigurationElement
    {
        private const string PatternProperty = "pattern";

        [ConfigurationProperty(PatternProperty, IsKey = true, IsRequired = true)]
        public string Pattern
        {
            get { return (string)this[PatternProperty]; }
            set { this[PatternProperty] = value; }
        }

        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
