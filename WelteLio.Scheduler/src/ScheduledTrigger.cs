/*
 * Runs one named job on its own thread: the schedule decides when it runs, and the lease provider
 * lets just one tenant run each occurrence. Run starts the schedule, then loops until Stop is set.
 * Each pass takes a lease that lasts until 15 minutes before the next time, calls Do if the lease
 * was won, then blocks in the schedule until the next time. Failures within a pass are logged and
 * the loop continues, except when the wait fails twice in a row.
 */
using System;
using WelteLio.Scheduler.Providers;
using WelteLio.Scheduler.Resources;
using WelteLio.Utils;
using NLog;

namespace WelteLio.Scheduler
{
    public abstract class ScheduledTrigger
    {
        protected static readonly Logger Log = LogHelper.GetCurrentAssemblyLogger();

        protected ScheduledTrigger(string name)
        {
            Name = name;
        }

        public IExactSchedule Schedule { get; set; }

        public string Name { get; private set; }

        public IScheduleLeaseProvider LeaseProvider
        {
            // Without an explicit provider, every trigger shares one Azure lease provider, created
            // on first use.
            get { return _leaseProvider ?? NestedLeaseProvider.NestedValue; }
            set { _leaseProvider = value; }
        }

        private IScheduleLeaseProvider _leaseProvider;

        private static class NestedLeaseProvider
        {
            static NestedLeaseProvider()
            {
                NestedValue = new AzureScheduleLeaseProvider();
            }

            internal static IScheduleLeaseProvider NestedValue { get; private set; }
        }

        public bool Stop
        {
            get { return _stop; }
            set { _stop = value; }
        }

        /// <summary>
        /// The field is volatile so that a Stop set from another thread is seen. It is checked only
        /// between passes, so a trigger waiting on its schedule stops only after that wait ends.
        /// </summary>
        private volatile bool _stop;

        /// <summary>
        /// Example: at 09:00, a next time of 09:45 is returned unchanged, while a next time of
        /// 09:05 becomes 09:15.
        /// </summary>
        public virtual DateTime ValidateNextTime(DateTime now, DateTime next)
        {
            // be at least 15 minutes in the future
            if (next - now < TimeSpan.FromMinutes(15.0))
            {
                return now.AddMinutes(15.0);
            }

            return next;
        }

        protected internal void Run()
        {
            // OnStarting waits until the stored first time and returns the time after it, so the
            // first pass below runs the occurrence just reached.
            var next = Schedule.OnStarting(Name);

            var tenant = GetTenantName();

            while (!Stop)
            {
                try
                {
                    var now = Schedule.GetCurrentLocalTime();

                    // The lease ends 15 minutes before the next run, but never less than 15
                    // minutes after now.
                    next = ValidateNextTime(now, next.AddMinutes(-15.0));

                    if (LeaseProvider.TryLeasing(Name, tenant, now, next))
                    {
                        Log.Info(Text.about_call_scheduled_task, tenant, Name);

                        TryCallDo();
                    }
                    else
                    {
                        Log.Info(Text.couldnt_aquire_lease, Name, tenant);
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorException(string.Empty, ex);
                }

                // This sits outside the try above, so a failed lease attempt still waits for the
                // next time instead of retrying at once.
                try
                {
                    next = DelayUntilNextTime();
                }
                catch (Exception ex)
                {
                    // A second failure in a row ends this trigger; thrown from the thread it would
                    // end the whole process.
                    Log.ErrorException(string.Empty, ex);
                    return;
                }
            }
        }

        protected abstract void Do();

        protected void TryCallDo()
        {
            try
            {
                Do();
            }
            catch (Exception ex)
            {
                Log.ErrorException(string.Empty, ex);
            }
        }

        protected virtual DateTime DelayUntilNextTime()
        {
            try
            {
                return Schedule.DelayUntilNextTime();
            }
            catch (Exception ex)
            {
                Log.ErrorException(string.Empty, ex);

                // One retry after a logged failure; a second failure is thrown to Run, which ends.
                return Schedule.DelayUntilNextTime();
            }
        }

        protected virtual string GetTenantName()
        {
            return DefaultRoleEnvironmentProvider.Default.CurrentRoleInstance.Id;
        }
    }
}
