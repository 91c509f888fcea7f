/*
 * Exposes a dequeue count that can be read and set.
 */
namespace WelteLio.Messaging
{
    public interface IDequeueCounter
    {
        int DequeueCount { get; set; }
    }
}
