/*
 * Keeps, per thread, a queue of manager and instance pairs produced by the messaging lifestyle so
 * they can be released together. Resolve adds each new instance. EvictAll releases the calling
 * thread's queue newest first and then empties it.
 */
using System;
using System.Collections.Generic;

namespace WelteLio.Extensions.Messaging.CastleWindsor
{
    public static class MessagingLifecycleManagerCleaner
    {
        [ThreadStatic]
        private static IList<EvictionItem> _evictionCandidates;
        private static readonly object Locker = new object();

        private static IList<EvictionItem> EvictionCandidates
        {
            // Created lazily because an initializer on a ThreadStatic field would run for the
            // first thread only.
            get { return _evictionCandidates ?? (_evictionCandidates =  new List<EvictionItem>()); }
        }

        internal static void RegisterForEviction(MessagingLifecycleManager manager, object instance)
        {
            EvictionCandidates.Add(new EvictionItem{Manager = manager, Instance = instance});
        }

        public static void EvictAll()
        {
            lock (Locker)
            {
                // Walking backwards releases the newest instance first: if A was resolved before
                // B, B is evicted before A.
                for (int i = EvictionCandidates.Count - 1; i >= 0; i--)
                {
                    var candidate = EvictionCandidates[i];
                    candidate.Manager.Evict(candidate.Instance);
                }
            }
            // Emptying the queue lets the next round start without already-evicted pairs.
            EvictionCandidates.Clear();
        }

        private class EvictionItem
        {
            public MessagingLifecycleManager Manager { get; set; }
            public object Instance { get; set; }
        }
    }
}
