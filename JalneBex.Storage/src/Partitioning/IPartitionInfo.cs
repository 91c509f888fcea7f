using System;

namespace JalneBex.Storage.Partitioning
{
    /// <summary>
    /// Enables an entity to participate in partitioning vi its PartitionId
    /// </summary>
    public interface IPartitionInfo
    {
        /// <summary>
        /// The returned Guid is the key used to look up this entity's partition.
        /// </summary>
        Guid GetPartitionId();
    }
}
