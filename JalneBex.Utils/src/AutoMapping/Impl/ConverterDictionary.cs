using System;
using System.Collections.Generic;

namespace JalneBex.Utils.AutoMapping.Impl
{
    /// <summary>
    /// Dictionary of functions that convert from source into destination.
    /// </summary>
    [Serializable]
    public class ConverterDictionary : Dictionary<Type, Func<object, object>>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ConverterDictionary()
        {
        }
    }
}
