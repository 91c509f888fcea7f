/*
 * Configuration element collection of performance counters keyed by counter name. Its helpers
 * return the collection so that calls can be chained. CreateNewElement builds the elements when
 * the file is read, and each one is identified by its Name. A second entry with the same name is
 * rejected both through ThrowOnDuplicate and by Add.
 */
using System.Configuration;
using System.Globalization;
using WelteLio.Utils.Resources;

namespace WelteLio.Utils.Diagnostics
{
    public class PerformanceCountersDataSource : ConfigurationElementCollection
    {
        protected override bool ThrowOnDuplicate
        {
            get { return true; }
        }

        /// <summary>
        /// Keys come back as strings in the collection's order. The copy succeeds because
        /// GetElementKey always yields the element's Name, which is a string.
        /// </summary>
        public string[] AllKeys
        {
            get { return ObjectArrayToStringArray(BaseGetAllKeys()); }
        }

        public PerformanceCountersElement this[string name]
        {
            get { return (PerformanceCountersElement) BaseGet(name); }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new PerformanceCountersElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((PerformanceCountersElement) element).Name;
        }

        public PerformanceCountersDataSource Add(PerformanceCountersElement newElement)
        {
            // Add relies on BaseGet returning null for an absent name to tell a new name from an
            // existing one. It throws InvalidOperationException for a name that already exists.
            if (BaseGet(newElement.Name) == null)
                BaseAdd(newElement);
            else
                throw new global::System.InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Text.configuration_element_0_already_exists, newElement.Name));

            return this;
        }

        public PerformanceCountersDataSource Add(string name, int sampleRateInSeconds)
        {
            Add(new PerformanceCountersElement {Name = name, SampleRateInSeconds = sampleRateInSeconds});
            return this;
        }

        /// <summary>
        /// Removing first turns a would-be duplicate into a plain add. For example,
        /// AddOrReplace("x", 30) after Add("x", 10) leaves one entry x with a rate of 30.
        /// </summary>
        public PerformanceCountersDataSource AddOrReplace(string name, int sampleRateInSeconds)
        {
            if (BaseGet(name) != null)
                BaseRemove(name);

            return Add(name, sampleRateInSeconds);
        }

        public PerformanceCountersDataSource Clear()
        {
            BaseClear();
            return this;
        }

        public PerformanceCountersDataSource Remove(string name)
        {
            BaseRemove(name);
            return this;
        }

        static string[] ObjectArrayToStringArray(object[] objectArray)
        {
            var stringArray = new string[objectArray.Length];
            objectArray.CopyTo(stringArray, 0);
            return stringArray;
        }
    }
}
