/*
 * One lease row per schedule, naming the tenant that last took the lease and the time that lease
 * ends.
 */
using System;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Scheduler.Providers
{
    public class SchedulerLeaseEntity : SimpleEntity
    {
        [Obsolete("This constructor should not be used. It is left public for compatibility with TableServiceContext only. Use parametrised constructor instead")]
        public SchedulerLeaseEntity()
        {
        }

        public SchedulerLeaseEntity(string scheduleName) : base(scheduleName, string.Empty)
        {
        }

        public string LastTenant { get; set; }

        /// <summary>
        /// This is nullable; a null expiry lets any tenant take the lease.
        /// </summary>
        public DateTime? ExpiringAt { get; set; }
    }
}
