/*
 * Each flag equals 1 shifted left by that day's DayOfWeek number, which DailySchedule.IsSkipping
 * relies on.
 */
using System;

namespace WelteLio.Scheduler
{
    [Flags]
    public enum WeekDaysToSkip
    {
        None = 0,
        SkipSunday = 1,
        SkipMonday = 2,
        SkipTuesday = 4,
        SkipWednesday = 8,
        SkipThursday = 16,
        SkipFriday = 32,
        SkipSaturday = 64,
        SkipWeekend = SkipSunday | SkipSaturday
    }
}
