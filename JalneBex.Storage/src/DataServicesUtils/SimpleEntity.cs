using System;
using System.Data.Services.Common;

namespace JalneBex.Storage.DataServicesUtils
{
    /// <summary>
    /// Generic entity, used for tableService access.
    /// </summary>
    /// <remarks>
    /// All properties are considered required by default, pass
    /// appropriate values in constructor.
    /// </remarks>
    [CLSCompliant(false)]
    [DataServiceKey("PartitionKey", "RowKey")]
    public abstract class SimpleEntity : ISimpleEntity
    {
        protected SimpleEntity()
        {
        }

        protected SimpleEntity(string partitionKey, string rowKey)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        /// <summary>
        /// Guids are stored in their default "D" string form.
        /// </summary>
        protected SimpleEntity(Guid partitionKey, Guid rowKey) : this(partitionKey.ToString(), rowKey.ToString())
        {
        }

        #region required properties
        public virtual string PartitionKey { get; set; }
        public virtual string RowKey { get; set; }
        #endregion

        /// <summary>
        /// Never to be set on the client: server is responsible for
        /// maintaining timestamp. Timestamp is a "upload" property ONLY
        /// </summary>
        public DateTime Timestamp { get; set; }

        #region Writeable InverseMap
        /// <summary>
        /// Helper function to update partition key value inside 
        /// SortablePartitionerAttribute, when such is applicable.
        /// 
        /// Usage example:
        /// return _entity.SetPartitionKey(PartitionMapping.InverseMap(value))
        /// </summary>
        public string SetPartitionKey(string newValue)
        {
            // A null value leaves the key unchanged; either way the current key is returned.
            if (newValue != null)
            {
                PartitionKey = newValue;
            }

            return PartitionKey;
        }

        /// <summary>
        /// Re-reverses mapped value and updates storage
        /// </summary>
        public string SetRowKey(string newValue)
        {
            // As with SetPartitionKey, null is ignored and the current RowKey is returned.
            if (newValue != null)
            {
                RowKey = newValue;
            }

            return RowKey;
        }
        #endregion

        public static Guid KeyAsGuid(string key)
        {
            // A blank key becomes Guid.Empty; a non-blank key that is not a Guid throws
            // FormatException.
            return !string.IsNullOrWhiteSpace(key) ? new Guid(key) : Guid.Empty;
        }

        public static string NewKey()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
