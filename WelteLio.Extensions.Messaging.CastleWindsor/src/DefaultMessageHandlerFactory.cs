/*
 * Creates message handlers through the shared Windsor container in DefaultTypeProvider.Default,
 * exported through MEF as the IMessageHandlerFactory. A handler type must be registered before it
 * is resolved, or Windsor cannot find the component.
 */
using System;
using WelteLio.Messaging;
using System.ComponentModel.Composition;
using WelteLio.CastleWidsorTypeProvider;
using Castle.MicroKernel.Registration;

namespace WelteLio.Extensions.Messaging.CastleWindsor
{
    [Export(typeof(IMessageHandlerFactory))]
    public class DefaultMessageHandlerFactory : IMessageHandlerFactory
    {
        public object ResolveMessageHandler(Type handlerType)
        {
            return DefaultTypeProvider.Default.Resolve(handlerType);
        }

        public void RegisterMessageHandler(Type handlerType)
        {
            // Each handler uses the MessagingLifecycleManager lifestyle, so
            // CleanResolvedMessageHandlers can evict its instances.
            DefaultTypeProvider.Default.Container.Register(Component.For(handlerType)
                .LifeStyle.Custom<MessagingLifecycleManager>());
        }

        public void CleanResolvedMessageHandlers()
        {
            MessagingLifecycleManagerCleaner.EvictAll();
        }
    }
}
