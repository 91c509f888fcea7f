/*
 * Binds a daily schedule's settings from configuration attributes and turns them into a
 * DailySchedule. The hour and interval attributes are required, minute defaults to 0, guard
 * defaults to 30, and the skipped weekdays are optional. CreateSchedule passes each value through
 * DailySchedule's setters, so an out-of-range setting throws ArgumentOutOfRangeException when the
 * schedule is built, not when the configuration is read.
 */
using System.Configuration;

namespace WelteLio.Scheduler.Config
{
    public class DailyLorrafenScheduleConfiguration : ConfigurationElement, ILorrafenScheduleConfiguration
    {
        private const string IntervalProperty = "interval";
        private const string HourProperty = "hour";
        private const string MinuteProperty = "minute";
        private const string GuardProperty = "guard";
        private const string WeekDaysToSkipProperty = "weekDaysToSkip";

        /// <summary>
        /// The attribute names come from the constants above, so renaming a constant changes the
        /// attribute name that configuration files must use.
        /// </summary>
        [ConfigurationProperty(IntervalProperty, IsRequired = true)]
        public int Interval
        {
            get { return (int)this[IntervalProperty]; }
            set { this[IntervalProperty] = value; }
        }

        [ConfigurationProperty(HourProperty, IsRequired = true)]
        public int Hour
        {
            get { return (int)this[HourProperty]; }
            set { this[HourProperty] = value; }
        }

        [ConfigurationProperty(MinuteProperty, IsRequired = false, DefaultValue = 0)]
        public int Minute
        {
            get { return (int)this[MinuteProperty]; }
            set { this[MinuteProperty] = value; }
        }

        [ConfigurationProperty(GuardProperty, IsRequired = false, DefaultValue = 30)]
        public int Guard
        {
            get { return (int)this[GuardProperty]; }
            set { this[GuardProperty] = value; }
        }

        [ConfigurationProperty(WeekDaysToSkipProperty, IsRequired = false)]
        public WeekDaysToSkip WeekDaysToSkip
        {
            get { return (WeekDaysToSkip)this[WeekDaysToSkipProperty]; }
            set { this[WeekDaysToSkipProperty] = value; }
        }

        /// <summary>
        /// Each call builds a new schedule from the element's current values; changes to the
        /// element after the call don't reach a schedule already built.
        /// </summary>
        public ILorrafenSchedule CreateSchedule()
        {
            return new DailySchedule
            {
                Interval = Interval,
                Hour = Hour,
                Minute = Minute,
                Guard = Guard,
                WeekDaysToSkip = WeekDaysToSkip,
            };
        }
    }
}
