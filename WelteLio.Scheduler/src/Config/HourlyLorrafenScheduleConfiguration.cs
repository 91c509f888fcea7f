/*
 * Binds an hourly schedule's required interval and minute attributes from configuration and builds
 * an HourlySchedule from them. Both values go through HourlySchedule's setters in CreateSchedule,
 * so an interval below 1 or a minute outside 0–59 throws there.
 */
using System.Configuration;

namespace WelteLio.Scheduler.Config
{
    public class HourlyLorrafenScheduleConfiguration : ConfigurationElement, ILorrafenScheduleConfiguration
    {
        private const string IntervalProperty = "interval";
        private const string MinuteProperty = "minute";

        [ConfigurationProperty(IntervalProperty, IsRequired = true)]
        public int Interval
        {
            get { return (int)this[IntervalProperty]; }
            set { this[IntervalProperty] = value; }
        }

        [ConfigurationProperty(MinuteProperty, IsRequired = true)]
        public int Minute
        {
            get { return (int)this[MinuteProperty]; }
            set { this[MinuteProperty] = value; }
        }

        public ILorrafenSchedule CreateSchedule()
        {
            return new HourlySchedule
            {
                Interval = Interval,
                Minute = Minute,
            };
        }
    }
}
