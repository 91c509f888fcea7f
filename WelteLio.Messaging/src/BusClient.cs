/*
 * Routes messages through a replaceable queue transport, created lazily as an Azure transport.
 * Send delivers each message to the one queue resolved for its type. Publish uses that resolved
 * name as a key and copies the message to every subscribed endpoint. Both first stamp extended
 * messages with an id and a UTC time.
 */
using System;
using WelteLio.Messaging.Core;
using WelteLio.Messaging.Providers;
using WelteLio.Messaging.Publishing;

namespace WelteLio.Messaging
{
  public class BusClient : IBus
  {
    private volatile IQueueTransport _queueTransport;

    public static Publisher Publisher
    { get { return NestedPublisher.ActualPublisher; } }

    public IQueueTransport QueueTransport
    {
      get
      {
        // Reading the volatile field once into a local lets the getter return the transport it
        // checked or created, even if another thread assigns the field meanwhile.
        var result = _queueTransport;

        if (result == null)
          _queueTransport
            = result
            = new AzureQueueTransport();

        return result;
      }

      set { _queueTransport = value; }
    }

    public void Send(params IMessage[] messages)
    {
      foreach (var message in messages)
      {
        TryInitializeExtendedMessage(message as IExtendedMessage);
        QueueTransport.Send(message, QueueEndpointResolver.ResolveEndpoint(message.GetType()));
      }
    }

    public void Publish(params IMessage[] messages)
    {
      foreach (var message in messages)
      {
        TryInitializeExtendedMessage(message as IExtendedMessage);

        // With no subscribers for the resolved key, the message is sent nowhere.
        foreach (var endpoint in Publisher.GetSubscribers(QueueEndpointResolver.ResolveEndpoint(message.GetType())))
          QueueTransport.Send(message, endpoint);
      }
    }

    private static void TryInitializeExtendedMessage(IExtendedMessage message)
    {
      if (message == null)
        return;

      // Only unset values are filled, so a caller-supplied id or timestamp is kept, and resending
      // the same instance keeps its first id.
      if (message.MessageId == Guid.Empty)
        message.MessageId = Guid.NewGuid();

      if (message.MessageTimestamp == default(DateTime))
        message.MessageTimestamp = DateTime.UtcNow;
    }

    private static class NestedPublisher
    {
      internal static Publisher ActualPublisher { get; private set; }
      static NestedPublisher()
      { ActualPublisher = new Publisher(); }
    }
  }
}
