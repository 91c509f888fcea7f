/*
 * Contract for registering handler types, resolving handler instances by type, and clearing
 * resolved ones.
 */
using System;

namespace WelteLio.Messaging
{
    public interface IMessageHandlerFactory
    {
        object ResolveMessageHandler(Type handlerType);
        void RegisterMessageHandler(Type handlerType);
        void CleanResolvedMessageHandlers();
    }
}
