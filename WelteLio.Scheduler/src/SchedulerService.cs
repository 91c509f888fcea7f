/*
 * Starts one background thread per registered trigger, each running that trigger's loop. Stop sets
 * every trigger's Stop flag, then waits up to one second on each thread. Triggers added after
 * Start get no thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WelteLio.Scheduler
{
    public class SchedulerService
    {
        private readonly List<ScheduledTrigger> _triggers = new List<ScheduledTrigger>();
        private readonly List<Thread> _workerThreads = new List<Thread>();

        public ICollection<ScheduledTrigger> Triggers
        {
            get { return _triggers; }
        }

        public SchedulerService AddTrigger(ScheduledTrigger trigger)
        {
            _triggers.Add(trigger);

            return this;
        }

        public void Start()
        {
            // Background threads don't keep the process alive, so threads still waiting after
            // Stop's joins end when the process exits.
            var threads = Triggers.Select(trigger => new Thread(trigger.Run) { IsBackground = true });

            foreach (var thread in threads)
            {
                _workerThreads.Add(thread);

                thread.Start();
            }
        }

        public void Stop()
        {
            foreach (var trigger in Triggers)
            {
                trigger.Stop = true;
            }

            foreach (var thread in _workerThreads)
            {
                thread.Join(1000);
            }
        }
    }
}
