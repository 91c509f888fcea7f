/*
 * Exposes the messaging type factory through MEF. Resolving and registering go to the default
 * provider's Windsor container, and clearing hands off to the eviction cleaner.
 */
using System;
using System.ComponentModel.Composition;
using WelteLio.Messaging;
using Castle.MicroKernel.Registration;
using WelteLio.CastleWidsorTypeProvider;

namespace WelteLio.Extensions.Messaging.CastleWindsor
{
    [Export(typeof(IMessagingTypeFactory))]
    public class DefaultMessagingTypeFactory: IMessagingTypeFactory
    {
        #region Implementation of IMessagingTypeFactory

        public object ResolveType(Type type)
        {
            return DefaultTypeProvider.Default.Resolve(type);
        }

        public void RegisterType(Type type)
        {
            // Each registered type gets the messaging lifestyle, so repeated resolves on one
            // thread return one instance until CleanResolvedTypes runs on that thread.
            DefaultTypeProvider.Default.Container.Register(
                Component.For(type).LifeStyle.Custom<MessagingLifecycleManager>());
        }

        public void CleanResolvedTypes()
        {
            // Only instances resolved on the calling thread are evicted.
            MessagingLifecycleManagerCleaner.EvictAll();
        }

        #endregion
    }
}
