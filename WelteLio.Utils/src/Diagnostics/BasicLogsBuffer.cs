/*
 * Configuration element for a basic log buffer: the inherited buffer settings plus an optional
 * log-level filter, both applied onto a BasicLogsBufferConfiguration by TryParseBasicLogsBuffer.
 */
using System.Configuration;
using Microsoft.WindowsAzure.Diagnostics;

namespace WelteLio.Utils.Diagnostics
{
    public class BasicLogsBuffer : BufferConfigurationBase
    {
        const string ScheduledTransferLogLevelFilterProperty = "scheduledTransferLogLevelFilter";

        /// <summary>
        /// The property is nullable with a null default, so an omitted attribute leaves the
        /// target's filter unchanged rather than forcing a level.
        /// </summary>
        [ConfigurationProperty(ScheduledTransferLogLevelFilterProperty, IsRequired = false, DefaultValue = null)]
        public LogLevel? ScheduledTransferLogLevelFilter
        {
            get { return (LogLevel?) this[ScheduledTransferLogLevelFilterProperty]; }
            set { this[ScheduledTransferLogLevelFilterProperty] = value; }
        }

        public bool TryParseBasicLogsBuffer(BasicLogsBufferConfiguration configuration)
        {
            var applied = false;

            if (TryProcessBufferConfigurationBase(configuration)) applied = true;
            if (ScheduledTransferLogLevelFilter != null)
            {
                // Because of the null check above, GetValueOrDefault always yields the configured
                // level here.
                configuration.ScheduledTransferLogLevelFilter = ScheduledTransferLogLevelFilter.GetValueOrDefault();
                applied = true;
            }
            
            return applied;
        }
    }
}
