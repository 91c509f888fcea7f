/*
 * Resolves a message type to its queue endpoint name. An endpoint mapped in the configuration
 * section wins. Otherwise the name comes from the type's single QueueNameAttribute, and a missing
 * or blank name raises QueueException. Lookups go through a shared static cache keyed by type,
 * with ExtractEndpoint as the factory.
 */
using System;
using WelteLio.Messaging.Config;
using JalneBex.Utils;
using WelteLio.Messaging.Resources;

namespace WelteLio.Messaging.Core
{
    public static class QueueNameResolver
    {
        private static readonly SynchronizedCache<Type, string> Map = new SynchronizedCache<Type, string>();

        public static string ResolveEndpoint(Type type)
        {
            return Map.FetchOrCreateItem(type, () => ExtractEndpoint(type));            
        }

        private static string ExtractEndpoint(Type type)
        {
            if(InnerConfiguration.Configuration != null)
            {
                var mapping = InnerConfiguration.Configuration.MessageEndpointMappings[type];
                // A mapping with a null or whitespace endpoint falls through to the attribute
                // rather than being returned.
                if(mapping != null && string.IsNullOrWhiteSpace(mapping.Endpoint) == false)
                    return mapping.Endpoint;                
            }

            // Inherited attributes count too, so zero or several matching attributes both throw.
            var attributes = type.GetCustomAttributes(typeof(QueueNameAttribute), true);
            if (attributes.Length != 1)
                throw new QueueException(string.Format(Text.message_must_have_attribute_or_defined_in_config, type));

            var attribute = attributes[0] as QueueNameAttribute;

            if (attribute == null || string.IsNullOrWhiteSpace(attribute.QueueName))
                throw new QueueException(string.Format(Text.message_queuename_is_blank, type));

            return attribute.QueueName;               
        }

        private static class InnerConfiguration
        {
            internal static BusServiceConfiguration Configuration { get; private set; }

            /// <summary>
            /// Runs once, on first access to Configuration; a null section skips the config lookup
            /// entirely.
            /// </summary>
            static InnerConfiguration()
            {
                Configuration = BusServiceConfiguration.GetDefaultSection();
            }
        }        
    }
}
