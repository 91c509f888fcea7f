/*
 * Wraps one XmlBackupEntity for XML backup, keeping the raw feed entry that XmlTableBackup
 * captured on read and copying it unchanged into the block's XmlWriter.
 */
using System.Xml;
using WelteLio.Backup.Interfaces;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Backup.Impl
{
    public class XmlBackupEntityWrapper : IBackupEntityWrapper
    {
        private XmlBackupEntity Entity { get; set; }

        public XmlBackupEntityWrapper(XmlBackupEntity entity)
        {
            Entity = entity;
            // The size is computed once, as twice the character length of the element's XML text:
            // 500 characters give 1000. EntryElement must already be set, or this throws.
            ApproxEntitySize = Entity.EntryElement.ToString().Length * 2;
        }

        public string PartitionKey
        {
            get
            {
                return Entity == null ? null : Entity.PartitionKey;
            }
        }

        public ISimpleEntity WrappedEntity
        {
            get
            {
                return Entity;
            }
        }

        public int ApproxEntitySize { get; private set; }

        public void WriteTo(XmlWriter writer)
        {
            Entity.EntryElement.WriteTo(writer);
        }
    }
}
