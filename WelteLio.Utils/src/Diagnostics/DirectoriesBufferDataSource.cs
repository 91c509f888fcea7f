/*
 * Configuration collection of DirectoriesBufferElement entries keyed by Path, with methods that
 * return the collection so calls can be chained. Paths are unique. Add throws when a path is
 * already present, AddOrReplace removes the old entry first, and ThrowOnDuplicate rejects repeated
 * paths while the configuration is loaded.
 */
using System;
using System.Configuration;
using Microsoft.WindowsAzure.Diagnostics;
using WelteLio.Utils.Resources;

namespace WelteLio.Utils.Diagnostics
{
    public class DirectoriesBufferDataSource : ConfigurationElementCollection
    {
        public string[] AllKeys
        {
            // The keys are the Path strings from GetElementKey, copied from the base object array
            // into a string array.
            get { return ObjectArrayToStringArray(BaseGetAllKeys()); }
        }

        public new DirectoriesBufferElement this[string path]
        {
            get { return (DirectoriesBufferElement) BaseGet(path); }
        }

        public DirectoriesBufferDataSource Add(DirectoriesBufferElement newElement)
        {
            // A path that is already present raises InvalidOperationException with the localized
            // already-exists message naming that path.
            if (BaseGet(newElement.Path) == null)
                BaseAdd(newElement);
            else
                throw new InvalidOperationException(String.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Text.configuration_element_0_already_exists, newElement.Path));

            return this;
        }

        public DirectoriesBufferDataSource Add(string path, string container, int directoryQuotaInMb)
        {
            Add(new DirectoriesBufferElement{Path = path, Container = container, DirectoryQuotaInMb = directoryQuotaInMb});
            return this;
        }

        public DirectoriesBufferDataSource AddOrReplace(string path, string container, int directoryQuotaInMb)
        {
            // Removing the old entry first lets the replacement pass Add's duplicate check. A path
            // that is not present simply becomes a plain add.
            if(BaseGet(path) != null)
                BaseRemove(path);

            return Add(path, container, directoryQuotaInMb);
        }

        public DirectoriesBufferDataSource Clear()
        {
            BaseClear();
            return this;
        }

        public DirectoriesBufferDataSource Remove(string path)
        {
            BaseRemove(path);
            return this;
        }

        protected override bool ThrowOnDuplicate
        {
            get { return true; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new DirectoriesBufferElement();
        }

        /// <summary>
        /// Path is the identity used by BaseGet, BaseRemove and the duplicate checks, so two
        /// elements with equal paths cannot both be in the collection.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DirectoriesBufferElement) element).Path;
        }

        private static string[] ObjectArrayToStringArray(object[] objectArray)
        {
            var stringArray = new string[objectArray.Length];
            objectArray.CopyTo(stringArray, 0);
            return stringArray;
        }
    }
}
