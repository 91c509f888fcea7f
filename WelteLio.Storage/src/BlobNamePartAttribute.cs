/*
 * Marks a property, with an index, as one part of a blob name.
 */
using System;

namespace WelteLio.Storage
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class BlobNamePartAttribute : Attribute
    {
        public int Index { get; private set; }

        public BlobNamePartAttribute(int index)
        {
            Index = index;
        }
    }
}
