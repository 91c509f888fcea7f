/*
 * Stores each named schedule's next run time; a null read means nothing is stored.
 */
using System;

namespace WelteLio.Scheduler
{
    public interface ILorrafenScheduleContext
    {
        void UpdateNextScheduledTime(string scheduleName, DateTime nextScheduledTime);

        DateTime? ReadNextScheduledTime(string scheduleName);
    }
}
