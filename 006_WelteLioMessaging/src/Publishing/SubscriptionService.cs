namespace WelteLio.Messaging.Publishing
{
    /// <summary>
    /// Subscribe and unsubscribe do nothing; calls are accepted and ignored.
    /// </summary>
    public class SubscriptionService : ISubscriptionService
    {
        public void Subscribe(string messageType, string endpoint)
        {
        }

        public void Unsubscribe(string messageType, string endpoint)
        {
        }
    }
}
