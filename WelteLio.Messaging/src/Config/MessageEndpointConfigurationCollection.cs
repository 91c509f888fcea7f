/*
 * Holds a configuration mapping from message types to endpoint strings, keyed by each element's
 * Message type. The mutating methods return the collection itself, so calls can be chained.
 * AddOrReplace and the Type overload of Add both pass through the element overload of Add, which
 * is where duplicates are rejected.
 */
using System;
using System.Configuration;
using WelteLio.Messaging.Resources;

namespace WelteLio.Messaging.Config
{
  public class MessageEndpointConfigurationCollection : ConfigurationElementCollection
  {
    /// <summary>
    /// Keys are the Message types produced by GetElementKey, copied into a new array on every read.
    /// </summary>
    public Type[] AllKeys
    { get { return ObjectArrayToTypeArray(BaseGetAllKeys()); } }

    /// <summary>
    /// Returns null rather than throwing when no element is keyed by the given type.
    /// </summary>
    public MessageEndpointConfigurationElement this[Type message]
    { get { return (MessageEndpointConfigurationElement) BaseGet(message); } }

    /// <summary>
    /// Duplicate message types in configuration raise an error instead of one entry quietly
    /// replacing another.
    /// </summary>
    protected override bool ThrowOnDuplicate
    { get { return true; } }

    protected override ConfigurationElement CreateNewElement()
    { return new MessageEndpointConfigurationElement(); }

    /// <summary>
    /// The Type itself is the key, so lookups, removals and duplicate checks all compare by message
    /// type.
    /// </summary>
    protected override object GetElementKey(ConfigurationElement element)
    { return ((MessageEndpointConfigurationElement) element).Message; }

    public MessageEndpointConfigurationCollection Add(MessageEndpointConfigurationElement newElement)
    {
      // Adding an existing type throws; use AddOrReplace to overwrite a mapping.
      if (BaseGet(newElement.Message) == null)
        BaseAdd(newElement);
      else
        throw new InvalidOperationException(string.Format(Text.endpoint_configuration_element_exists, newElement.Message.FullName));

      return this;
    }

    public MessageEndpointConfigurationCollection Add(Type message, string endpoint)
    {
      Add(new MessageEndpointConfigurationElement { Message = message, Endpoint = endpoint });
      return this;
    }

    /// <summary>
    /// Removes any existing mapping first, so Add cannot throw for a duplicate.
    /// </summary>
    public MessageEndpointConfigurationCollection AddOrReplace(Type message, string endpoint)
    {
      if (BaseGet(message) != null)
        BaseRemove(message);

      return Add(message, endpoint);
    }

    public MessageEndpointConfigurationCollection Clear()
    {
      BaseClear();
      return this;
    }

    public MessageEndpointConfigurationCollection Remove(Type message)
    {
      BaseRemove(message);
      return this;
    }

    private static Type[] ObjectArrayToTypeArray(object[] objectArray)
    {
      var result = new Type[objectArray.Length];
      // Array.CopyTo casts each element, so a key that is not a Type would throw here.
      objectArray.CopyTo(result, 0);
      return result;
    }
  }
}
