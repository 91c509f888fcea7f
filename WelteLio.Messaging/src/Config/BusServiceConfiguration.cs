/*
 * Config section holding optional queue settings and message-to-endpoint mappings, read by default
 * from the "lorrafenBusService" section. QueueEndpointResolver reads the mappings from the default
 * section to route message types before it falls back to attributes.
 */
using System.Configuration;
using JalneBex.Utils;

namespace WelteLio.Messaging.Config
{
  public class BusServiceConfiguration : ConfigurationSection
  {
    public const string DefaultSectionName = "lorrafenBusService";

    private const string QueuesProperty = "queues";
    private const string MessageEndpointMappingsProperty = "messageEndpointMappings";

    [ConfigurationProperty(QueuesProperty, IsRequired = false)]
    public QueueServiceConfigurationCollection Queues
    {
      get { return (QueueServiceConfigurationCollection) base[QueuesProperty]; }
      set { base[QueuesProperty] = value; }
    }

    [ConfigurationProperty(MessageEndpointMappingsProperty, IsRequired = false)]
    public MessageEndpointConfigurationCollection MessageEndpointMappings
    {
      get { return (MessageEndpointConfigurationCollection) base[MessageEndpointMappingsProperty]; }
      set { base[MessageEndpointMappingsProperty] = value; }
    }

    public static BusServiceConfiguration GetDefaultSection()
    { return GetSection(DefaultSectionName); }

    /// <summary>
    /// The "as" cast yields null when the section is absent or of another type, so callers must
    /// handle a null result, as the resolver does.
    /// </summary>
    public static BusServiceConfiguration GetSection(string sectionName)
    { return DefaultConfigurationManager.Default.GetSection(sectionName) as BusServiceConfiguration; }
  }
}
