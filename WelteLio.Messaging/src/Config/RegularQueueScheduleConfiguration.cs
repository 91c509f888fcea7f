/*
 * Reads three required polling time spans from configuration and turns them into a
 * RegularQueueSchedule. Each property is stored in the base element under its attribute name and
 * converted through PositiveTimeSpanTypeConverter. The three values are the initial poll interval,
 * the increment added to it, and the longest wait while the queue is idle. CreateSchedule is how
 * these configured values reach the queue service.
 */
using WelteLio.Messaging.Core;
using WelteLio.Scheduler;
using WelteLio.Scheduler.Config;
using System;
using System.ComponentModel;
using System.Configuration;
using JalneBex.Utils;

namespace WelteLio.Messaging.Config
{
    public class RegularQueueScheduleConfiguration : ConfigurationElement, ILorrafenScheduleConfiguration
    {
        private const string InitialPollIntervalProperty = "initialPollInterval";
        private const string PollIntervalIncrementProperty = "pollIntervalIncrement";
        private const string MaximumWaitTimeWhenIdleProperty = "maximumWaitTimeWhenIdle";

        [ConfigurationProperty(InitialPollIntervalProperty, IsRequired = true), TypeConverter(typeof(PositiveTimeSpanTypeConverter))]
        public TimeSpan InitialPollInterval
        {
            get { return (TimeSpan)base[InitialPollIntervalProperty]; }
            set { base[InitialPollIntervalProperty] = value; }
        }

        [ConfigurationProperty(PollIntervalIncrementProperty, IsRequired = true), TypeConverter(typeof(PositiveTimeSpanTypeConverter))]
        public TimeSpan PollIntervalIncrement
        {
            get { return (TimeSpan)base[PollIntervalIncrementProperty]; }
            set { base[PollIntervalIncrementProperty] = value; }
        }

        [ConfigurationProperty(MaximumWaitTimeWhenIdleProperty, IsRequired = true), TypeConverter(typeof(PositiveTimeSpanTypeConverter))]
        public TimeSpan MaximumWaitTimeWhenIdle
        {
            get { return (TimeSpan)base[MaximumWaitTimeWhenIdleProperty]; }
            set { base[MaximumWaitTimeWhenIdleProperty] = value; }
        }

        /// <summary>
        /// Copies the current values into a new schedule on every call, so a schedule that was
        /// already created does not follow later changes to this element.
        /// </summary>
        public ILorrafenSchedule CreateSchedule()
        {
            return new RegularQueueSchedule
                {
                    InitialPollInterval = InitialPollInterval,
                    PollIntervalIncrement = PollIntervalIncrement,
                    MaximumWaitTimeWhenIdle = MaximumWaitTimeWhenIdle
                };
        }
    }
}
