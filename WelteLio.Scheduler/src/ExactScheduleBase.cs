/*
 * Base for schedules that block the calling thread until a stored next time arrives, then compute
 * and store the time after it. CheckScheduledTime loads NextTime from the schedule context once
 * and polls the clock every PollingTimeout until that time is reached. It then asks the subclass
 * for the following time and writes it back under ScheduleName. OnStarting must run first, because
 * it sets the name that every context read and write uses.
 */
using System;
using System.Threading;
using WelteLio.Scheduler.Providers;

namespace WelteLio.Scheduler
{
    public abstract class ExactScheduleBase : IExactSchedule
    {
        static ExactScheduleBase()
        {
            DefaultTimeZone = TimeZoneInfo.Utc;
        }

        protected ExactScheduleBase()
        {
            PollingTimeout = TimeSpan.FromSeconds(5.0);
        }

        public static TimeZoneInfo DefaultTimeZone { get; set; }

        public TimeZoneInfo TimeZone
        {
            // An instance with no time zone of its own follows DefaultTimeZone, which starts as
            // UTC, so changing the static value moves all such instances.
            get { return _timeZone ?? DefaultTimeZone; }
            set { _timeZone = value; }
        }
        private TimeZoneInfo _timeZone;

        public ILorrafenScheduleContext ScheduleContext
        {
            get
            {
                // The fallback context is created on first use and shared by every instance that
                // has no context of its own.
                return _scheduleContext ?? NestedScheduleContext.Nested;
            }

            set { _scheduleContext = value; }
        }
        private ILorrafenScheduleContext _scheduleContext;

        private static class NestedScheduleContext
        {
            static NestedScheduleContext()
            {
                Nested = new AzureScheduleContext();
            }

            internal static ILorrafenScheduleContext Nested { get; private set; }
        }

        public string ScheduleName { get; private set; }

        public TimeSpan PollingTimeout { get; set; }

        public virtual DateTime GetCurrentLocalTime()
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZone);
        }

        public DateTime? NextTime { get; protected set; }

        public DateTime OnStarting(string scheduleName)
        {
            ScheduleName = scheduleName;

            return CheckScheduledTime();
        }

        public DateTime DelayUntilNextTime()
        {
            return CheckScheduledTime();
        }

        public abstract DateTime GetNextScheduledTime();

        protected DateTime CheckScheduledTime()
        {
            if (!NextTime.HasValue)
            {
                ReadNextScheduledTime();
            }

            // The loop ends only when local time reaches NextTime, so a stored time far in the
            // future keeps the thread sleeping until then.
            while (GetCurrentLocalTime() < NextTime.Value)
            {
                Thread.Sleep(PollingTimeout);
            }

            NextTime = GetNextScheduledTime();

            ScheduleContext.UpdateNextScheduledTime(ScheduleName, NextTime.Value);

            return NextTime.Value;
        }

        protected void ReadNextScheduledTime()
        {
            var nextTime = ScheduleContext.ReadNextScheduledTime(ScheduleName);

            // With no stored time, the schedule computes one and saves it, so later reads for this
            // name return that same time.
            if (nextTime == null)
            {
                NextTime = GetNextScheduledTime();

                ScheduleContext.UpdateNextScheduledTime(ScheduleName, NextTime.Value);
            }
            else
            {
                NextTime = nextTime;
            }
        }
    }
}
