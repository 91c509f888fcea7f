/*
 * Bus contract for sending or publishing any number of messages in one call.
 */
namespace WelteLio.Messaging
{
    public interface IBus
    {
        void Send(params IMessage[] messages);
        void Publish(params IMessage[] messages);
    }
}
