/*
 * Start and wait steps that a trigger calls to reach each run.
 */
using System;

namespace WelteLio.Scheduler
{
    public interface ILorrafenSchedule
    {
        DateTime OnStarting(string scheduleName);

        DateTime DelayUntilNextTime();
    }
}
