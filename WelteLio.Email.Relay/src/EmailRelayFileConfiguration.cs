/*
 * Maps the relay's section of the application configuration file to typed properties through
 * System.Configuration. The three schedule elements are required. The dequeue count, throttles,
 * invisibility time and error queue are optional, and the defaults for the dequeue count and
 * throttles match those in the EmailRelayConfig constructor.
 * EmailRelayConfig.ConfigureQueuesFromFile loads a section through GetSection, builds schedules
 * from its elements and copies the other values.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using WelteLio.Messaging.Config;
using WelteLio.Scheduler.Config;
using JalneBex.Utils;

namespace WelteLio.Email.Relay
{
    public class EmailRelayFileConfiguration : ConfigurationSection
    {
        /// <summary>
        /// Section name used by GetDefaultSection and by the parameterless ConfigureQueuesFromFile.
        /// </summary>
        public const string DefaultSectionName = "emailRelay";
        /// <summary>
        /// Element and attribute names as written in the file; each is used in both the attribute
        /// and the indexer, so renaming one changes the file format.
        /// </summary>
        private const string ImmediateQueueScheduleProperty = "immediateQueueSchedule";
        private const string LazyQueueScheduleProperty = "lazyQueueSchedule";
        private const string VeryLazyQueueScheduleProperty = "veryLazyQueueSchedule";
        private const string MaximumOperationalDequeueCountProperty = "maximumOperationalDequeueCount";
        private const string ImmediateQueueConcurrencyThrottleProperty = "immediateQueueConcurrencyThrottle";
        private const string LazyQueueConcurrencyThrottleProperty = "lazyQueueConcurrencyThrottle";
        private const string VeryLazyQueueConcurrencyThrottleProperty = "veryLazyQueueConcurrencyThrottle";
        private const string MessageInvisibleTimeProperty = "messageInvisibleTime";
        private const string ErrorQueueProperty = "errorQueue";
        
        /// <summary>
        /// Required: System.Configuration reports an error when this element is missing from the
        /// section.
        /// </summary>
        [ConfigurationProperty(ImmediateQueueScheduleProperty, IsRequired = true)]
        public RegularQueueScheduleConfiguration ImmediateQueueSchedule
        {
            get { return (RegularQueueScheduleConfiguration) base[ImmediateQueueScheduleProperty]; }
            set { base[ImmediateQueueScheduleProperty] = value; }
        }

        /// <summary>
        /// Read as an hourly schedule element; EmailRelayConfig turns it into the lazy queue's
        /// schedule through CreateSchedule.
        /// </summary>
        [ConfigurationProperty(LazyQueueScheduleProperty, IsRequired = true)]
        public HourlyLorrafenScheduleConfiguration LazyQueueSchedule
        {
            get { return (HourlyLorrafenScheduleConfiguration) base[LazyQueueScheduleProperty]; }
            set { base[LazyQueueScheduleProperty] = value; }
        }

        [ConfigurationProperty(VeryLazyQueueScheduleProperty, IsRequired = true)]
        public DailyLorrafenScheduleConfiguration VeryLazyQueueSchedule
        {
            get { return (DailyLorrafenScheduleConfiguration) base[VeryLazyQueueScheduleProperty]; }
            set { base[VeryLazyQueueScheduleProperty] = value; }
        }

        /// <summary>
        /// Optional; when the file omits it, it reads as 3, the same as the code default.
        /// </summary>
        [ConfigurationProperty(MaximumOperationalDequeueCountProperty, IsRequired = false, DefaultValue = 3)]
        public int MaximumOperationalDequeueCount
        {
            get { return (int) base[MaximumOperationalDequeueCountProperty]; }
            set { base[MaximumOperationalDequeueCountProperty] = value; }
        }

        /// <summary>
        /// Throttle defaults 5, 3 and 3 match those the EmailRelayConfig constructor sets.
        /// </summary>
        [ConfigurationProperty(ImmediateQueueConcurrencyThrottleProperty, IsRequired = false, DefaultValue = 5)]
        public int ImmediateQueueConcurrencyThrottle
        {
            get { return (int) base[ImmediateQueueConcurrencyThrottleProperty]; }
            set { base[ImmediateQueueConcurrencyThrottleProperty] = value; }
        }

        [ConfigurationProperty(LazyQueueConcurrencyThrottleProperty, IsRequired = false, DefaultValue = 3)]
        public int LazyQueueConcurrencyThrottle
        {
            get { return (int) base[LazyQueueConcurrencyThrottleProperty]; }
            set { base[LazyQueueConcurrencyThrottleProperty] = value; }
        }

        [ConfigurationProperty(VeryLazyQueueConcurrencyThrottleProperty, IsRequired = false, DefaultValue = 3)]
        public int VeryLazyQueueConcurrencyThrottle
        {
            get { return (int) base[VeryLazyQueueConcurrencyThrottleProperty]; }
            set { base[VeryLazyQueueConcurrencyThrottleProperty] = value; }
        }

        /// <summary>
        /// PositiveTimeSpanTypeConverter turns this default string into a TimeSpan, just as it does
        /// for values written in the file.
        /// </summary>
        [ConfigurationProperty(MessageInvisibleTimeProperty, IsRequired = false, DefaultValue = "3600000")]
        [TypeConverter(typeof (PositiveTimeSpanTypeConverter))]
        public TimeSpan MessageInvisibleTime
        {
            get { return (TimeSpan) base[MessageInvisibleTimeProperty]; }
            set { base[MessageInvisibleTimeProperty] = value; }
        }

        /// <summary>
        /// Has no default; EmailRelayConfig treats a null or blank value as no error queue.
        /// </summary>
        [ConfigurationProperty(ErrorQueueProperty, IsRequired = false)]
        public string ErrorQueue
        {
            get { return (string) base[ErrorQueueProperty]; }
            set { base[ErrorQueueProperty] = value; }
        }

        public static EmailRelayFileConfiguration GetDefaultSection()
        {
            return GetSection(DefaultSectionName);
        }

        /// <summary>
        /// Looks the section up through DefaultConfigurationManager; the as cast gives null when
        /// the section is missing or of another type, so callers must check the result.
        /// </summary>
        public static EmailRelayFileConfiguration GetSection(string sectionName)
        {
            return DefaultConfigurationManager.Default.GetSection(sectionName) as EmailRelayFileConfiguration;
        }
    }
}
