/*
 * Holds a per-schedule lease record: the schedule name is passed to the base entity, and the
 * tenant and an optional expiry time are stored alongside it.
 */
namespace WelteLio.Scheduler.Providers
{
    using System;
    using JalneBex.Storage.DataServicesUtils;

    public class ScheduleLeaseEntity : SimpleEntity
    {
        [Obsolete("This constructor should not be used. It is left public for compatibility with TableServiceContext only. Use parametrised constructor instead")]
        public ScheduleLeaseEntity()
        {
        }

        public ScheduleLeaseEntity(string scheduleName)
            : base(scheduleName, string.Empty)
        {
        }

        public string Tenant { get; set; }

        /// <summary>
        /// Nullable, so a lease may carry no expiry time.
        /// </summary>
        public DateTime? ExpiringAt { get; set; }
    }
}
