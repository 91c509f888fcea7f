/*
 * Maps a message type to a queue name and caches the result per type. A mapping in the default bus
 * config section wins. Otherwise the type must carry exactly one QueueNameAttribute, its own or
 * inherited, with a non-blank name, or a QueueException is thrown.
 */
using System;
using WelteLio.Messaging.Config;
using WelteLio.Messaging.Resources;
using JalneBex.Utils;

namespace WelteLio.Messaging.Core
{
  public static class QueueEndpointResolver
  {
    private static readonly SynchronizedCache<Type, string> Map = new SynchronizedCache<Type, string>();

    public static string ResolveEndpoint(Type type)
    { return Map.FetchOrCreateItem(type, () => ExtractEndpoint(type)); }

    private static string ExtractEndpoint(Type type)
    {
      if (InnerConfiguration.Configuration != null)
      {
        var endpoint = InnerConfiguration.Configuration.MessageEndpointMappings[type];
        if (endpoint != null && !String.IsNullOrWhiteSpace(endpoint.Endpoint))
          return endpoint.Endpoint;
      }

      // Passing true includes attributes declared on base classes, so a subclass without its own
      // attribute uses its base class's queue.
      var attributes = type.GetCustomAttributes(typeof (QueueNameAttribute), true);
      if (attributes.Length != 1)
        throw new QueueException(String.Format(Text.message_must_have_attribute_or_defined_in_config, type));

      var messageQueueAttribute = attributes[0] as QueueNameAttribute;
      if (messageQueueAttribute == null || String.IsNullOrWhiteSpace(messageQueueAttribute.QueueName))
        throw new QueueException(String.Format(Text.message_queuename_is_blank, type));

      return messageQueueAttribute.QueueName;
    }

    /// <summary>
    /// The nested class's static constructor reads the config section once, on first use; a missing
    /// section leaves it null, and then only attributes are used.
    /// </summary>
    private static class InnerConfiguration
    {
      internal static BusServiceConfiguration Configuration { get; private set; }
      static InnerConfiguration()
      { Configuration = BusServiceConfiguration.GetDefaultSection(); }
    }
  }
}
