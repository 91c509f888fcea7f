/*
 * Computes the next run as the current hour at a fixed minute, moved Interval hours ahead;
 * Interval defaults to 4.
 */
using System;

namespace WelteLio.Scheduler
{
    public class HourlySchedule : ExactScheduleBase
    {
        public int Interval
        {
            get { return _interval; }

            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException();
                }

                _interval = value;
            }
        }
        private int _interval = 4;

        public int Minute
        {
            get { return _minute; }

            set
            {
                if (value < 0 || value > 59)
                {
                    throw new ArgumentOutOfRangeException();
                }

                _minute = value;
            }
        }
        private int _minute;

        public override DateTime GetNextScheduledTime()
        {
            var now = GetCurrentLocalTime();

            // Example: at 10:20 with Minute 5 and Interval 4, 10:05 plus 4 hours gives 14:05. The
            // result is the same whether or not this hour's minute has passed.
            var next = new DateTime(now.Year, now.Month, now.Day, now.Hour, Minute, 0, 0);

            return next.AddHours(Interval);
        }
    }
}
