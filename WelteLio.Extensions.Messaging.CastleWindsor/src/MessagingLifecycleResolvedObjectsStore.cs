/*
 * Maps each lifestyle manager to the instance it resolved on the current thread, so no thread sees
 * another thread's instances.
 */
using System;
using System.Collections.Generic;

namespace WelteLio.Extensions.Messaging.CastleWindsor
{
    public static class MessagingLifecycleResolvedObjectsStore
    {
        [ThreadStatic]
        private static Dictionary<object, object> _resolvedObjects;

        private static Dictionary<object, object> ResolvedObjects
        {
            // Created lazily per thread, since a ThreadStatic field initializer would not run on
            // later threads.
            get { return _resolvedObjects ?? (_resolvedObjects = new Dictionary<object, object>()); }
        }

        public static object TryGet(object key)
        {
            object instance;
            // Null for a missing key, which Resolve reads as not yet resolved.
            return ResolvedObjects.TryGetValue(key, out instance) ? instance : null;
        }

        public static void Add(object key, object instance)
        {
            // Assigning through the indexer overwrites an existing entry instead of throwing on a
            // duplicate key.
            ResolvedObjects[key] = instance;
        }

        public static bool TryRemove(object key)
        {
            // False when this thread holds nothing for the key.
            return ResolvedObjects.Remove(key);
        }
    }
}
