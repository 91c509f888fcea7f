/*
 * Binds a configuration section that holds Windows Azure Diagnostics settings and copies whatever
 * that section sets onto a DiagnosticMonitorConfiguration. Parse is the entry point. It first
 * applies the section's own quota and poll interval. It then hands each present child element
 * (performance counters, two basic log buffers, the event log and directories) the matching part
 * of the monitor configuration. The shared clearedDataSources set is passed through so that each
 * data-source list is wiped only once, even when several sections are combined. Each step reports
 * whether it changed anything, and Parse ORs those results into one flag.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.CompilerServices;
using JalneBex.Utils;
using Microsoft.WindowsAzure.Diagnostics;

namespace WelteLio.Utils.Diagnostics
{
    public class AzureDiagnostics : ConfigurationSection
    {
        /// <summary>
        /// These strings are the attribute and element names that configuration files must use.
        /// Changing one changes what every existing file has to spell.
        /// </summary>
        const string OverallQuotaInMbProperty = "overallQuotaInMb";
        const string DiagnosticsConfigurationChangePollIntervalInMinutesProperty = "diagnosticsConfigurationChangePollInterval";
        const string PerformanceCountersProperty = "performanceCounters";
        const string DiagnosticInfrastructureLogsProperty = "diagnosticInfrastructureLogs";
        const string LogsProperty = "logs";
        const string WindowsEventLogProperty = "windowsEventLog";
        const string DirectoriesProperty = "directories";

        /// <summary>
        /// The default of -1 marks the quota as unset. TryParseSectionInfo copies the value only
        /// when it is zero or more, so 0 is a real value and is applied.
        /// </summary>
        [ConfigurationProperty(OverallQuotaInMbProperty, IsRequired = false, DefaultValue = -1)]
        public int OverallQuotaInMb
        {
            get { return (int) this[OverallQuotaInMbProperty]; }
            set { this[OverallQuotaInMbProperty] = value; }
        }

        [ConfigurationProperty(DiagnosticsConfigurationChangePollIntervalInMinutesProperty, IsRequired = false, DefaultValue = -1)]
        public int DiagnosticsConfigurationChangePollIntervalInMinutes
        {
            get { return (int) this[DiagnosticsConfigurationChangePollIntervalInMinutesProperty]; }
            set { this[DiagnosticsConfigurationChangePollIntervalInMinutesProperty] = value; }
        }

        [ConfigurationProperty(PerformanceCountersProperty, IsRequired = false)]
        public PerformanceCounters PerformanceCounters
        {
            get { return (PerformanceCounters) this[PerformanceCountersProperty]; }
            set { this[PerformanceCountersProperty] = value; }
        }

        [ConfigurationProperty(DiagnosticInfrastructureLogsProperty, IsRequired = false)]
        public BasicLogsBuffer DiagnosticInfrastructureLogs
        {
            get { return (BasicLogsBuffer) this[DiagnosticInfrastructureLogsProperty]; }
            set { this[DiagnosticInfrastructureLogsProperty] = value; }
        }

        [ConfigurationProperty(LogsProperty, IsRequired = false)]
        public BasicLogsBuffer Logs
        {
            get { return (BasicLogsBuffer) this[LogsProperty]; }
            set { this[LogsProperty] = value; }
        }

        [ConfigurationProperty(WindowsEventLogProperty, IsRequired = false)]
        public WindowsEventLog WindowsEventLog
        {
            get { return (WindowsEventLog) this[WindowsEventLogProperty]; }
            set { this[WindowsEventLogProperty] = value; }
        }

        [ConfigurationProperty(DirectoriesProperty, IsRequired = false)]
        public DirectoriesBuffer Directories
        {
            get { return (DirectoriesBuffer) this[DirectoriesProperty]; }
            set { this[DirectoriesProperty] = value; }
        }

        /// <summary>
        /// The section is looked up through DefaultConfigurationManager.Default. Because of the as
        /// cast, null comes back both when no section has that name and when the section has
        /// another type.
        /// </summary>
        public static AzureDiagnostics GetSection(string sectionName)
        {
            return DefaultConfigurationManager.Default.GetSection(sectionName) as AzureDiagnostics;
        }

        public bool Parse(DiagnosticMonitorConfiguration configuration, HashSet<object> clearedDataSources)
        {
            // Each step is a separate if, so every part runs even after an earlier one returned
            // true. A false from one part never stops the others.
            var applied = false;

            if (TryParseSectionInfo(configuration)) applied = true;
            if (PerformanceCounters != null && PerformanceCounters.TryParsePerformanceCounters(configuration, clearedDataSources)) applied = true;
            if (DiagnosticInfrastructureLogs != null && DiagnosticInfrastructureLogs.TryParseBasicLogsBuffer(configuration.DiagnosticInfrastructureLogs)) applied = true;
            if (Logs != null && Logs.TryParseBasicLogsBuffer(configuration.Logs)) applied = true;
            if (WindowsEventLog != null && WindowsEventLog.TryParseWindowsEventLog(configuration, clearedDataSources)) applied = true;
            if (Directories != null && Directories.TryParseDirectories(configuration, clearedDataSources)) applied = true;
            
            return applied;
        }

        public bool TryParseSectionInfo(DiagnosticMonitorConfiguration configuration)
        {
            var applied = false;

            if (OverallQuotaInMb >= 0)
            {
                configuration.OverallQuotaInMB = OverallQuotaInMb; 
                applied = true;
            }
            // For example, a value of 5 becomes a five-minute ConfigurationChangePollInterval. The
            // default -1 leaves the monitor's existing interval untouched.
            if (DiagnosticsConfigurationChangePollIntervalInMinutes >= 0)
            {
                configuration.ConfigurationChangePollInterval = global::System.TimeSpan.FromMinutes(DiagnosticsConfigurationChangePollIntervalInMinutes);
                applied = true;
            }

            return applied;
        }
    }
}
