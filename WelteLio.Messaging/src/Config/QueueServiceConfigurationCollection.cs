/*
 * Holds the queue definitions from configuration, keyed by queue name, and supports adding,
 * replacing, removing and clearing them. Each modifying method returns the collection so calls can
 * be chained. The configuration framework builds elements through CreateNewElement and keys them
 * through GetElementKey, and Add and AddOrReplace look up entries by that same queue name.
 */
using WelteLio.Messaging.Resources;
using System.Configuration;

namespace WelteLio.Messaging.Config
{
    public class QueueServiceConfigurationCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// Copies the keys into a string array; the keys are the QueueName strings that
        /// GetElementKey returns.
        /// </summary>
        public new string[] AllKeys { get { return ObjectArrayToStringArray(BaseGetAllKeys()); } }

        public QueueServiceConfigurationElement this[string queueName] { get { return (QueueServiceConfigurationElement)BaseGet(queueName); } }

        public QueueServiceConfigurationCollection Add(QueueServiceConfigurationElement newElement)
        {
            // A second definition with the same queue name raises QueueException instead of
            // replacing the first.
            if (BaseGet(newElement.QueueName) == null)
                BaseAdd(newElement);
            else
                throw new QueueException(string.Format(Text.queue_definition_0_already_exists, newElement.QueueName));

            return this;
        }

        public QueueServiceConfigurationCollection AddOrReplace(QueueServiceConfigurationElement newElement)
        {
            // Removing the old entry first is what lets the following Add pass its duplicate
            // check.
            if (BaseGet(newElement.QueueName) != null)
                BaseRemove(newElement.QueueName);

            return Add(newElement);
        }

        public QueueServiceConfigurationCollection Clear()
        {
            BaseClear();
            return this;
        }

        public QueueServiceConfigurationCollection Remove(string name)
        {
            BaseRemove(name);
            return this;
        }

        /// <summary>
        /// Returning true makes repeated queue names in loaded configuration an error instead of a
        /// silent overwrite.
        /// </summary>
        protected override bool ThrowOnDuplicate
        {
            get { return true; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new QueueServiceConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((QueueServiceConfigurationElement)element).QueueName;
        }

        private static string[] ObjectArrayToStringArray(object[] objectArray)
        {
            var stringArray = new string[objectArray.Length];
            objectArray.CopyTo(stringArray, 0);
            return stringArray;
        }
    }
}
