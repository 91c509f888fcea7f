/*
 * Wraps a Castle Windsor container behind ITypeProvider so callers resolve and release components
 * through one object. Default returns an assigned instance or else a shared one built lazily by
 * Nested. The constructor builds the container, then registers both the container and the provider
 * itself in it. Resolve overloads forward to Windsor; dictionary arguments are copied into Windsor
 * Arguments, anonymous-object arguments are read by property, and the wrapper overloads pair each
 * instance with this provider.
 */
using System;
using System.Collections;
using Castle.Core.Resource;
using Castle.MicroKernel;
using Castle.Windsor;
using Castle.Windsor.Configuration.Interpreters;
using WelteLio.Utils;
using JalneBex.Utils;

namespace WelteLio.CastleWidsorTypeProvider
{
    public class DefaultTypeProvider : ITypeProvider
    {
        /// <summary>
        /// Volatile so a provider assigned through the setter is seen by other threads reading
        /// Default; while null, the Nested instance is used.
        /// </summary>
        private static volatile DefaultTypeProvider _default;

        public static DefaultTypeProvider Default
        {
            // Reading Nested.NestedDefault runs Nested's static constructor once, so the fallback
            // provider is built on first use. Setting Default back to null restores that fallback.
            get { return _default ?? Nested.NestedDefault; }
            set { _default = value; }
        }

        public DefaultTypeProvider()
        {
            // XML configuration from the "castle" section is used only when that section exists;
            // otherwise the container starts empty.
            Container = DefaultConfigurationManager.Default.GetSection("castle") != null ? new WindsorContainer(new XmlInterpreter(new ConfigResource("castle"))) : new WindsorContainer();

            // These registrations let components take the container or the provider as constructor
            // dependencies.
            RegisterInstance(typeof(IWindsorContainer), Container);
            RegisterInstance(typeof(ITypeProvider), this);

            LogHelper.GetCurrentAssemblyLogger().Info("WindsorContainer is initialized.");
        }

        public IWindsorContainer Container { get; private set; }

        public object Resolve(Type service) { return Container.Resolve(service); }
        public object Resolve(Type service, IDictionary args) { return Container.Resolve(service, ToArguments(args)); }
        public object Resolve(Type service, object argsAsAnonymousType) { return Container.Resolve(service, Arguments.FromProperties(argsAsAnonymousType)); }
        public T Resolve<T>() where T : class { return Container.Resolve<T>(); }
        public T Resolve<T>(IDictionary args) where T : class { return Container.Resolve<T>(ToArguments(args)); }
        public T Resolve<T>(object argsAsAnonymousType) where T : class { return Container.Resolve<T>(Arguments.FromProperties(argsAsAnonymousType)); }
        public T Resolve<T>(string key) where T : class { return Container.Resolve<T>(key); }
        public T Resolve<T>(string key, IDictionary args) where T : class { return Container.Resolve<T>(key, ToArguments(args)); }
        public T Resolve<T>(string key, object argsAsAnonymousType) where T : class { return Container.Resolve<T>(key, Arguments.FromProperties(argsAsAnonymousType)); }

        /// <summary>
        /// The wrapper's Container is set to this provider, not to the Windsor container.
        /// </summary>
        public TransientObjectWrapper<T> ResolveAsTransientWrapper<T>() where T : class { return new TransientObjectWrapper<T> { Instance = Container.Resolve<T>(), Container = this }; }
        public TransientObjectWrapper<T> ResolveAsTransientWrapper<T>(IDictionary args) where T : class { return new TransientObjectWrapper<T> { Instance = Container.Resolve<T>(ToArguments(args)), Container = this }; }
        public TransientObjectWrapper<T> ResolveAsTransientWrapper<T>(object argsAsAnonymousType) where T : class { return new TransientObjectWrapper<T> { Instance = Container.Resolve<T>(Arguments.FromProperties(argsAsAnonymousType)), Container = this }; }
        public TransientObjectWrapper<T> ResolveAsTransientWrapper<T>(string key) where T : class { return new TransientObjectWrapper<T> { Instance = Container.Resolve<T>(key), Container = this }; }
        public TransientObjectWrapper<T> ResolveAsTransientWrapper<T>(string key, IDictionary args) where T : class { return new TransientObjectWrapper<T> { Instance = Container.Resolve<T>(key, ToArguments(args)), Container = this }; }
        public TransientObjectWrapper<T> ResolveAsTransientWrapper<T>(string key, object argsAsAnonymousType) where T : class { return new TransientObjectWrapper<T> { Instance = Container.Resolve<T>(key, Arguments.FromProperties(argsAsAnonymousType)), Container = this }; }

        public void Release(object instance) { Container.Release(instance); }

        /// <summary>
        /// Copies each entry, so {"name": "x"} becomes Arguments holding key "name" with value "x";
        /// a null dictionary throws in the foreach.
        /// </summary>
        private static Arguments ToArguments(IDictionary args)
        {
            var arguments = new Arguments();
            foreach (DictionaryEntry entry in args)
                arguments.Add(entry.Key, entry.Value);
            return arguments;
        }

        /// <summary>
        /// Registers the given object as the component for the service type.
        /// </summary>
        public void RegisterInstance(Type service, object instance) { Container.Register(Castle.MicroKernel.Registration.Component.For(service).Instance(instance)); }

        /// <summary>
        /// A nested class's static constructor runs only when one of its members is first accessed,
        /// which defers building the shared provider.
        /// </summary>
        private static class Nested { static Nested() { NestedDefault = new DefaultTypeProvider(); } internal static DefaultTypeProvider NestedDefault { get; private set; } }
    }
}
