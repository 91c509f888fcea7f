/*
 * A schedule that also reports its current local time to callers.
 */
using System;

namespace WelteLio.Scheduler
{
    public interface IExactSchedule : ILorrafenSchedule
    {
        DateTime GetCurrentLocalTime();
    }
}
