using System.Collections.Generic;

namespace WelteLio.Messaging.Publishing
{
  public class Publisher
  {
    /// <summary>
    /// Always returns an empty list, so Publish currently sends nothing.
    /// </summary>
    public IEnumerable<string> GetSubscribers(string publisherEndpoint)
    { return new List<string>(); }
  }
}
