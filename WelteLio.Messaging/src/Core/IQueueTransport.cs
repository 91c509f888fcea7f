/*
 * Transport contract: create or purge a named queue, send to it, and get, delete or move messages
 * through a MessageHandlerContext.
 */
namespace WelteLio.Messaging.Core
{
    public interface IQueueTransport
    {
        void EnsureQueueExist(string queueName, bool purge);

        void Send(IMessage message, string queueName);

        void GetMessage(MessageHandlerContext context);

        void DeleteMessage(MessageHandlerContext context);

        void MoveToQueue(MessageHandlerContext context, string queueName);
    }
}
