/*
 * Provides Serialize and Deserialize extension methods that pass their work to a single
 * ISerializationProvider chosen on first use. That is a provider imported through ExtensionManager
 * composition when one is available, and DefaultJsonSerializer otherwise.
 */
using System.IO;
using WelteLio.Utils.JsonSerialization;

namespace WelteLio.Utils.Serialization
{
    public static class SerializationUtils
    {
        private class Wrapper
        {
            /// <summary>
            /// AllowDefault lets composition leave this null when no provider is exported, which
            /// makes Nested fall back to JSON.
            /// </summary>
            [System.ComponentModel.Composition.Import(AllowDefault = true)]
            public ISerializationProvider WrappedProvider { get; set; }

            public Wrapper()
            {
                ExtensionManager.ComposePartsFor(this);
            }
        }

        private static class Nested
        {
            internal static ISerializationProvider NestedProvider { get; private set; }

            static Nested()
            {
                var wrapper = new Wrapper();
                NestedProvider = wrapper.WrappedProvider ?? new JsonSerialization.DefaultJsonSerializer();
            }
        }

        public static ISerializationProvider Provider
        {
            // The first access to Nested runs its static constructor once, so the provider is
            // resolved lazily and then kept for the life of the application domain.
            get { return Nested.NestedProvider; }
        }

        public static Stream Serialize(this object instance)
        {
            return Provider.Serialize(instance);
        }

        public static T Deserialize<T>(this Stream stream)
        {
            return Provider.Deserialize<T>(stream);
        }
    }
}
