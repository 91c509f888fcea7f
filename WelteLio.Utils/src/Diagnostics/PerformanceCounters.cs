/*
 * Configuration element for performance counters that writes its buffer settings and its declared
 * counters onto an Azure DiagnosticMonitorConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Microsoft.WindowsAzure.Diagnostics;
using WelteLio.Utils.Resources;

namespace WelteLio.Utils.Diagnostics
{
    public class PerformanceCounters : BufferConfigurationBase
    {
        public const string DataSourcesProperty = "dataSources";

        [ConfigurationProperty(DataSourcesProperty, IsRequired = true)]
        public PerformanceCountersDataSource DataSources
        {
            get { return (PerformanceCountersDataSource) this[DataSourcesProperty]; }
            set { this[DataSourcesProperty] = value; }
        }

        /// <summary>
        /// clearedDataSources is shared across calls, so each target DataSources list is emptied at
        /// most once. Later elements that write to the same list then append to it instead of
        /// wiping earlier entries. Returns true when buffer settings or counters were applied.
        /// </summary>
        public bool TryParsePerformanceCounters(DiagnosticMonitorConfiguration configuration, HashSet<object> clearedDataSources)
        {
            var hasChange = false;

            var performanceCounters = configuration.PerformanceCounters;

            if (TryProcessBufferConfigurationBase(performanceCounters))
                hasChange = true;

            if(DataSources == null || (DataSources.ElementInformation.Source == null && DataSources.Count == 0)) // elements not declared
                return hasChange;

            if (!clearedDataSources.Contains(performanceCounters.DataSources))
            {
                performanceCounters.DataSources.Clear();
                clearedDataSources.Add(performanceCounters.DataSources);
            }

            // A dataSources element that is declared but empty has still cleared the existing
            // counters above, so no counters remain configured.
            if (DataSources.Count == 0)
                return hasChange;

            // Each key is a counter specifier, and its SampleRateInSeconds becomes the sample
            // rate. For example, 30 gives a TimeSpan of thirty seconds.
            foreach (var counterSpecifier in DataSources.AllKeys)
            {
                performanceCounters.DataSources.Add(new PerformanceCounterConfiguration
                {
                    CounterSpecifier = counterSpecifier,
                    SampleRate = TimeSpan.FromSeconds(DataSources[counterSpecifier].SampleRateInSeconds)
                });
            }

            return true;
        }

    }
}
