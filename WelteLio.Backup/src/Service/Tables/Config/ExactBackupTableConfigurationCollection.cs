/*
 * Keeps a writable set of exact table elements for .NET configuration, keyed by each element's
 * Table value instead of a pattern. The configuration system creates entries through
 * CreateNewElement and keys them with GetElementKey. Add throws an InvalidOperationException with
 * a localized message when a table is already listed. AddOrReplace removes any existing entry
 * first, so it always ends with the new element stored. Each mutator returns the same collection
 * so calls can be chained.
 */
using System;
using System.Configuration;
using WelteLio.Backup.Resources;

namespace WelteLio.Backup.Service.Tables.Config
{
    public class ExactBackupTableConfigurationCollection : ConfigurationElementCollection
    {
        protected override bool ThrowOnDuplicate
        {
            get { return true; }
        }

        public string[] AllKeys
        {
            get { return ObjectArrayToStringArray(BaseGetAllKeys()); }
        }

        /// <summary>
        /// Returning false keeps the base add, remove and clear methods usable on this collection.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }

        public ExactBackupTableConfigurationElement this[string table]
        {
            get { return (ExactBackupTableConfigurationElement) BaseGet(table); }
        }

        public ExactBackupTableConfigurationCollection Add(ExactBackupTableConfigurationElement newElement)
        {
            if (BaseGet(newElement.Table) == null)
                BaseAdd(newElement);
            else
                throw new InvalidOperationException(String.Format(Text.backupjob_definition_0_already_exists, newElement.Table));

            return this;
        }

        public ExactBackupTableConfigurationCollection AddOrReplace(ExactBackupTableConfigurationElement newElement)
        {
            if (BaseGet(newElement.Table) != null) BaseRemove(newElement.Table);
            return Add(newElement);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ExactBackupTableConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ExactBackupTableConfigurationElement) element).Table;
        }

        public ExactBackupTableConfigurationCollection Clear()
        {
            BaseClear();
            return this;
        }

        public ExactBackupTableConfigurationCollection Remove(string table)
        {
            BaseRemove(table);
            return this;
        }

        /// <summary>
        /// CopyTo casts every key to string, and these keys are Table values.
        /// </summary>
        private static string[] ObjectArrayToStringArray(object[] objectArray)
        {
            var stringArray = new string[objectArray.Length];
            objectArray.CopyTo(stringArray, 0);
            return stringArray;
        }
    }
}
