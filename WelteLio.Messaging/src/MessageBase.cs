/*
 * Serializable base for messages that carry an id and a timestamp, with ToString returning the
 * verbose string form.
 */
using System;
using WelteLio.Utils;

namespace WelteLio.Messaging
{
    [Serializable]
    public abstract class MessageBase : IExtendedMessage, ICleanAfterExceptionMessage
    {
        public Guid MessageId { get; set; }

        public DateTime MessageTimestamp { get; set; }

        /// <summary>
        /// Does nothing unless overridden; QueueService calls it before deleting a message after a
        /// DontBotherAgainException.
        /// </summary>
        public virtual void CleanAfterException(DontBotherAgainException e)
        {
        }

        public override string ToString()
        {
            return this.ToVerboseString();
        }
    }
}
