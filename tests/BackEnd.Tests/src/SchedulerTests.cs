/*
 * Runs scheduler triggers against next-run times and leases kept in storage. Each test uses a new
 * job name, seeds or leaves empty its stored next time, starts a SchedulerService, and waits to
 * see whether the action or message fires. Finish shuts the service down so that later tests do
 * not run alongside live trigger threads.
 */
using System;
using System.Threading;
using WelteLio.Messaging;
using WelteLio.Scheduler;
using WelteLio.Scheduler.Providers;
using WelteLio.Storage;
using Xunit;

namespace BackEnd.Tests
{
    [QueueName("testscheduled")]
    public class TickMessage : MessageBase
    {
    }

    public class SchedulerTests
    {
        /// <summary>
        /// A fixed UTC+14 zone with no daylight rules, applied to the schedules by Finish.
        /// </summary>
        private static readonly TimeZoneInfo FourteenHoursAhead = TimeZoneInfo.CreateCustomTimeZone("ahead", TimeSpan.FromHours(14), "ahead", "ahead");

        private static string NewName()
        {
            return "job" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Stops the triggers; moving the schedules' clock ahead ends their wait for the next time.
        /// </summary>
        private static void Finish(SchedulerService scheduler)
        {
            // Stop is called again after the zones change, once the triggers have left their wait.
            scheduler.Stop();
            foreach (var trigger in scheduler.Triggers)
                ((ExactScheduleBase)trigger.Schedule).TimeZone = FourteenHoursAhead;
            scheduler.Stop();
        }

        [Fact]
        public void DueActionRunsUnderItsLeaseAndTheNextTimeIsKept()
        {
            var name = NewName();
            // Seeding the next time one minute in the past makes the trigger due on its first
            // poll.
            new AzureScheduleContext().UpdateNextScheduledTime(name, DateTime.UtcNow.AddMinutes(-1));
            var ran = new ManualResetEvent(false);
            var scheduler = new SchedulerService().AddTrigger(new ScheduledActionTrigger(name, () => ran.Set()) { Schedule = new HourlySchedule { Interval = 2, Minute = 0, PollingTimeout = TimeSpan.FromMilliseconds(100) } });
            scheduler.Start();

            Assert.True(ran.WaitOne(TimeSpan.FromSeconds(30)));
            // After running, the trigger stores the schedule's following time, which lies one to
            // two hours ahead.
            Assert.InRange(new AzureScheduleContext().ReadNextScheduledTime(name).Value, DateTime.UtcNow.AddHours(1), DateTime.UtcNow.AddHours(2));
            // another instance does not get the lease for this period
            Assert.False(new AzureScheduleLeaseProvider().TryLeasing(name, "another instance", DateTime.UtcNow, DateTime.UtcNow.AddHours(1)));
            // A period starting three hours ahead lies beyond the one just leased, so another
            // instance can take it.
            Assert.True(new AzureScheduleLeaseProvider().TryLeasing(name, "another instance", DateTime.UtcNow.AddHours(3), DateTime.UtcNow.AddHours(4)));
            Finish(scheduler);
        }

        [Fact]
        public void NotYetDueScheduleWaitsAndIsSeededWithItsNextTime()
        {
            var name = NewName();
            var ran = new ManualResetEvent(false);
            // Twelve hours from the current UTC hour, wrapped past midnight. At 15:xx this gives
            // 3, so the next run is 11 to 12 hours away and cannot fall inside the 3 second wait
            // below.
            var schedule = new DailySchedule { Hour = (DateTime.UtcNow.Hour + 12) % 24, Minute = 0, Guard = 0, PollingTimeout = TimeSpan.FromMilliseconds(100) };
            var scheduler = new SchedulerService().AddTrigger(new ScheduledActionTrigger(name, () => ran.Set()) { Schedule = schedule });
            scheduler.Start();

            Assert.False(ran.WaitOne(TimeSpan.FromSeconds(3)));
            // With no stored time, the scheduler stores the schedule's own next time instead of
            // running.
            Assert.Equal(schedule.GetNextScheduledTime(), new AzureScheduleContext().ReadNextScheduledTime(name));
            Finish(scheduler);
        }

        [Fact]
        public void DueMessageTriggerSendsItsMessage()
        {
            var queue = Wait.Queue("testscheduled");
            queue.CreateIfNotExist();
            queue.Clear();
            var name = NewName();
            new AzureScheduleContext().UpdateNextScheduledTime(name, DateTime.UtcNow.AddMinutes(-1));

            // The default DailySchedule is enough, because the stored past time alone makes the
            // trigger due.
            var scheduler = new SchedulerService().AddTrigger(new ScheduledMessageTrigger<TickMessage>(name) { Schedule = new DailySchedule { PollingTimeout = TimeSpan.FromMilliseconds(100) } });
            scheduler.Start();

            Microsoft.WindowsAzure.StorageClient.CloudQueueMessage message = null;
            Wait.For(() => (message = queue.GetMessage(TimeSpan.FromMinutes(1))) != null);
            // The queued message names the TickMessage type it was built from.
            Assert.Contains("TickMessage", System.Text.Encoding.UTF8.GetString(message.AsBytes));
            Finish(scheduler);
        }
    }
}
