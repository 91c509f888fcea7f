/*
 * Azure Storage queue transport. Sending wraps a message in a TransportMessage and hands it to the
 * serializer. Receiving hides a message for MessageInvisibleTime, keeps the raw queue message in
 * the handler context and exposes the deserialized message. DeleteMessage and MoveToQueue find
 * that raw message through the context, so GetMessage must come first on the same context.
 */
using System;
using WelteLio.Messaging.Core;
using WelteLio.Messaging.Resources;
using WelteLio.Storage;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Messaging.Providers
{
  public class AzureQueueTransport : IQueueTransport
  {
    public AzureQueueTransport()
      : this(AzureStorageAccountFactory.Create())
    {}

    public AzureQueueTransport(CloudStorageAccount storageAccount)
    {
      // Only the endpoint and credentials are kept; GetQueue builds a fresh client from them on
      // every call.
      QueueEndpoint = storageAccount.QueueEndpoint.ToString();
      Credentials = storageAccount.Credentials;

      MessageSerializer = new SmartAzureMessageSerializer();

      MessageInvisibleTime = TimeSpan.FromMinutes(10);
    }

    public IAzureMessageSerializer MessageSerializer { get; set; }
    protected string QueueEndpoint { get; set; }
    protected StorageCredentials Credentials { get; set; }
    public TimeSpan MessageInvisibleTime { get; set; }

    public void EnsureQueueExist(string queueName, bool purge)
    {
      var queue = GetQueue(queueName);
      queue.CreateIfNotExist();

      if(purge)
        queue.Clear();
    }

    public virtual void Send(IMessage message, string queueName)
    { Send(SerializeMessage(message, queueName), queueName); }

    protected CloudQueueMessage SerializeMessage(IMessage originalMessage, string destination)
    {
      return MessageSerializer.ToCloudQueueMessage(new TransportMessage
      {
        Body = originalMessage
      }, destination);
    }

    public virtual void GetMessage(MessageHandlerContext context)
    {
      // The message stays invisible to other readers for MessageInvisibleTime; if it is not
      // deleted in time it reappears and its DequeueCount grows.
      var message = GetQueue(context.QueueName).GetMessage(MessageInvisibleTime);

      if(message == null)
        return;

      // Stored before deserializing, so a message whose body cannot be read can still be deleted
      // or moved.
      context.HanderContext[this] = message;
      context.DequeueCount = message.DequeueCount;
      
      var transportMessage = MessageSerializer.FromCloudQueueMessage(message);

      // An empty result leaves context.Message as it was, while the raw message stays registered.
      if (transportMessage == null 
        || transportMessage.Body == null) 
        return;

      context.Message = transportMessage;
    }

    public virtual void DeleteMessage(MessageHandlerContext context)
    {
      if (context == null)
        return;

      var message = context.HanderContext[this] as CloudQueueMessage;
      if (message == null)
        return;

      try
      {
        GetQueue(context.QueueName).DeleteMessage(message);
      }
      finally
      {
        context.HanderContext.Remove(this);
        MessageSerializer.Cleanup(context.Message);
        context.Message = null;
      }
    }

    public virtual void MoveToQueue(MessageHandlerContext context, string queueName)
    {
      if (context == null)
        return;

      var message = context.HanderContext[this] as CloudQueueMessage;
      if (message == null)
        return;

      // Adds the same raw bytes to the target queue, so a blob reference travels with them; the
      // source copy is not removed here.
      GetQueue(queueName).AddMessage(message);
    }

    protected CloudQueue GetQueue(string queueName)
    { return new CloudQueueClient(QueueEndpoint, Credentials).GetQueueReference(queueName); }

    protected void Send(CloudQueueMessage message, string queueName)
    {
      var actualQueue = GetQueue(queueName);

      // Unlike EnsureQueueExist, sending never creates the queue and fails with a QueueException
      // instead.
      if (!actualQueue.Exists())
        throw new QueueException(String.Format(Text.queue_not_exists, queueName));

      actualQueue.AddMessage(message);
    }
  }
}
