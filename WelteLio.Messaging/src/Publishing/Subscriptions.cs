using System;
using System.Collections.Generic;
using System.Linq;
using WelteLio.Messaging.Core;
using WelteLio.Storage;
using System.Collections.Concurrent;

namespace WelteLio.Messaging.Publishing
{
    /// <summary>
    /// The endpoints subscribed to each message type, shared by the subscription service and the
    /// publisher of this process.
    /// </summary>
    public class Subscriptions
    {
        public static readonly Subscriptions Current = new Subscriptions();

        private ConcurrentDictionary<Type, ConcurrentDictionary<string, bool>> _subscribedEndpoints = new ConcurrentDictionary<Type, ConcurrentDictionary<string, bool>>();  

        public void Add(Type messageType, string endpoint)
        {
            _subscribedEndpoints.GetOrAdd(messageType, t => new ConcurrentDictionary<string, bool>())[endpoint] = true;
        }

        public void Remove(Type messageType, string endpoint)
        {
            ConcurrentDictionary<string, bool> endpoints;
            bool removed;
            if (_subscribedEndpoints.TryGetValue(messageType, out endpoints))
                endpoints.TryRemove(endpoint, out removed);
        }

        /// <summary>
        /// The endpoints subscribed to the message types that the publisher endpoint carries.
        /// </summary>
        public IEnumerable<string> GetEndpoints(string publisherEndpoint)
        {
            return _subscribedEndpoints
                .Where(s => QueueEndpointResolver.ResolveEndpoint(s.Key) == publisherEndpoint)
                .SelectMany(s => s.Value.Keys).Distinct().ToList();
        }
    }
}
