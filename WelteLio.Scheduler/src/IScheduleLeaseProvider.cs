/*
 * Tries to claim a named schedule for a tenant until expiringAt.
 */
using System;

namespace WelteLio.Scheduler
{
    public interface IScheduleLeaseProvider
    {
        bool TryLeasing(string scheduleName, string tenant, DateTime now, DateTime expiringAt);
    }
}
