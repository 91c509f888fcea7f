/*
 * Marks a class or interface with a Skip flag. The parameterless constructor sets Skip to true,
 * and the other constructor stores the value passed in.
 */
using System;

namespace JalneBex.Utils.AutoMapping.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class SkipUnsupportedTypesAttribute : Attribute
    {
        private readonly bool _skip;

        public SkipUnsupportedTypesAttribute()
        {
            _skip = true;
        }

        public SkipUnsupportedTypesAttribute(bool skip)
        {
            _skip = skip;
        }

        public bool Skip
        {
            get{ return _skip; }
        }
    }
}
