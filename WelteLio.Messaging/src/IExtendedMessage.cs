/*
 * Message type that carries a settable Guid identifier and timestamp.
 */
using System;

namespace WelteLio.Messaging
{
    public interface IExtendedMessage : IMessage
    {
        Guid MessageId { get; set; }
        DateTime MessageTimestamp { get; set; }
    }
}
