/*
 * Configuration element with a single required eventLog attribute, which serves as its key inside
 * WindowsEventLogDataSource.
 */
using System.Configuration;

namespace WelteLio.Utils.Diagnostics
{
    public class WindowsEventLogElement : ConfigurationElement
    {
        private const string EventLogProperty = "eventLog";

        [ConfigurationProperty(EventLogProperty, IsKey = true, IsRequired = true)]
        public string EventLog
        {
            get { return (string) this[EventLogProperty]; }
            set { this[EventLogProperty] = value; }
        }
    }
}
