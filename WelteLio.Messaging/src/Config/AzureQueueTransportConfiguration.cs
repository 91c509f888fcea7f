/*
 * Config element that reads a required messageInvisibleTime value and builds an Azure queue
 * transport from it, replacing the transport's ten-minute default; the storage account comes from
 * the transport's parameterless constructor, not from this element.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using WelteLio.Messaging.Core;
using WelteLio.Messaging.Providers;
using JalneBex.Utils;

namespace WelteLio.Messaging.Config
{
  public class AzureQueueTransportConfiguration : ConfigurationElement, IQueueTransportConfiguration
  {
    private const string MessageInvisibleTimeProperty = "messageInvisibleTime";

    [ConfigurationProperty(MessageInvisibleTimeProperty, IsRequired = true)]
    [TypeConverter(typeof (PositiveTimeSpanTypeConverter))]
    public TimeSpan MessageInvisibleTime
    {
      get { return (TimeSpan) base[MessageInvisibleTimeProperty]; }
      set { base[MessageInvisibleTimeProperty] = value; }
    }

    public IQueueTransport CreateTransport()
    {
      return new AzureQueueTransport
             {
               MessageInvisibleTime = MessageInvisibleTime
             };
    }
  }
}
