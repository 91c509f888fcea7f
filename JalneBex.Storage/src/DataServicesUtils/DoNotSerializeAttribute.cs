using System;

namespace JalneBex.Storage.DataServicesUtils
{
    /// <summary>
    /// Don't allow a field to be created/updated through atom feed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class DoNotSerializeAttribute : Attribute
    {
    }
}
