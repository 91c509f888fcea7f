/*
 * Configuration element for the diagnostics directories buffer: inherited buffer settings plus a
 * list of directory data sources, applied onto configuration.Directories. A dataSources element
 * that is present in the file replaces the monitor's directory list. The list is cleared once per
 * parse, and then each listed directory is appended.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Microsoft.WindowsAzure.Diagnostics;

namespace WelteLio.Utils.Diagnostics
{
    public class DirectoriesBuffer : BufferConfigurationBase
    {
        public const string DataSourcesProperty = "dataSources";

        [ConfigurationProperty(DataSourcesProperty, IsRequired = true)]
        public DirectoriesBufferDataSource DataSources
        {
            get { return (DirectoriesBufferDataSource) this[DataSourcesProperty]; }
            set { this[DataSourcesProperty] = value; }
        }

        public bool TryParseDirectories(DiagnosticMonitorConfiguration configuration, HashSet<object> clearedDataSources)
        {
            var applied = false;
            var windowsEventLogConfiguration = configuration.Directories;

            if (TryProcessBufferConfigurationBase(windowsEventLogConfiguration)) applied = true;

            // && binds tighter than ||, so the list is left alone when DataSources is null, or
            // when it has no configuration source and is empty. An explicit empty dataSources
            // element still goes on to clear the list.
            if (DataSources == null || DataSources.ElementInformation.Source == null && DataSources.Count == 0)
                return applied;

            // The set is keyed by the list instance. When two sections both list directories, the
            // first clears the list and adds its entries, and the second only adds, so both sets
            // of entries survive.
            if (!clearedDataSources.Contains(windowsEventLogConfiguration.DataSources))
            {
                windowsEventLogConfiguration.DataSources.Clear();
                clearedDataSources.Add(windowsEventLogConfiguration.DataSources);
            }

            // An explicit but empty element ends here, after the clear, with the list left empty.
            if (DataSources.Count == 0)
                return applied;

            // Each element is copied into a new DirectoryConfiguration in key order, with
            // Container, quota and Path taken across as they are.
            foreach (var directoriesBufferElement in DataSources.AllKeys.Select(key => DataSources[key]))
                windowsEventLogConfiguration.DataSources.Add(new DirectoryConfiguration
                {
                    Container = directoriesBufferElement.Container,
                    DirectoryQuotaInMB = directoriesBufferElement.DirectoryQuotaInMb,
                    Path = directoriesBufferElement.Path,
                });

            return true;
        }
    }
}
