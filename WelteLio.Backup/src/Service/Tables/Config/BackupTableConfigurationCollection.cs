/*
 * Holds backup table configuration elements keyed by their table, with chainable Add,
 * AddOrReplace, Clear and Remove methods that return the collection itself.
 */
using System;
using System.Configuration;
using WelteLio.Backup.Resources;

namespace WelteLio.Backup.Service.Tables.Config
{
    public class BackupTableConfigurationCollection : ConfigurationElementCollection
    {
        public string[] AllKeys { get { return ObjectArrayToStringArray(BaseGetAllKeys()); } }

        public BackupTableConfigurationElement this[string table]
        {
            get
            {
                return (BackupTableConfigurationElement)BaseGet(table);
            }
        }

        /// <summary>
        /// Throws an InvalidOperationException with the localized message when an element for that
        /// table already exists, rather than overwriting it.
        /// </summary>
        public BackupTableConfigurationCollection Add(BackupTableConfigurationElement newElement)
        {
            if (BaseGet(newElement.Table) == null)
            {
                BaseAdd(newElement);
            }
            else
            {
                throw new InvalidOperationException(string.Format(Text.backupjob_definition_0_already_exists, newElement.Table));
            }

            return this;
        }

        /// <summary>
        /// Removing any element with the same table first means the following Add passes its
        /// duplicate check, so the new element takes its place.
        /// </summary>
        public BackupTableConfigurationCollection AddOrReplace(BackupTableConfigurationElement newElement)
        {
            if (BaseGet(newElement.Table) != null)
            {
                BaseRemove(newElement.Table);
            }

            return Add(newElement);
        }

        public BackupTableConfigurationCollection Clear()
        {
            BaseClear();
            return this;
        }

        public BackupTableConfigurationCollection Remove(string table)
        {
            BaseRemove(table);
            return this;
        }
        
        /// <summary>
        /// Makes the base collection throw when the configuration data declares the same table
        /// twice.
        /// </summary>
        protected override bool ThrowOnDuplicate
        {
            get { return true; }
        }
        protected override ConfigurationElement CreateNewElement()
        {
            return new BackupTableConfigurationElement();
        }

        /// <summary>
        /// The table is the key that every BaseGet and BaseRemove lookup above uses.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((BackupTableConfigurationElement)element).Table;
        }

        /// <summary>
        /// Array.CopyTo casts each key into the string array, so a non-string key would throw.
        /// </summary>
        private static string[] ObjectArrayToStringArray(object[] objectArray)
        {
            var result = new string[objectArray.Length];
            objectArray.CopyTo(result, 0);
            return result;
        }
    }
}
