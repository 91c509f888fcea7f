using System.Configuration;

namespace JalneBex.Utils
{
    /// <summary>
    /// This is a wrapper around news and nice configuration.
    /// </summary>
    /// <remarks>
    /// It passes all calls down to ConfigurationManager class in System.Configuration.
    /// But should you decide to change it scrap it entirely and embed your applicatio
    /// specific configuration whatever that might be, don't bother with passing calls
    /// down to Microsoft's class just return whatever stuff you need.
    /// 
    /// Uses singleton pattern.
    /// </remarks>
    public class DefaultConfigurationManager
        : IConfigurationManager
    {
        #region fields...

        /// <summary>
        /// The nested class delays creating the default instance until Default is first read, and
        /// the static constructor makes that creation thread-safe.
        /// </summary>
        private static class Nested
        {
            internal static IConfigurationManager NestedDefault { get; private set; }

            static Nested()
            {
                NestedDefault = new DefaultConfigurationManager();
            }
        }

        private static IConfigurationManager _default;

        #endregion

        #region methods...

        /// <summary>
        /// Allows test projects to provide custom configuration settings.
        /// </summary>
        public static IConfigurationManager Default
        {
            // An assigned replacement wins; setting Default back to null restores the built-in
            // instance.
            get { return _default ?? Nested.NestedDefault; }
            set { _default = value; }
        }

        public static IConfigurationManager GetExternal(string fileName)
        {
            return new ExternalConfiguration(fileName);
        }

        public static IConfigurationManager ReplaceDefaultBy(string fileName)
        {
            // This replaces the process-wide default, so every later caller of Default reads the
            // external file.
            Default = GetExternal(fileName);
            return Default;
        }

        public string GetAppSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }

        public string GetConnectionString(string name)
        {
            // An unknown name throws NullReferenceException here, unlike GetAppSetting, which
            // returns null.
            return ConfigurationManager.ConnectionStrings[name].ConnectionString;
        }

        public T GetSection<T>(string sectionName) where T : ConfigurationSection
        {
            // A section of another type yields null instead of an invalid cast.
            return ConfigurationManager.GetSection(sectionName) as T;
        }

        public object GetSection(string sectionName)
        {
            return ConfigurationManager.GetSection(sectionName);
        }

        #endregion
    }
}
