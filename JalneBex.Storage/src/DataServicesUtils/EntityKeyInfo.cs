/*
 * Holds a list of reflected properties together with one reflected method.
 */
using System.Collections.Generic;
using System.Reflection;

namespace JalneBex.Storage.DataServicesUtils
{
    public class EntityKeyInfo
    {
        public IList<PropertyInfo> KeyProperties { get; set; }
        public MethodInfo WhereMethod { get; set; }
    }
}
