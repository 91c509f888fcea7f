/*
 * Declares a single argument-free hook named OnMessageReceived.
 */
namespace WelteLio.Messaging.Core
{
    public interface IQueueSchedule
    {
        void OnMessageReceived();
    }
}
