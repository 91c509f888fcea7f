/*
 * One mapping from a message type, marked as the element's key, to the queue endpoint that
 * messages of that type are sent to.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using JalneBex.Storage.StorageConfiguration;

namespace WelteLio.Messaging.Config
{
  public class MessageEndpointConfigurationElement : ConfigurationElement
  {
    private const string MessageProperty = "message";
    private const string EndpointProperty = "endpoint";

    [ConfigurationProperty(MessageProperty, IsKey = true, IsRequired = true)]
    [TypeConverter(typeof(TypeAndNameConverter))]
    public Type Message
    {
      // The type is stored wrapped in a TypeAndName, as produced by the attached converter, and is
      // unwrapped on read.
      get { return ((TypeAndName)base[MessageProperty]).Type; }
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");
          
        base[MessageProperty] = new TypeAndName(value);
      }
    }

    [ConfigurationProperty(EndpointProperty, IsRequired = true)]
    public string Endpoint
    {
      get { return (string) base[EndpointProperty]; }
      set { base[EndpointProperty] = value; }
    }
  }
}
