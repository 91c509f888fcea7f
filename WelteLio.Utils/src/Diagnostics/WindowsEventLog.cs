/*
 * Configuration element for the Windows event log buffer. It extends the basic log buffer with a
 * list of event log data sources and applies all of it onto configuration.WindowsEventLog. It
 * repeats the log-level handling of BasicLogsBuffer against its own target. Then, if a dataSources
 * element is present, it clears the target's source list once per parse and adds each configured
 * key as a source string.
 */
using System.Collections.Generic;
using System.Configuration;
using Microsoft.WindowsAzure.Diagnostics;

namespace WelteLio.Utils.Diagnostics
{
    public class WindowsEventLog : BasicLogsBuffer
    {
        public const string DataSourcesProperty = "dataSources";

        [ConfigurationProperty(DataSourcesProperty, IsRequired = true)]
        public WindowsEventLogDataSource DataSources
        {
            get { return (WindowsEventLogDataSource) this[DataSourcesProperty]; }
            set { this[DataSourcesProperty] = value; }
        }

        public bool TryParseWindowsEventLog(DiagnosticMonitorConfiguration configuration, HashSet<object> clearedDataSources)
        {
            var applied = false;
            var windowsEventLogConfiguration = configuration.WindowsEventLog;

            if (TryProcessBufferConfigurationBase(windowsEventLogConfiguration)) applied = true;
            if (ScheduledTransferLogLevelFilter != null)
            {
                windowsEventLogConfiguration.ScheduledTransferLogLevelFilter = ScheduledTransferLogLevelFilter.GetValueOrDefault();
                applied = true;
            }

            // This is the same test as in DirectoriesBuffer. An absent, empty element keeps the
            // defaults, while a present but empty one clears them and then returns at the Count
            // check below.
            if (DataSources == null || DataSources.ElementInformation.Source == null && DataSources.Count == 0)
                return applied;

            if (!clearedDataSources.Contains(windowsEventLogConfiguration.DataSources))
            {
                windowsEventLogConfiguration.DataSources.Clear();
                clearedDataSources.Add(windowsEventLogConfiguration.DataSources);
            }

            if (DataSources.Count == 0)
                return applied;

            // Only the keys are used, and each becomes one entry in the monitor's event log source
            // list.
            foreach (var key in DataSources.AllKeys)
                windowsEventLogConfiguration.DataSources.Add(key);

            return true;
        }
    }
}
