/*
 * Serializable QueueException subtype with the standard four constructors and no extra state, so
 * handlers can catch it apart from other queue failures.
 */
using System;
using System.Runtime.Serialization;

namespace WelteLio.Messaging
{
  [Serializable]
  public class SkipMessageThisTimeException : QueueException
  {
    public SkipMessageThisTimeException()
    {
    }

    public SkipMessageThisTimeException(string message) : base(message)
    {
    }

    public SkipMessageThisTimeException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected SkipMessageThisTimeException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
