/*
 * Names the queue for a message class; it is inherited, so subclasses share it unless config maps
 * them elsewhere.
 */
using System;

namespace WelteLio.Messaging
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
  public class QueueNameAttribute : Attribute
  {
    public QueueNameAttribute(string queueName)
    { QueueName = queueName; }
    
    public string QueueName { get; private set; }
  }
}
