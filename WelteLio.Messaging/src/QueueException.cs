/*
 * Base exception for queue failures such as unresolvable endpoints or missing queues; deriving
 * from InvalidOperationException lets handlers for that type catch it too.
 */
using System;

namespace WelteLio.Messaging
{
  [Serializable]
  public class QueueException : InvalidOperationException
  {
    public QueueException()
    {
    }

    public QueueException(string message) : base(message)
    {
    }

    public QueueException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected QueueException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
  }
}
