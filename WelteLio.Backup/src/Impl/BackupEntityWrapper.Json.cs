/*
 * Wraps one entity for JSON backup. The entity is serialized once, when it is wrapped, and the
 * stored bytes serve both the size estimate and the later write into the block stream.
 */
using System.IO;
using WelteLio.Backup.Interfaces;
using WelteLio.Utils;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Backup.Impl
{
    public class JsonBackupEntityWrapper<TEntity> : IBackupEntityWrapper where TEntity : ISimpleEntity
    {
        private TEntity Entity { get; set; }
        private byte[] SerializedString { get; set; }

        public JsonBackupEntityWrapper(TEntity entity)
        {
            Entity = entity;
            // Serializing here means a serialization failure surfaces when State wraps the entity,
            // not when the block is written.
            SerializedString = StreamUtils.StringToByteArray(WelteLio.Utils.JsonSerialization.DefaultJsonSerializer.SerializeToString(entity));
        }

        public string PartitionKey
        {
            get
            {
                return Entity.PartitionKey;
            }
        }

        public ISimpleEntity WrappedEntity
        {
            get
            {
                return Entity;
            }
        }

        public int ApproxEntitySize
        {
            get
            {
                // The estimate is twice the serialized byte count: 300 bytes give 600.
                return SerializedString.Length * 2;
            }
        }

        public void WriteTo(Stream stream)
        {
            if (SerializedString != null)
            {
                stream.Write(SerializedString, 0, SerializedString.Length);
            }
        }
    }
}
