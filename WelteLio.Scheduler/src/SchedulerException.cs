/*
 * Raised when a schedule can't produce a run time, for example when every weekday is skipped; the
 * protected constructor supports serialization.
 */
using System;
using System.Runtime.Serialization;

namespace WelteLio.Scheduler
{
    [Serializable]
    public class SchedulerException : InvalidOperationException
    {
        public SchedulerException()
        {
        }

        public SchedulerException(string message) : base(message)
        {
        }

        public SchedulerException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected SchedulerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
