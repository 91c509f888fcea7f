/*
 * Computes the next run of a job that fires once a day at a fixed local hour and minute, every
 * Interval days, and moves forward past skipped weekdays. GetNextScheduledTime builds today's time
 * and uses Guard to choose between today and Interval days later. CheckForSkipping then walks
 * ahead day by day to the first day that isn't skipped. The setters reject out-of-range values, so
 * every stored value can build a valid DateTime.
 */
using System;
using WelteLio.Scheduler.Resources;

namespace WelteLio.Scheduler
{
    public class DailySchedule : ExactScheduleBase
    {
        private int _interval = 1;
        private int _hour;
        private int _minute;
        private int _guard = 30;
        private WeekDaysToSkip _weekDaysToSkip;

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

        public int Hour
        {
            get { return _hour; }

            set
            {
                if (value < 0 || value > 23)
                {
                    throw new ArgumentOutOfRangeException();
                }

                _hour = value;
            }
        }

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

        /// <summary>
        /// Guard is the number of minutes before the scheduled time inside which today's run counts
        /// as too close and moves to the next interval; it must be less than one full day.
        /// </summary>
        public int Guard
        {
            get { return _guard; }

            set
            {
                if (value < 0 || value >= 24 * 60)
                {
                    throw new ArgumentOutOfRangeException();
                }

                _guard = value;
            }
        }

        public WeekDaysToSkip WeekDaysToSkip
        {
            get { return _weekDaysToSkip; }

            set
            {
                // Skipping all seven days would leave no day to run on, so this combination is
                // refused here.
                if (value == (WeekDaysToSkip.SkipSunday | WeekDaysToSkip.SkipMonday | WeekDaysToSkip.SkipTuesday |
                              WeekDaysToSkip.SkipWednesday | WeekDaysToSkip.SkipThursday | WeekDaysToSkip.SkipFriday |
                              WeekDaysToSkip.SkipSaturday))
                {
                    throw new ArgumentOutOfRangeException("value", value, Text.cannot_skip_whole_week);
                }

                _weekDaysToSkip = value;
            }
        }

        public override DateTime GetNextScheduledTime()
        {
            var now = GetCurrentLocalTime();

            var next = new DateTime(now.Year, now.Month, now.Day, Hour, Minute, 0, 0);

            // Example with Hour 9, Minute 0, Guard 30 and Interval 1: at 08:00, 08:00 < 08:30, so
            // today at 09:00 is chosen; at 08:45 or at 10:00 the result is tomorrow at 09:00.
            return CheckForSkipping(now < next.AddMinutes(-Guard) ? next : next.AddDays(Interval));
        }

        protected DateTime CheckForSkipping(DateTime input)
        {
            if (WeekDaysToSkip == WeekDaysToSkip.None)
            {
                return input;
            }

            // Seven steps reach every weekday once, and the time of day stays the same. With
            // SkipWeekend, a Saturday input moves to Sunday and then to Monday, which is returned.
            for (var i = 0; i < 7; ++i)
            {
                if (!IsSkipping((int)input.DayOfWeek))
                {
                    return input;
                }

                input = input.AddDays(1);
            }

            throw new SchedulerException(Text.cannot_skip_whole_week);
        }

        protected bool IsSkipping(int dayOfWeek)
        {
            return ((1 << dayOfWeek) & (int) WeekDaysToSkip) != 0;
        }
    }
}
