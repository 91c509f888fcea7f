/*
 * One stored next-run row per schedule: the schedule name keys the row, and NextTime holds the
 * stored value.
 */
using System;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Scheduler.Providers
{
    public class NextTimeScheduleEntity : SimpleEntity
    {
        [Obsolete("This constructor should not be used. It is left public for compatibility with TableServiceContext only. Use parametrised constructor instead")]
        public NextTimeScheduleEntity()
        {
        }

        /// <summary>
        /// Sets the keys that the ReadEntity query matches on.
        /// </summary>
        public NextTimeScheduleEntity(string scheduleName) : base(scheduleName, string.Empty)
        {
        }

        public DateTime NextTime { get; set; }
    }
}
