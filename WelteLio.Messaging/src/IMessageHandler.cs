/*
 * Handler for one message type; being contravariant, a handler of a base message also serves
 * derived ones.
 */
namespace WelteLio.Messaging
{
    public interface IMessageHandler<in T> where T : IMessage
    {
        void Handle(T message);
    }
}
