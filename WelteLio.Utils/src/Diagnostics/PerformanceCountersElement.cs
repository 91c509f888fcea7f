/*
 * One performance counter entry in configuration: a required name, which the owning collection
 * uses as its key, and a required sample rate in seconds.
 */
using System.Configuration;

namespace WelteLio.Utils.Diagnostics
{
    public class PerformanceCountersElement : ConfigurationElement
    {
        const string NameProperty = "name";
        const string SampleRateInSecondsProperty = "sampleRateInSeconds";

        /// <summary>
        /// IsKey marks name as the element's identity attribute, matching the key that
        /// PerformanceCountersDataSource.GetElementKey returns.
        /// </summary>
        [ConfigurationProperty(NameProperty, IsKey = true, IsRequired = true)]
        public string Name
        {
            get { return (string) this[NameProperty]; }
            set { this[NameProperty] = value; }
        }

        [ConfigurationProperty(SampleRateInSecondsProperty, IsRequired = true)]
        public int SampleRateInSeconds
        {
            get { return (int) this[SampleRateInSecondsProperty]; }
            set { this[SampleRateInSecondsProperty] = value; }
        }
    }
}
