/*
 * Tests assignability, so base classes and the type itself also count as implemented.
 */
using System;

namespace JalneBex.Utils
{
    public static class TypeExtensions
    {
        public static bool IsImplementingInterface(this Type type, Type interfaceType)
        {
            return interfaceType.IsAssignableFrom(type);
        }
    }
}
