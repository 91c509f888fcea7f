/*
 * Keeps the binding map in the remoting CallContext under a fixed key. Because Hashtable does not
 * implement ILogicalThreadAffinative, the map stays with the current thread's call context.
 */
using System.Collections;
using System.Runtime.Remoting.Messaging;

namespace JalneBex.Storage.ObjectBindings
{
    public class CurrentObjectBindingsCallProvider : MapBasedCurrentObjectBindingsProvider
    {
        private const string MapKey = "CurrentObjectBindingsCallProvider.Map";

        protected override IDictionary GetMap()
        {
            return CallContext.GetData(MapKey) as IDictionary;
        }

        protected override void SetMap(IDictionary map)
        {
            CallContext.SetData(MapKey, map);
        }
    }
}
