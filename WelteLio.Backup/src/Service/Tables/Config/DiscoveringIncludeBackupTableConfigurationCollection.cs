/*
 * Keeps a writable, keyed set of include-pattern elements for .NET configuration, with each
 * element keyed by its Pattern. The configuration system builds entries through CreateNewElement
 * and keys them through GetElementKey. AllKeys and the indexer read entries back by pattern. Add,
 * AddOrReplace, Remove and Clear change the set in place and return the same collection, so calls
 * can be chained. Adding a pattern that is already present throws an InvalidOperationException
 * with a localized message.
 */
using System;
using System.Configuration;
using WelteLio.Backup.Resources;

namespace WelteLio.Backup.Service.Tables.Config
{
    public class DiscoveringIncludeBackupTableConfigurationCollection : ConfigurationElementCollection
    {
        protected override bool ThrowOnDuplicate
        {
            get { return true; }
        }

        public string[] AllKeys
        {
            get { return ObjectArrayToStringArray(BaseGetAllKeys()); }
        }

        public DiscoveringIncludeBackupTableConfigurationElement this[string table]
        {
            get { return (DiscoveringIncludeBackupTableConfigurationElement) BaseGet(table); }
        }

        public DiscoveringIncludeBackupTableConfigurationCollection Add(DiscoveringIncludeBackupTableConfigurationElement newElement)
        {
            if (BaseGet(newElement.Pattern) == null)
                BaseAdd(newElement);
            else
                throw new InvalidOperationException(String.Format(Text.backupjob_definition_0_already_exists, newElement.Pattern));

            return this;
        }

        public DiscoveringIncludeBackupTableConfigurationCollection AddOrReplace(DiscoveringIncludeBackupTableConfigurationElement newElement)
        {
            // The old entry must be removed before Add runs, or Add would throw because the
            // pattern already exists.
            if (BaseGet(newElement.Pattern) != null) BaseRemove(newElement.Pattern);
            return Add(newElement);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new DiscoveringIncludeBackupTableConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DiscoveringIncludeBackupTableConfigurationElement) element).Pattern;
        }

        public DiscoveringIncludeBackupTableConfigurationCollection Clear()
        {
            BaseClear();
            return this;
        }

        public DiscoveringIncludeBackupTableConfigurationCollection Remove(string table)
        {
            BaseRemove(table);
            return this;
        }

        private static string[] ObjectArrayToStringArray(object[] objectArray)
        {
            var stringArray = new string[objectArray.Length];
            objectArray.CopyTo(stringArray, 0);
            return stringArray;
        }

        /// <summary>
        /// Reporting false lets BaseAdd, BaseRemove and BaseClear change the collection.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
