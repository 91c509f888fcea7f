using System;

namespace JalneBex.Storage.DataServicesUtils
{
    /// <summary>
    /// When Used with PartitionGenerator causes the property to be used to calculate the partition
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public class MapsToPartitionKeyAttribute : DoNotSerializeAttribute
    {
    }
}
