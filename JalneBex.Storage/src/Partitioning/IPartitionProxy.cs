using System;
using System.Collections.Generic;

namespace JalneBex.Storage.Partitioning
{
    /// <summary>
    /// Exposes the partitioning by keys and nonDependant groups.
    /// </summary>
    public interface IPartitionProxy
    {
        /// <summary>
        /// Adds New key to manual partition or throws exception
        /// </summary>
        /// <param name="key">Key to add</param>
        /// <param name="partition">Manual parition id</param>
        /// <returns>The sql data connection string for the given partition</returns>
        string AddKeyToManualPartition(Guid key, int partition);

        /// <summary>
        /// Gets the connection string matching the input key parition, or auto assign the key to a parition (if in auto mode).
        /// </summary>
        /// <param name="key">key to get/assign a parition for</param>
        /// <returns>sql connection parition string</returns>
        string GetOrAutoAssignConnectionString(Guid key);

        /// <summary>
        /// Get the connection string matching the input key parition, throws exception if kjey was not assigned a parition
        /// </summary>
        /// <param name="key">key to get/assign a parition for</param>
        /// <returns>sql connection parition string</returns>
        string GetConnectionString(Guid key);

        /// <summary>
        /// Gets the partition number for the input key or if configured in auto mode assigns the key to a parition
        /// </summary>
        /// <param name="key">Key to find/Add to a parition</param>
        /// <returns>the parition number</returns>
        int GetOrAutoAssignPartition(Guid key);

        /// <summary>
        /// Gets the partition number for the given key, if the key was not assigned a parition (using AddKeyToManualPartition) throws exception
        /// </summary>
        /// <param name="key">Key of object</param>
        /// <returns>parition number for the key</returns>
        int GetPartition(Guid key);

        /// <summary>
        /// Gets the partition connection string for the given partition number, or throws exception if a parition was not registered with the number
        /// </summary>
        /// <param name="partition">Parition number</param>
        /// <returns>Parition sql connection sting</returns>
        string GetConnectionString(int partition);

        /// <summary>
        /// Get a list of all registered sql connection strings
        /// </summary>
        /// <returns>All registered sql connection strings</returns>
        ICollection<string> GetAllConnectionStrings();
    }
}
