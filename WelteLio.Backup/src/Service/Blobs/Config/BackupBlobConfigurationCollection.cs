/*
 * Holds the blob backup configuration entries, keyed by ContainerPrefix. Add rejects a prefix that
 * is already present, while AddOrReplace removes the old entry first. The mutating methods return
 * the collection so that calls can be chained. AllKeys gives the prefixes that the trigger uses to
 * find source containers.
 */
using System;
using WelteLio.Backup.Resources;
using System.Configuration;

namespace WelteLio.Backup.Service.Blobs.Config
{
    public class BackupBlobConfigurationCollection : ConfigurationElementCollection
    {
        public string[] AllKeys
        {
            get { return ObjectArrayToStringArray(BaseGetAllKeys()); }
        }

        /// <summary>
        /// Returns null when no entry has this prefix.
        /// </summary>
        public BackupBlobConfigurationElement this[string table]
        {
            get { return (BackupBlobConfigurationElement)BaseGet(table); }
        }

        public BackupBlobConfigurationCollection Add(BackupBlobConfigurationElement newElement)
        {
            if(BaseGet(newElement.ContainerPrefix) == null)
                BaseAdd(newElement);
            else
                throw new InvalidOperationException(string.Format(Text.backupjob_definition_0_already_exists, newElement.ContainerPrefix));

            return this;
        }

        public BackupBlobConfigurationCollection AddOrReplace(BackupBlobConfigurationElement newElement)
        {
            // Removing first means the following Add cannot hit its duplicate check.
            if (BaseGet(newElement.ContainerPrefix) != null)
                BaseRemove(newElement.ContainerPrefix);

            return Add(newElement);
        }

        public BackupBlobConfigurationCollection Clear()
        {
            BaseClear();
            return this;
        }

        public BackupBlobConfigurationCollection Remove(string table)
        {
            BaseRemove(table);
            return this;
        }

        /// <summary>
        /// Duplicate prefixes in the configuration file raise an error instead of one entry
        /// silently replacing another.
        /// </summary>
        protected override bool ThrowOnDuplicate
        {
            get { return true; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new BackupBlobConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((BackupBlobConfigurationElement)element).ContainerPrefix;
        }

        /// <summary>
        /// The keys are always ContainerPrefix strings, so copying into a string array casts each
        /// key without loss.
        /// </summary>
        private static string[] ObjectArrayToStringArray(object[] objectArray)
        {
            var stringArray = new string[objectArray.Length];
            objectArray.CopyTo(stringArray, 0);

            return stringArray;
        }
    }
}
