/*
 * Configuration collection of WindowsEventLogElement entries keyed by event log name, with methods
 * that return the collection itself so calls can be chained. Names are unique. Add throws when a
 * name already exists, and ThrowOnDuplicate rejects repeated names while the configuration is
 * loaded.
 */
using System;
using System.Configuration;
using Microsoft.WindowsAzure.Diagnostics;
using WelteLio.Utils.Resources;

namespace WelteLio.Utils.Diagnostics
{
    public class WindowsEventLogDataSource : ConfigurationElementCollection
    {
        public string[] AllKeys
        {
            // Returns the event log names, copied from the base object keys into a string array.
            get { return ObjectArrayToStringArray(BaseGetAllKeys()); }
        }

        public new WindowsEventLogElement this[string eventLog]
        {
            get { return (WindowsEventLogElement)BaseGet(eventLog); }
        }

        public WindowsEventLogDataSource Add(WindowsEventLogElement newElement)
        {
            // An existing name raises InvalidOperationException carrying the localized
            // already-exists message with that name.
            if (BaseGet(newElement.EventLog) == null)
                BaseAdd(newElement);
            else
                throw new InvalidOperationException(String.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Text.configuration_element_0_already_exists, newElement.EventLog));

            return this;
        }

        public WindowsEventLogDataSource Add(string eventLog)
        {
            Add(new WindowsEventLogElement{EventLog = eventLog});
            return this;
        }

        public WindowsEventLogDataSource Clear()
        {
            BaseClear();
            return this;
        }

        public WindowsEventLogDataSource Remove(string eventLog)
        {
            // Removes the entry with the matching name and returns the collection for chaining.
            BaseRemove(eventLog);
            return this;
        }
        protected override bool ThrowOnDuplicate
        {
            get { return true; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new WindowsEventLogElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // EventLog is the identity used by lookups, removal and duplicate detection.
            return ((WindowsEventLogElement)element).EventLog;
        }

        private static string[] ObjectArrayToStringArray(object[] objectArray)
        {
            var stringArray = new string[objectArray.Length];
            objectArray.CopyTo(stringArray, 0);
            return stringArray;
        }
    }
}
