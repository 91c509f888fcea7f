using System.Collections.Generic;

namespace WelteLio.Messaging.Publishing
{
  public class Publisher
  {
    /// <summary>
    /// The endpoints subscribed through the SubscriptionService of this process.
    /// </summary>
    public IEnumerable<string> GetSubscribers(string publisherEndpoint)
    { return Subscriptions.Current.GetEndpoints(publisherEndpoint); }
  }
}
