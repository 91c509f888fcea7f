/*
 * Contract for reading app settings, connection strings and configuration sections, with an option
 * to get a section typed as a ConfigurationSection subclass.
 */
using System.Configuration;

namespace JalneBex.Utils
{
    public interface IConfigurationManager
    {
        string GetAppSetting(string name);
        string GetConnectionString(string name);
        T GetSection<T>(string sectionName) where T : ConfigurationSection;
        object GetSection(string sectionName);
    }
}
