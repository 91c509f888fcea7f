/*
 * Caches one component instance per manager per thread. Resolve builds the instance once, stores
 * it in the thread's resolved-object store and queues it with the cleaner. Ordinary releases are
 * refused. Only Evict, run by the cleaner or by Dispose, lets the container release the instance
 * and drops it from the store.
 */
using System;
using System.Threading;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.Lifestyle;

namespace WelteLio.Extensions.Messaging.CastleWindsor
{
    public class MessagingLifecycleManager: AbstractLifestyleManager
    {
        public override object Resolve(CreationContext context, Castle.MicroKernel.IReleasePolicy releasePolicy)
        {
            // A null result means nothing is cached for this manager on this thread, so the base
            // lifestyle builds a new instance.
            var instance = MessagingLifecycleResolvedObjectsStore.TryGet(this);
            if (instance == null)
            {
                instance = base.Resolve(context, releasePolicy);
                MessagingLifecycleResolvedObjectsStore.Add(this, instance);

                MessagingLifecycleManagerCleaner.RegisterForEviction(this, instance);
            }
            return instance;
        }

        // Per thread, as the instances are: an eviction on one thread leaves the release calls of
        // the others ordinary.
        readonly ThreadLocal<bool> _evicting = new ThreadLocal<bool>();

        public override bool Release(object instance)
        {
            // Returning false outside an eviction stops a container release from ending an
            // instance that is still cached for reuse.
            return _evicting.Value ? base.Release(instance) : false;
        }

        internal void Evict(object instance)
        {
            using (new EvictionScope(this))
            {
                // This runs inside the scope so that a Release reaching this manager during the
                // call goes to the base release. Disposing the scope then removes the cache entry
                // and clears the flag.
                Kernel.ReleaseComponent(instance);
            }
        }

        private class EvictionScope : IDisposable
        {
            private readonly MessagingLifecycleManager _owner;
            public EvictionScope(MessagingLifecycleManager owner)
            {
                _owner = owner;
                _owner._evicting.Value = true;
            }
            public void Dispose()
            {
                MessagingLifecycleResolvedObjectsStore.TryRemove(_owner);
                _owner._evicting.Value = false;
            }
        }

        public override void Dispose()
        {
            // Only the calling thread's instance can be found, because the store is kept per
            // thread.
            var instance = MessagingLifecycleResolvedObjectsStore.TryGet(this);
            if (instance == null) return;
            Evict(instance);
        }
    }
}
