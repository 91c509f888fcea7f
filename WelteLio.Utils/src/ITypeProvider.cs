/*
 * Each Resolve names the service by Type or type argument, optionally with a key, and with
 * arguments given either as a dictionary or as an anonymous object's properties. Generic forms
 * require a reference type. The ResolveAsTransientWrapper forms return a TransientObjectWrapper
 * instead of the bare instance, and RegisterInstance adds an existing object for a service type.
 */
using System;
using System.Collections;

namespace WelteLio.Utils
{
    /// <summary>
    /// Resolves services from the program's container.
    /// </summary>
    public interface ITypeProvider
    {
        object Resolve(Type service);
        object Resolve(Type service, IDictionary args);
        object Resolve(Type service, object argsAsAnonymousType);
        T Resolve<T>() where T : class;
        T Resolve<T>(IDictionary args) where T : class;
        T Resolve<T>(object argsAsAnonymousType) where T : class;
        T Resolve<T>(string key) where T : class;
        T Resolve<T>(string key, IDictionary args) where T : class;
        T Resolve<T>(string key, object argsAsAnonymousType) where T : class;
        TransientObjectWrapper<T> ResolveAsTransientWrapper<T>() where T : class;
        TransientObjectWrapper<T> ResolveAsTransientWrapper<T>(IDictionary args) where T : class;
        TransientObjectWrapper<T> ResolveAsTransientWrapper<T>(object argsAsAnonymousType) where T : class;
        TransientObjectWrapper<T> ResolveAsTransientWrapper<T>(string key) where T : class;
        TransientObjectWrapper<T> ResolveAsTransientWrapper<T>(string key, IDictionary args) where T : class;
        TransientObjectWrapper<T> ResolveAsTransientWrapper<T>(string key, object argsAsAnonymousType) where T : class;
        void Release(object instance);
        void RegisterInstance(Type service, object instance);
    }
}
