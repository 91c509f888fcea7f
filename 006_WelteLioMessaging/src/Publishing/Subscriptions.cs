using System;
using WelteLio.Storage;
using System.Collections.Concurrent;

namespace WelteLio.Messaging.Publishing
{
    /// <summary>
    /// Maps a message type to an endpoint name.
    /// </summary>
    public class Subscriptions
    {
        private ConcurrentDictionary<Type, string> _subscribedEnpoints = new ConcurrentDictionary<Type, string>();  
    }
}
