/*
 * Factory contract to register types, resolve instances of them, and clear resolved ones.
 */
using System;

namespace WelteLio.Messaging
{
    public interface IMessagingTypeFactory
    {
        object ResolveType(Type type);
		void RegisterType(Type type);
		void CleanResolvedTypes();
    }
}
