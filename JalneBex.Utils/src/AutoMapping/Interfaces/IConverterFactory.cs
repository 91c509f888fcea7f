/*
 * Contract that maps a Type to an object-to-object converter delegate.
 */
using System;

namespace JalneBex.Utils.AutoMapping.Interfaces
{
    public interface IConverterFactory
    {
        Func<object, object> TryGetConverter(Type type);
    }
}
