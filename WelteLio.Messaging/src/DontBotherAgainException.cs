/*
 * Exception carrying an optional ErrorCode. Being a QueueException, and so an
 * InvalidOperationException, it is caught by handlers for either; the constructors set only the
 * message and the inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace WelteLio.Messaging
{
  public class DontBotherAgainException : QueueException
  {
    public int ErrorCode { get; set; }

    public DontBotherAgainException()
    {
    }

    public DontBotherAgainException(string message) : base(message)
    {
    }

    public DontBotherAgainException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected DontBotherAgainException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
