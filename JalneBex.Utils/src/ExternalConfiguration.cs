using System.Configuration;

namespace JalneBex.Utils
{
    /// <summary>
    /// Provides acces to an external configuration through .NET ConfigurationManager
    /// </summary>
    public class ExternalConfiguration : IConfigurationManager
    {
        /// <summary>
        /// Returns a full external configuration
        /// </summary>
        public Configuration Config { get; private set; }

        /// <summary>
        /// Creates a configuration by loadidng an external file
        /// </summary>
        /// <param name="fileName">A path to a file</param>
        public ExternalConfiguration(string fileName)
        {
            // Maps an arbitrary file as if it were the exe config; the file is read once here,
            // later changes to it are not seen.
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = fileName };
            Config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Reads an application setting from <appSettings>$lt;/appSettings> section
        /// </summary>
        public string GetAppSetting(string name)
        {
            // A missing key yields null rather than throwing.
            var value = Config.AppSettings.Settings[name];
            if (value == null) return null;
            return value.Value;
        }

        /// <summary>
        /// Reads a connection setting from <connectionStrings></connectionStrings> section
        /// </summary>
        public string GetConnectionString(string name)
        {
            var value = Config.ConnectionStrings.ConnectionStrings[name];
            if (value == null) return null;
            return value.ConnectionString;
        }

        /// <summary>
        /// Reads user section from the config file cast to type T
        /// </summary>
        public T GetSection<T>(string sectionName) where T : ConfigurationSection { return Config.GetSection(sectionName) as T; }

        /// <summary>
        /// Reads a section from the configuration file
        /// </summary>
        public object GetSection(string sectionName) { return Config.GetSection(sectionName); }
    }
}
