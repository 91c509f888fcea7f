/*
 * Adds and removes endpoint subscriptions in the shared Subscriptions.Current registry, resolving
 * each message type name to a Type first.
 */
namespace WelteLio.Messaging.Publishing
{
    public class SubscriptionService : ISubscriptionService
    {
        /// <summary>
        /// messageType is an assembly-qualified type name.
        /// </summary>
        public void Subscribe(string messageType, string endpoint)
        {
            // Passing true to Type.GetType makes it throw when the name can't be resolved, so an
            // unknown type is never registered.
            Subscriptions.Current.Add(System.Type.GetType(messageType, true), endpoint);
        }

        public void Unsubscribe(string messageType, string endpoint)
        {
            Subscriptions.Current.Remove(System.Type.GetType(messageType, true), endpoint);
        }
    }
}
