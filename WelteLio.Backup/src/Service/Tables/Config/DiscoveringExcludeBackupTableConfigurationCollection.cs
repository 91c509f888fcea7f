/*
 * Keeps a writable, keyed set of exclude-pattern elements for .NET configuration, with each
 * element keyed by its Pattern. The configuration system builds entries through CreateNewElement
 * and keys them through GetElementKey. Code edits the set with Add, AddOrReplace, Remove and
 * Clear, and each returns the same collection so calls can be chained. Add refuses a pattern that
 * is already present and throws an InvalidOperationException with a localized message.
 * AddOrReplace deletes the old entry first, so its Add call cannot hit that error.
 */
using System;
using System.Configuration;
using WelteLio.Backup.Resources;

namespace WelteLio.Backup.Service.Tables.Config
{
    public class DiscoveringExcludeBackupTableConfigurationCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// Returning true makes the base class reject repeated keys during its own adds.
        /// </summary>
        protected override bool ThrowOnDuplicate
        {
            get { return true; }
        }

        public string[] AllKeys
        {
            get { return ObjectArrayToStringArray(BaseGetAllKeys()); }
        }

        public override bool IsReadOnly()
        {
            return false;
        }

        public DiscoveringExcludeBackupTableConfigurationElement this[string table]
        {
            get { return (DiscoveringExcludeBackupTableConfigurationElement) BaseGet(table); }
        }

        public DiscoveringExcludeBackupTableConfigurationCollection Add(DiscoveringExcludeBackupTableConfigurationElement newElement)
        {
            if (BaseGet(newElement.Pattern) == null)
                BaseAdd(newElement);
            else
                throw new InvalidOperationException(String.Format(Text.backupjob_definition_0_already_exists, newElement.Pattern));

            return this;
        }

        public DiscoveringExcludeBackupTableConfigurationCollection AddOrReplace(DiscoveringExcludeBackupTableConfigurationElement newElement)
        {
            if (BaseGet(newElement.Pattern) != null) BaseRemove(newElement.Pattern);
            return Add(newElement);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new DiscoveringExcludeBackupTableConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DiscoveringExcludeBackupTableConfigurationElement) element).Pattern;
        }

        public DiscoveringExcludeBackupTableConfigurationCollection Clear()
        {
            BaseClear();
            return this;
        }

        public DiscoveringExcludeBackupTableConfigurationCollection Remove(string table)
        {
            BaseRemove(table);
            return this;
        }

        /// <summary>
        /// CopyTo casts each key to string, and these keys are Pattern values from GetElementKey.
        /// </summary>
        private static string[] ObjectArrayToStringArray(object[] objectArray)
        {
            var stringArray = new string[objectArray.Length];
            objectArray.CopyTo(stringArray, 0);
            return stringArray;
        }
    }
}
