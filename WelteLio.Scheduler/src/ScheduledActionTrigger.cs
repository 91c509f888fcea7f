/*
 * A trigger whose work is a delegate given at construction; each run invokes it, and TryCallDo
 * logs anything it throws.
 */
using System;

namespace WelteLio.Scheduler
{
    public class ScheduledActionTrigger : ScheduledTrigger
    {
        protected Action Action { get; private set; }

        public ScheduledActionTrigger(string name, Action action) : base(name)
        {
            Action = action;
        }

        protected override void Do()
        {
            Action.Invoke();
        }
    }
}
