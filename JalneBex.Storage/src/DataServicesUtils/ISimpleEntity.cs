/*
 * Requires string partition and row keys plus a timestamp.
 */
using System;

namespace JalneBex.Storage.DataServicesUtils
{
    public interface ISimpleEntity
    {
        string PartitionKey { get; set; }
        string RowKey { get; set; }
        DateTime Timestamp { get; set; }
    }
}
