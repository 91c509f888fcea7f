/*
 * Configuration element with the two optional buffer settings shared by diagnostic data sources,
 * and the code that copies them onto an Azure DiagnosticDataBufferConfiguration.
 */
using System;
using System.Configuration;
using Microsoft.WindowsAzure.Diagnostics;

namespace WelteLio.Utils.Diagnostics
{
    public class BufferConfigurationBase : ConfigurationElement
    {
        private const string BufferQuotaInMbProperty = "bufferQuotaInMb";
        private const string ScheduledTransferPeriodInMinutesProperty = "scheduledTransferPeriodInMinutes";

        /// <summary>
        /// The default of -1 marks the setting as absent. Any value of zero or more is applied.
        /// </summary>
        [ConfigurationProperty(BufferQuotaInMbProperty, IsRequired = false, DefaultValue = -1)]
        public int BufferQuotaInMb
        {
            get { return (int) this[BufferQuotaInMbProperty]; }
            set { this[BufferQuotaInMbProperty] = value; }
        }

        [ConfigurationProperty(ScheduledTransferPeriodInMinutesProperty, IsRequired = false, DefaultValue = -1)]
        public int ScheduledTransferPeriodInMinutes
        {
            get { return (int)this[ScheduledTransferPeriodInMinutesProperty]; }
            set { this[ScheduledTransferPeriodInMinutesProperty] = value; }
        }

        /// <summary>
        /// Overwrites only the settings that are non-negative and returns true if at least one was
        /// written. For example, bufferQuotaInMb=0 with the period left at -1 sets BufferQuotaInMB
        /// to 0, keeps the existing transfer period and returns true. A period of 5 would become a
        /// TimeSpan of five minutes.
        /// </summary>
        public bool TryProcessBufferConfigurationBase(DiagnosticDataBufferConfiguration configuration)
        {
            var hasChange = false;

            if (BufferQuotaInMb >= 0)
            {
                configuration.BufferQuotaInMB = BufferQuotaInMb;
                hasChange = true;
            }

            if (ScheduledTransferPeriodInMinutes >= 0)
            {
                configuration.ScheduledTransferPeriod = TimeSpan.FromMinutes(ScheduledTransferPeriodInMinutes);
                hasChange = true;
            }

            return hasChange;
        }
    }
}
