/*
 * Carries one dequeued message through handling: its queue name, message, dequeue count, and a
 * hashtable where each transport keeps its own state under itself as key.
 */
using System.Collections;

namespace WelteLio.Messaging.Core
{
  public class MessageHandlerContext
  {
    /// <summary>
    /// ThreadStatic gives each thread its own Current; the constructor does not set it.
    /// </summary>
    [System.ThreadStatic] private static MessageHandlerContext _currentContext;

    public static MessageHandlerContext Current { get { return _currentContext; } set { _currentContext = value; } }

    public MessageHandlerContext(string queueName)
    {
      QueueName = queueName;
      HanderContext = new Hashtable();
    }

    public string QueueName { get; set; }
    public TransportMessage Message { get; set; }
    public int DequeueCount { get; set; }
    public Hashtable HanderContext { get; set; }
  }
}
